// Simulated GarveDor data loggers: one logger, its live state and its side of the GATT protocol
// (shared/reference/ble.md A3/A4). It answers reads from its state, applies writes and sends
// notifications through its link. While connected a timer pulses every 250 ms: CurrentConditions is
// notified every 5 s (values moving a little, the clock running), LastUpload when its minute count
// changes, a USB save ends 2 s after it started (one Command notification, once notifications are on),
// the debug "stream" prints a line a second, and disconnectAfterSeconds drops the link. It accepts
// only its own password: there is no master key in the simulator. State stays in memory for the process.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace Plugin.BLE.Simulation
{
    public sealed class SimulatedLogger
    {
        private const int PulseMilliseconds = 250;
        private const int ConditionsMilliseconds = 5000;
        private const int UsbSaveMilliseconds = 2000;
        private const int StreamMilliseconds = 1000;
        private const byte Ack = 0x06;
        private const byte Nak = 0x15;
        private static readonly CultureInfo _inv = CultureInfo.InvariantCulture;

        private readonly object _lock = new object();
        private readonly Random _random;
        private readonly double _disconnectAfterSeconds;
        private byte[] _password;
        private string _name;
        private string _latitude;
        private string _longitude;
        private int _utcOffset;
        private int _dst;
        private int _uploadInterval;
        private int _reportInterval;
        private string _timeZone;
        private List<LoggerPort> _ports;
        private List<string> _baseValues;
        private List<string> _values;
        private int _signal;
        private int _battery;
        private string _modemSettings;
        private TimeSpan _clockOffset;
        private DateTime _lastUploadUtc;
        private int _lastUploadSent = -1;
        private ILoggerLink _link;
        private Timer _pulse;
        private bool _unlocked;
        private bool _passwordChanged;
        private byte[] _command = new byte[0];
        private DateTime _nextConditions = DateTime.MaxValue;
        private DateTime _nextStreamLine = DateTime.MaxValue;
        private DateTime _usbDone = DateTime.MaxValue;
        private DateTime _dropAt = DateTime.MaxValue;
        private bool _usbWaiting;
        private SynchronizationContext _usbContext;
        private SynchronizationContext _streamContext;

        internal SimulatedLogger(LoggerEntry e)
        {
            Serial = e.Serial ?? "";
            Model = e.Model ?? "";
            _name = e.Name ?? ("Logger " + Serial);
            _timeZone = e.TimeZone ?? "UTC";
            if (Serial.Length < 2 || Model.Length < 4 || new[] { Serial, Model, _name, _timeZone }.Any(s => s.Contains(';')))
            {
                throw new InvalidDataException($"logger \"{Serial}\": serial needs 2+ characters, model 4+, and no text may hold ';'.");
            }
            _password = Encoding.UTF8.GetBytes(e.Password ?? "");
            _latitude = e.Latitude.ToString("F6", _inv);
            _longitude = e.Longitude.ToString("F6", _inv);
            _utcOffset = e.UtcOffset;
            _uploadInterval = e.UploadInterval;
            _reportInterval = e.ReportInterval;
            _ports = (e.Ports ?? new List<PortEntry>()).Select(p => ParsePort(p)).ToList();
            if (_ports.Count > 10) throw new InvalidDataException($"{Serial}: at most 10 ports.");

            ReadingsEntry readings = e.Readings ?? new ReadingsEntry();
            _signal = readings.Signal;
            _battery = Math.Max(0, Math.Min(100, readings.Battery));
            List<string> codes = Codes();
            List<string> given = readings.Values ?? new List<string>();
            if (given.Count > codes.Count || given.Any(v => v == null || v.Contains(';')))
            {
                throw new InvalidDataException($"{Serial}: readings.values needs at most one value (no ';') per sensor ({codes.Count}).");
            }
            _baseValues = codes.Select((c, i) => i < given.Count ? given[i] : LoggerGatt.SensorDefaults[c]).ToList();
            _values = _baseValues.ToList();
            _lastUploadUtc = DateTime.UtcNow.AddMinutes(-Math.Max(0, e.LastUploadMinutes));

            string kind = (e.Modem?.Kind ?? "none").ToLowerInvariant();
            List<string> fields = e.Modem?.Settings ?? new List<string>();
            if (!(kind == "none" || (kind == "cellular" && fields.Count == 3) || (kind == "wifi" && fields.Count == 2)))
            {
                throw new InvalidDataException($"{Serial}: modem kind is none, cellular (settings [apn, user, password]) or wifi (settings [ssid, password]).");
            }
            HasModem = kind != "none";
            _modemSettings = string.Join(";", fields.Select(f => (f ?? "").Replace("\\", "\\\\").Replace(";", "\\;")));
            MacAddress = e.Mac ?? ("D4:3A:2C:" + string.Join(":", BitConverter.GetBytes(Seed()).Take(3).Select(b => b.ToString("X2"))));
            HasUsbStick = e.UsbStick;
            _disconnectAfterSeconds = e.DisconnectAfterSeconds ?? 0;
            ConnectDelayMilliseconds = Math.Max(0, e.ConnectDelayMs);
            _clockOffset = e.Clock.HasValue ? e.Clock.Value.UtcDateTime - DateTime.UtcNow : TimeSpan.Zero;
            _random = new Random(Seed());
        }

        /// <summary>Serial number, also the advertised name.</summary>
        public string Serial { get; }
        public string Model { get; }
        public string MacAddress { get; }
        public bool HasModem { get; }
        public bool HasUsbStick { get; }
        public string Password => Locked(() => Encoding.UTF8.GetString(_password));
        /// <summary>The stored Modem_Settings text (escaped fields).</summary>
        public string ModemSettings => Locked(() => _modemSettings);
        public int LastUploadMinutes => Locked(() => MinutesLocked());
        public bool IsConnected => Locked(() => _link != null);
        /// <summary>What a Configuration read returns now (%HC…).</summary>
        public string ConfigurationText => Locked(() => HeaderLocked());

        internal int ConnectDelayMilliseconds { get; }

        public override string ToString()
        {
            return Serial;
        }

        /// <summary>
        /// Drops the Bluetooth link as if the logger went out of range: reads and writes fail from now
        /// on and the adapter raises DeviceDisconnected. False when the logger was not connected.
        /// </summary>
        public bool DropLink()
        {
            return DropLink(null);
        }

        internal void Attach(ILoggerLink link)
        {
            lock (_lock)
            {
                _pulse?.Dispose();
                _link = link;
                _unlocked = _password.Length == 0;   // a logger without a write-protect key needs no unlocking
                _passwordChanged = false;
                _lastUploadSent = -1;
                _usbWaiting = false;
                _usbDone = _nextStreamLine = DateTime.MaxValue;
                _nextConditions = DateTime.UtcNow.AddMilliseconds(ConditionsMilliseconds);
                _dropAt = _disconnectAfterSeconds > 0 ? DateTime.UtcNow.AddSeconds(_disconnectAfterSeconds) : DateTime.MaxValue;
                _pulse = new Timer(Pulse, link, PulseMilliseconds, PulseMilliseconds);
            }
        }

        internal void Detach(ILoggerLink link)
        {
            lock (_lock)
            {
                if (_link != link) return;
                _link = null;
                _unlocked = false;      // unlocked lasts one connection
                _pulse?.Dispose();
                _pulse = null;
            }
        }

        internal byte[] Read(Guid id)
        {
            lock (_lock)
            {
                if (id == LoggerGatt.LastUpload)
                {
                    _lastUploadSent = MinutesLocked();
                    return new[] { (byte)_lastUploadSent };
                }
                if (id == LoggerGatt.BatteryLevel) return new[] { (byte)_battery };
                if (id == LoggerGatt.Command) return (byte[])_command.Clone();
                return Text(id == LoggerGatt.EnterPassword ? (_unlocked ? "Unlocked" : "Locked")
                    : id == LoggerGatt.ChangePassword ? (_passwordChanged ? "OK" : "Error")
                    : id == LoggerGatt.CurrentConditions ? ConditionsLocked()
                    : id == LoggerGatt.Description ? _name
                    : id == LoggerGatt.Configuration ? HeaderLocked()
                    : id == LoggerGatt.ModemSettings ? _modemSettings
                    : id == LoggerGatt.MacAddress ? MacAddress
                    : id == LoggerGatt.Temperature ? ValueOfLocked("18", "03", "1B")
                    : id == LoggerGatt.Rh ? ValueOfLocked("19")
                    : id == LoggerGatt.DailyRainfall ? ValueOfLocked("29")
                    : id == LoggerGatt.ModemSignalStrength ? I(_signal)
                    : id == LoggerGatt.UploadInterval ? I(_uploadInterval)
                    : id == LoggerGatt.LoggingInterval ? I(_reportInterval)
                    : id == LoggerGatt.Latitude ? _latitude
                    : id == LoggerGatt.Longitude ? _longitude
                    : "");
            }
        }

        // Writes that change settings or run commands need the logger unlocked. When it is locked they
        // still succeed at the GATT level (WriteAsync returns true) but do nothing, except that a
        // command then reads back NAK: [cmd, 0x15]. The time characteristics need no unlock.
        internal void Write(Guid id, byte[] data)
        {
            SynchronizationContext context = SynchronizationContext.Current;
            var notes = new List<(Guid, byte[], SynchronizationContext)>();
            ILoggerLink link;
            lock (_lock)
            {
                link = _link;
                string text = Encoding.UTF8.GetString(data);
                if (id == LoggerGatt.EnterPassword)
                {
                    _unlocked = data.SequenceEqual(_password);
                }
                else if (id == LoggerGatt.ChangePassword)
                {
                    _passwordChanged = _unlocked;
                    if (_unlocked) _password = data;
                }
                else if (id == LoggerGatt.CurrentTime)
                {
                    if (TryDecodeTime(data, out DateTime utc))
                    {
                        _clockOffset = utc - DateTime.UtcNow;
                        notes.Add((LoggerGatt.CurrentConditions, Text(ConditionsLocked()), context));
                    }
                }
                else if (id == LoggerGatt.LocalTimeInfo)
                {
                    if (data.Length > 0) _utcOffset = (sbyte)data[0] * 15;
                    if (data.Length > 1) _dst = data[1];
                }
                else if (id == LoggerGatt.TimeZoneCode)
                {
                    _timeZone = text.TrimEnd('\0').Replace(";", "");
                }
                else if (!_unlocked)
                {
                    if (id == LoggerGatt.Command && data.Length > 0) SetCommandLocked(data[0], Nak);
                }
                else if (id == LoggerGatt.Configuration)
                {
                    if (TryApplyConfigLocked(text)) notes.Add((LoggerGatt.CurrentConditions, Text(ConditionsLocked()), context));
                }
                else if (id == LoggerGatt.ModemSettings)
                {
                    _modemSettings = text;
                }
                else if (id == LoggerGatt.Command && data.Length > 0)
                {
                    CommandLocked(data[0], context, notes);
                }
                else if (id == LoggerGatt.DebugCommand)
                {
                    DebugLocked(text.Trim(), context, notes);
                }
            }
            Send(link, notes);
        }

        private void CommandLocked(byte cmd, SynchronizationContext context, List<(Guid, byte[], SynchronizationContext)> notes)
        {
            switch (cmd)
            {
                case 0x01:      // force upload: ACK before the write returns, then "uploaded just now"
                    SetCommandLocked(cmd, Ack);
                    _lastUploadUtc = DateTime.UtcNow;
                    _lastUploadSent = 0;
                    notes.Add((LoggerGatt.LastUpload, new byte[] { 0 }, context));
                    break;
                case 0x04:      // set north: needs a wind speed sensor
                    SetCommandLocked(cmd, _ports.Any(p => p.Sensors.Any(s => s.Code == LoggerGatt.WindSpeedCode)) ? Ack : Nak);
                    break;
                case 0x02:      // save all / new data to USB: pending until the pulse ends it
                case 0x06:
                    SetCommandLocked(cmd, Nak);
                    _usbDone = DateTime.UtcNow.AddMilliseconds(UsbSaveMilliseconds);
                    _usbContext = context;
                    break;
                case 0x00:
                case 0x03:
                case 0x05:
                case 0x07:
                case 0x08:
                case 0x09:
                    SetCommandLocked(cmd, Ack);
                    break;
                default:
                    SetCommandLocked(cmd, Nak);
                    break;
            }
        }

        // A new command replaces the one in progress (an unfinished USB save is dropped).
        private void SetCommandLocked(byte cmd, byte status)
        {
            _command = new[] { cmd, status };
            _usbDone = DateTime.MaxValue;
            _usbWaiting = false;
        }

        // The debug console: help, ver, status, stream (a line a second until the next command or
        // until DebugOutput notifications stop); anything else is unknown.
        private void DebugLocked(string command, SynchronizationContext context, List<(Guid, byte[], SynchronizationContext)> notes)
        {
            _nextStreamLine = DateTime.MaxValue;
            string reply;
            switch (command.ToLowerInvariant())
            {
                case "help":
                    reply = "Commands:\nhelp    this list\nver     model and firmware\nstatus  serial, clock, time zone, battery\nstream  live readings every second until the next command\n";
                    break;
                case "ver":
                    reply = $"GarveDor {Model} data logger (simulated)\nFirmware 2.1.0-sim\n";
                    break;
                case "status":
                    reply = $"Serial: {Serial}\nClock: {ClockLocked().ToString("yyyy-MM-dd HH:mm:ss", _inv)} UTC\n"
                        + $"Time zone: {_timeZone} (UTC offset {I(_utcOffset)} min, DST {I(_dst)})\nBattery: {I(_battery)}%\n";
                    break;
                case "stream":
                    reply = "Streaming readings, send another command to stop.\n";
                    _nextStreamLine = DateTime.UtcNow.AddMilliseconds(StreamMilliseconds);
                    _streamContext = context;
                    break;
                default:
                    reply = "Unknown command: " + command + "\n";
                    break;
            }
            foreach (string line in reply.Split('\n').Where(l => l.Length > 0))
            {
                notes.Add((LoggerGatt.DebugOutput, Text(line + "\n"), context));
            }
        }

        // Every 250 ms while connected: the delayed and periodic work.
        private void Pulse(object state)
        {
            var link = (ILoggerLink)state;
            var notes = new List<(Guid, byte[], SynchronizationContext)>();
            bool drop;
            lock (_lock)
            {
                if (_link != link) return;
                DateTime now = DateTime.UtcNow;
                drop = now >= _dropAt;
                if (now >= _usbDone)
                {
                    _usbDone = DateTime.MaxValue;
                    _command = new[] { _command[0], HasUsbStick ? Ack : Nak };
                    _usbWaiting = true;
                }
                if (_usbWaiting && link.IsNotifying(LoggerGatt.Command))
                {
                    _usbWaiting = false;    // exactly one notification, once notifications are on
                    notes.Add((LoggerGatt.Command, (byte[])_command.Clone(), _usbContext));
                }
                if (now >= _nextStreamLine)
                {
                    bool streaming = link.IsNotifying(LoggerGatt.DebugOutput);
                    _nextStreamLine = streaming ? now.AddMilliseconds(StreamMilliseconds) : DateTime.MaxValue;
                    if (streaming)
                    {
                        JitterLocked();
                        string line = $"{ClockLocked().ToString("HH:mm:ss", _inv)} bat {I(_battery)}% sig {I(_signal)} {string.Join(" ", _values)}\n";
                        notes.Add((LoggerGatt.DebugOutput, Text(line), _streamContext));
                    }
                }
                if (now >= _nextConditions)
                {
                    _nextConditions = now.AddMilliseconds(ConditionsMilliseconds);
                    JitterLocked();
                    notes.Add((LoggerGatt.CurrentConditions, Text(ConditionsLocked()), null));
                    int minutes = MinutesLocked();
                    if (minutes != _lastUploadSent && link.IsNotifying(LoggerGatt.LastUpload))
                    {
                        _lastUploadSent = minutes;
                        notes.Add((LoggerGatt.LastUpload, new[] { (byte)minutes }, null));
                    }
                }
            }
            Send(link, notes);
            if (drop) DropLink(link);
        }

        private bool DropLink(ILoggerLink expected)
        {
            ILoggerLink link;
            lock (_lock)
            {
                link = _link;
            }
            if (link == null || (expected != null && link != expected)) return false;
            link.Drop();
            return true;
        }

        // $IC;serial;name;lat;lon;alt;upload;report;portCount;<ports>;checksum, port =
        // tech(hex);interval;n;(code;bits(hex))*n. Model, utcOffset and time zone are kept.
        private bool TryApplyConfigLocked(string text)
        {
            int last = text.LastIndexOf(';');
            if (last < 0 || !string.Equals(LoggerGatt.Checksum(text.Substring(0, last + 1)), text.Substring(last + 1).Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            string[] f = text.Substring(0, last).Split(';');
            if (f.Length < 9 || f[0] != "$IC" || f[1] != Serial || !Int(f[6], out int upload) || !Int(f[7], out int report)
                || !Int(f[8], out int count) || count < 0 || count > 10)
            {
                return false;
            }
            var ports = new List<LoggerPort>();
            int i = 9;
            for (int p = 0; p < count; p++)
            {
                if (i + 3 > f.Length || !Hex(f[i], out int technology) || !Int(f[i + 1], out int interval)
                    || !Int(f[i + 2], out int n) || n < 0 || i + 3 + 2 * n > f.Length)
                {
                    return false;
                }
                var port = new LoggerPort { Technology = technology, Interval = interval };
                for (int s = i + 3; s < i + 3 + 2 * n; s += 2)
                {
                    if (f[s].Length == 0 || !Hex(f[s + 1], out int bits)) return false;
                    port.Sensors.Add(new LoggerSensor { Code = f[s], Bits = bits });
                }
                ports.Add(port);
                i += 3 + 2 * n;
            }
            if (i != f.Length) return false;

            List<string> oldCodes = Codes();
            _name = f[2];
            _latitude = f[3];
            _longitude = f[4];
            _uploadInterval = upload;
            _reportInterval = report;
            _ports = ports;
            List<string> codes = Codes();
            for (int k = 0; k < codes.Count; k++)
            {
                if (k < oldCodes.Count && oldCodes[k] == codes[k]) continue;
                string value = LoggerGatt.SensorDefaults.TryGetValue(codes[k], out string d) ? d : "0";
                if (k < _baseValues.Count)
                {
                    _baseValues[k] = _values[k] = value;
                }
                else
                {
                    _baseValues.Add(value);
                    _values.Add(value);
                }
            }
            _baseValues = _baseValues.Take(codes.Count).ToList();
            _values = _values.Take(codes.Count).ToList();
            return true;
        }

        private string HeaderLocked()
        {
            var parts = new List<string> { "%HC", Model, _name, _latitude, _longitude, I(_utcOffset), I(_uploadInterval), I(_reportInterval), _timeZone, I(_ports.Count) };
            foreach (LoggerPort port in _ports)
            {
                parts.AddRange(new[] { port.Technology.ToString("X", _inv), I(port.Interval), I(port.Sensors.Count) });
                parts.AddRange(port.Sensors.SelectMany(s => new[] { s.Code, s.Bits.ToString("X", _inv) }));
            }
            return WithChecksum(parts);
        }

        // CC;yyyyMMddHHmm;signal;battery;0;v1;…;vN;0;checksum
        private string ConditionsLocked()
        {
            var parts = new List<string> { "CC", ClockLocked().ToString("yyyyMMddHHmm", _inv), I(_signal), I(_battery), "0" };
            parts.AddRange(_values);
            parts.Add("0");
            return WithChecksum(parts);
        }

        // The live values wander a little around the configured ones (rain does not move).
        private void JitterLocked()
        {
            List<string> codes = Codes();
            for (int i = 0; i < _baseValues.Count; i++)
            {
                string text = _baseValues[i];
                if (codes[i] == "29" || !double.TryParse(text, NumberStyles.Float, _inv, out double value)) continue;
                int dot = text.IndexOf('.');
                int decimals = dot < 0 ? 0 : text.Length - dot - 1;
                double next = value + (_random.NextDouble() * 2 - 1) * Math.Max(Math.Pow(10, -decimals), Math.Abs(value) * 0.01);
                next = codes[i] == "22" ? (next + 360) % 360 : (value >= 0 && next < 0 ? 0 : next);
                _values[i] = next.ToString("F" + decimals, _inv);
            }
        }

        private string ValueOfLocked(params string[] codes)
        {
            int index = Codes().FindIndex(c => codes.Contains(c));
            return index < 0 ? "" : _values[index];
        }

        private DateTime ClockLocked()
        {
            return DateTime.UtcNow + _clockOffset;
        }

        private int MinutesLocked()
        {
            return (int)Math.Min(255, Math.Max(0, (DateTime.UtcNow - _lastUploadUtc).TotalMinutes));
        }

        private List<string> Codes()
        {
            return _ports.SelectMany(p => p.Sensors.Select(s => s.Code)).ToList();
        }

        private T Locked<T>(Func<T> get)
        {
            lock (_lock)
            {
                return get();
            }
        }

        private int Seed()
        {
            return Serial.Aggregate(17, (h, c) => unchecked(h * 31 + c));
        }

        private LoggerPort ParsePort(PortEntry entry)
        {
            var port = new LoggerPort { Technology = entry.Technology, Interval = entry.Interval };
            foreach (string text in entry.Sensors ?? new List<string>())
            {
                string[] pair = (text ?? "").Split(':');
                string code = pair[0].Trim().ToUpperInvariant();
                int bits = 1;
                if (!LoggerGatt.SensorDefaults.ContainsKey(code) || pair.Length > 2 || (pair.Length == 2 && !Hex(pair[1], out bits)))
                {
                    throw new InvalidDataException($"{Serial}: sensor \"{text}\" is not \"code:bits\" with a catalogue code ({string.Join(" ", LoggerGatt.SensorDefaults.Keys)}) and hex bits.");
                }
                port.Sensors.Add(new LoggerSensor { Code = code, Bits = bits });
            }
            return port;
        }

        private static bool TryDecodeTime(byte[] data, out DateTime utc)
        {
            utc = default;
            try
            {
                if (data.Length >= 7) utc = new DateTime((data[0] << 8) | data[1], data[2], data[3], data[4], data[5], data[6], DateTimeKind.Utc);
                return data.Length >= 7;
            }
            catch (ArgumentOutOfRangeException)
            {
                return false;
            }
        }

        private static void Send(ILoggerLink link, List<(Guid, byte[], SynchronizationContext)> notes)
        {
            // Sent once the lock is released; a null context means the one of StartUpdatesAsync.
            foreach ((Guid characteristic, byte[] value, SynchronizationContext context) in notes)
            {
                link?.Notify(characteristic, value, context);
            }
        }

        private static string WithChecksum(List<string> parts)
        {
            string body = string.Join(";", parts) + ";";
            return body + LoggerGatt.Checksum(body);
        }

        private static bool Int(string text, out int value)
        {
            return int.TryParse(text, NumberStyles.Integer, _inv, out value);
        }

        private static bool Hex(string text, out int value)
        {
            return int.TryParse(text, NumberStyles.HexNumber, _inv, out value);
        }

        private static byte[] Text(string text)
        {
            return Encoding.UTF8.GetBytes(text ?? "");
        }

        private static string I(int value)
        {
            return value.ToString(_inv);
        }
    }

    internal sealed class LoggerPort
    {
        public int Technology;
        public int Interval;
        public List<LoggerSensor> Sensors = new List<LoggerSensor>();
    }

    internal sealed class LoggerSensor
    {
        public string Code;
        public int Bits;
    }
}
