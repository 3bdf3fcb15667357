// Simulated GarveDor data loggers: loads them from a JSON file and keeps them for the process. The file
// is the one named by GARVEDOR_LOGGERS, else loggers.json beside the build output (AppContext.BaseDirectory;
// the default is stubs/Plugins/loggers.json). It is re-read when a scan starts and its text changed:
// a logger whose entry is unchanged keeps its live state (config, password, clock…), a new or changed
// entry starts afresh from the file, a removed one is no longer found. A file that cannot be loaded is
// reported on standard error and the loggers already loaded stay.
//
// File format (keys are case-insensitive; an unknown key is an error; defaults in brackets):
// {
//   "about": "any text",                         optional
//   "bluetoothOn": true,                          IBluetoothLE.IsOn [true]
//   "loggers": [
//     {
//       "serial": "30100045",                     advertised name; 2nd char '1','2','A' = Pup (required)
//       "password": "",                           the only password that unlocks it [""]
//       "model": "3010",                          at least 4 characters (required)
//       "name": "East Field Station",             Description and %HC name ["Logger <serial>"]
//       "latitude": 41.8781, "longitude": -87.6298,                          [0, 0]
//       "utcOffset": -360,                        minutes, %HC field 5 [0]
//       "uploadInterval": 30,                     minutes; for a Pup the Digi address 0-15 [15]
//       "reportInterval": 15,                     minutes [15]
//       "timeZone": "CenUS",                      handle known to the server: UTC, GMTUK, CenUS, EasUS, PacUS ["UTC"]
//       "ports": [                                at most 10 [none]
//         { "technology": 3, "interval": 60, "sensors": ["21:1"] }
//       ],                                        technology and interval are numbers (technology is sent
//                                                 in hex); a sensor is "code:bits", code from the catalogue
//                                                 03 18 19 1B 21 22 28 29 2A 2B, bits hex 1 Average
//                                                 2 Current 4 Low 8 High [1]; "sensors": [] = unconfigured
//       "readings": { "signal": -71, "battery": 93, "values": ["3.4"] },
//                                                 one value per sensor in port order; missing ones get a
//                                                 default for the code [0, 100, defaults]
//       "lastUploadMinutes": 22,                  minutes since the last upload, then counts up [0]
//       "modem": { "kind": "cellular", "settings": ["apn", "user", "password"] },
//                                                 kind none (no Modem_Settings characteristic), cellular
//                                                 (3 settings) or wifi (2 settings: ssid, password) [none]
//       "mac": "D4:3A:2C:00:00:45",               MAC_Address text [derived from the serial]
//       "usbStick": true,                         a USB save succeeds only with a stick [false]
//       "disconnectAfterSeconds": 30,             drop the link that long after each connect [never]
//       "connectDelayMs": 0,                      time a connect takes (the connect token is honoured) [0]
//       "clock": "2001-01-01T00:00:00Z"           the logger's clock at load time [the real UTC time]
//     }
//   ]
// }
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Plugin.BLE.Simulation
{
    /// <summary>The simulated loggers of this process (what a scan finds), for the app's radio and for tests.</summary>
    public static class SimulatedLoggers
    {
        public const string EnvironmentVariable = "GARVEDOR_LOGGERS";

        private static readonly object _sync = new object();
        private static readonly string[] _topKeys = { "about", "bluetoothOn", "loggers" };
        private static List<SimulatedLogger> _loggers = new List<SimulatedLogger>();
        private static Dictionary<string, SimulatedLogger> _byEntry = new Dictionary<string, SimulatedLogger>();
        private static bool _loaded;
        private static string _loadedPath;
        private static string _loadedText;
        private static bool _fileBluetoothOn = true;

        /// <summary>The loggers file in use: GARVEDOR_LOGGERS, else loggers.json beside the build output.</summary>
        public static string FilePath
        {
            get
            {
                string path = Environment.GetEnvironmentVariable(EnvironmentVariable);
                return string.IsNullOrWhiteSpace(path) ? Path.Combine(AppContext.BaseDirectory, "loggers.json") : Path.GetFullPath(path);
            }
        }

        /// <summary>The loggers loaded so far (the file is loaded on first use).</summary>
        public static IReadOnlyList<SimulatedLogger> All
        {
            get
            {
                lock (_sync)
                {
                    if (!_loaded) Load(false, false);
                    return _loggers.ToArray();
                }
            }
        }

        /// <summary>Bluetooth on or off: the file's "bluetoothOn".</summary>
        public static bool IsBluetoothOn
        {
            get
            {
                lock (_sync)
                {
                    if (!_loaded) Load(false, false);
                    return _fileBluetoothOn;
                }
            }
        }

        /// <summary>The logger with this serial, or null.</summary>
        public static SimulatedLogger Find(string serial)
        {
            return All.FirstOrDefault(l => l.Serial == serial);
        }

        /// <summary>
        /// Reads the file now and starts every logger afresh from it; connected loggers lose their
        /// link first. Throws when the file cannot be loaded.
        /// </summary>
        public static void Reload()
        {
            foreach (SimulatedLogger logger in All)
            {
                logger.DropLink();
            }
            lock (_sync)
            {
                Load(true, true);
            }
        }

        // At a scan start: the loggers of the file, re-read if it changed.
        internal static IReadOnlyList<SimulatedLogger> Refresh()
        {
            lock (_sync)
            {
                Load(false, false);
                return _loggers.ToArray();
            }
        }

        private static void Load(bool fresh, bool throwOnError)
        {
            string path = FilePath;
            try
            {
                string text = File.Exists(path) ? File.ReadAllText(path) : null;
                if (!fresh && _loaded && path == _loadedPath && text == _loadedText) return;
                _loaded = true;
                _loadedPath = path;
                _loadedText = text;
                if (text == null) throw new FileNotFoundException("The loggers file does not exist.", path);
                Parse(text, fresh);
            }
            catch (Exception ex) when (!throwOnError && (ex is IOException || ex is UnauthorizedAccessException || ex is JsonException || ex is InvalidDataException))
            {
                Console.Error.WriteLine($"Plugin.BLE stand-in: cannot load the simulated loggers from {path}: {ex.Message}");
            }
        }

        private static void Parse(string text, bool fresh)
        {
            JObject root;
            using (var reader = new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None })
            {
                root = JObject.Load(reader);
            }
            string unknown = root.Properties().Select(p => p.Name).FirstOrDefault(n => !_topKeys.Contains(n, StringComparer.OrdinalIgnoreCase));
            if (unknown != null) throw new InvalidDataException($"unknown key \"{unknown}\" (expected {string.Join(", ", _topKeys)}).");
            JToken on = root.GetValue("bluetoothOn", StringComparison.OrdinalIgnoreCase);
            JArray entries = root.GetValue("loggers", StringComparison.OrdinalIgnoreCase) as JArray;
            if (entries == null || entries.Any(e => e.Type != JTokenType.Object))
            {
                throw new InvalidDataException("\"loggers\" must be an array of objects.");
            }

            var serializer = JsonSerializer.Create(new JsonSerializerSettings
            {
                MissingMemberHandling = MissingMemberHandling.Error,
                DateParseHandling = DateParseHandling.None
            });
            var loggers = new List<SimulatedLogger>();
            var byEntry = new Dictionary<string, SimulatedLogger>();
            foreach (JObject entry in entries)
            {
                string key = entry.ToString(Formatting.None);
                if (fresh || !_byEntry.TryGetValue(key, out SimulatedLogger logger))
                {
                    try
                    {
                        logger = new SimulatedLogger(entry.ToObject<LoggerEntry>(serializer));
                    }
                    catch (JsonException ex)
                    {
                        throw new InvalidDataException($"logger {loggers.Count + 1}: {ex.Message}", ex);
                    }
                }
                if (loggers.Any(l => l.Serial == logger.Serial)) throw new InvalidDataException($"serial {logger.Serial} appears twice.");
                loggers.Add(logger);
                byEntry[key] = logger;
            }
            _loggers = loggers;
            _byEntry = byEntry;
            _fileBluetoothOn = on == null || on.Type == JTokenType.Null || on.Value<bool>();
        }
    }

    // The JSON shape of one logger (see the file format above).
    internal sealed class LoggerEntry
    {
        public string Serial;
        public string Password;
        public string Model;
        public string Name;
        public double Latitude;
        public double Longitude;
        public int UtcOffset;
        public int UploadInterval = 15;
        public int ReportInterval = 15;
        public string TimeZone = "UTC";
        public List<PortEntry> Ports;
        public ReadingsEntry Readings;
        public int LastUploadMinutes;
        public ModemEntry Modem;
        public string Mac;
        public bool UsbStick;
        public double? DisconnectAfterSeconds;
        public int ConnectDelayMs;
        public DateTimeOffset? Clock;
    }

    internal sealed class PortEntry
    {
        public int Technology;
        public int Interval;
        public List<string> Sensors;
    }

    internal sealed class ReadingsEntry
    {
        public int Signal;
        public int Battery = 100;
        public List<string> Values;
    }

    internal sealed class ModemEntry
    {
        public string Kind = "none";
        public List<string> Settings;
    }
}
