// Stands in for Plugin.Settings.CrossSettings and its Android implementation (SharedPreferences):
// the values live in GARVEDOR_HOME/settings.json, read at each call and written through on every change.
using Plugin.Settings.Abstractions;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace Plugin.Settings
{
    public static class CrossSettings
    {
        static readonly Lazy<ISettings> _current = new Lazy<ISettings>(() => new SettingsImplementation());

        /// <summary>
        /// In this stub Current always gives the file-backed implementation. The library's own
        /// Current throws NotImplementedException when no platform implementation is present.
        /// </summary>
        public static ISettings Current => _current.Value;
    }

    /// <summary>
    /// settings.json holds one object per preferences file: { "default": { "key": "value" } }.
    /// Values are kept as invariant text; one that does not parse as the asked type gives the default.
    /// </summary>
    internal sealed class SettingsImplementation : ISettings
    {
        const string FileName = "settings.json";
        const string DefaultFile = "default";

        static readonly object _lock = new object();
        static readonly CultureInfo _invariant = CultureInfo.InvariantCulture;
        static readonly JsonSerializerOptions _jsonOptions = new JsonSerializerOptions { WriteIndented = true };

        delegate bool Parser<T>(string text, out T value);

        public string GetValueOrDefault(string key, string defaultValue, string fileName = null)
            => Get<string>(key, fileName, defaultValue, AsText);

        public bool GetValueOrDefault(string key, bool defaultValue, string fileName = null)
            => Get(key, fileName, defaultValue, (string s, out bool v) => bool.TryParse(s, out v));

        public int GetValueOrDefault(string key, int defaultValue, string fileName = null)
            => Get(key, fileName, defaultValue, (string s, out int v) => int.TryParse(s, NumberStyles.Integer, _invariant, out v));

        public long GetValueOrDefault(string key, long defaultValue, string fileName = null)
            => Get(key, fileName, defaultValue, (string s, out long v) => long.TryParse(s, NumberStyles.Integer, _invariant, out v));

        public double GetValueOrDefault(string key, double defaultValue, string fileName = null)
            => Get(key, fileName, defaultValue, (string s, out double v) => double.TryParse(s, NumberStyles.Float, _invariant, out v));

        public decimal GetValueOrDefault(string key, decimal defaultValue, string fileName = null)
            => Get(key, fileName, defaultValue, (string s, out decimal v) => decimal.TryParse(s, NumberStyles.Number, _invariant, out v));

        public Guid GetValueOrDefault(string key, Guid defaultValue, string fileName = null)
            => Get(key, fileName, defaultValue, (string s, out Guid v) => Guid.TryParse(s, out v));

        public DateTime GetValueOrDefault(string key, DateTime defaultValue, string fileName = null)
            => Get(key, fileName, defaultValue, (string s, out DateTime v) => DateTime.TryParse(s, _invariant, DateTimeStyles.RoundtripKind, out v));

        public bool AddOrUpdateValue(string key, string value, string fileName = null)
        {
            // As on Android: storing null removes the key.
            if (value == null)
            {
                Remove(key, fileName);
                return true;
            }
            return Set(key, fileName, value);
        }

        public bool AddOrUpdateValue(string key, bool value, string fileName = null) => Set(key, fileName, value ? "true" : "false");
        public bool AddOrUpdateValue(string key, int value, string fileName = null) => Set(key, fileName, value.ToString(_invariant));
        public bool AddOrUpdateValue(string key, long value, string fileName = null) => Set(key, fileName, value.ToString(_invariant));
        public bool AddOrUpdateValue(string key, double value, string fileName = null) => Set(key, fileName, value.ToString("R", _invariant));
        public bool AddOrUpdateValue(string key, decimal value, string fileName = null) => Set(key, fileName, value.ToString(_invariant));
        public bool AddOrUpdateValue(string key, Guid value, string fileName = null) => Set(key, fileName, value.ToString("D"));
        public bool AddOrUpdateValue(string key, DateTime value, string fileName = null) => Set(key, fileName, value.ToString("O", _invariant));

        public void Remove(string key, string fileName = null)
        {
            CheckKey(key);
            lock (_lock)
            {
                var all = Load();
                if (all.TryGetValue(fileName ?? DefaultFile, out var values) && values.Remove(key))
                {
                    if (values.Count == 0)
                        all.Remove(fileName ?? DefaultFile);
                    Save(all);
                }
            }
        }

        public bool Contains(string key, string fileName = null)
        {
            CheckKey(key);
            lock (_lock)
            {
                return Load().TryGetValue(fileName ?? DefaultFile, out var values) && values.ContainsKey(key);
            }
        }

        public void Clear(string fileName = null)
        {
            lock (_lock)
            {
                var all = Load();
                if (all.Remove(fileName ?? DefaultFile))
                    Save(all);
            }
        }

        T Get<T>(string key, string fileName, T defaultValue, Parser<T> parse)
        {
            CheckKey(key);
            lock (_lock)
            {
                if (Load().TryGetValue(fileName ?? DefaultFile, out var values)
                    && values.TryGetValue(key, out var text) && text != null && parse(text, out T value))
                    return value;
                return defaultValue;
            }
        }

        bool Set(string key, string fileName, string text)
        {
            CheckKey(key);
            lock (_lock)
            {
                var all = Load();
                if (!all.TryGetValue(fileName ?? DefaultFile, out var values))
                {
                    values = new Dictionary<string, string>();
                    all[fileName ?? DefaultFile] = values;
                }
                values[key] = text;
                Save(all);
                return true;
            }
        }

        static bool AsText(string text, out string value)
        {
            value = text;
            return true;
        }

        static void CheckKey(string key)
        {
            if (key == null)
                throw new ArgumentNullException(nameof(key));
        }

        static Dictionary<string, Dictionary<string, string>> Load()
        {
            var path = GarveDorHome.PathOf(FileName);
            if (!File.Exists(path))
                return new Dictionary<string, Dictionary<string, string>>();
            try
            {
                return JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(path))
                    ?? new Dictionary<string, Dictionary<string, string>>();
            }
            catch (JsonException ex)
            {
                Console.Error.WriteLine($"Plugin.Settings: {path} is not a settings file ({ex.Message}); starting empty");
                return new Dictionary<string, Dictionary<string, string>>();
            }
        }

        static void Save(Dictionary<string, Dictionary<string, string>> all)
        {
            var path = GarveDorHome.PathOf(FileName);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var temp = path + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(all, _jsonOptions));
            File.Move(temp, path, true);
        }
    }
}
