// Stand-in for the GarveDor cloud web API: the in-memory state. Loads the data file (users, customers, devices
// with their DeviceConfiguration, readings, alerts, reference data), completes what the file leaves out, and
// keeps what the API changes at run time (tokens, current customer, registrations, reset requests, saves).
// Handlers run one at a time under Sync, so nothing here locks on its own.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace GarveDor.Server
{
    public sealed class Store
    {
        public const string Ports = "ABCDEFGHIJKL";
        private const long HourMs = 3600000;

        // Unit id -> { factor, offset } to the group's base unit (°C, mm, m/s, hPa): base = value * factor + offset.
        private static readonly Dictionary<int, double[]> _unitScale = new Dictionary<int, double[]>
        {
            [1] = new[] { 5.0 / 9.0, -160.0 / 9.0 }, [2] = new[] { 1.0, 0.0 },
            [12] = new[] { 25.4, 0.0 }, [13] = new[] { 1.0, 0.0 },
            [24] = new[] { 0.44704, 0.0 }, [25] = new[] { 1 / 3.6, 0.0 }, [32] = new[] { 1852.0 / 3600.0, 0.0 }, [33] = new[] { 1.0, 0.0 },
            [19] = new[] { 33.8638866667, 0.0 }, [20] = new[] { 1.0, 0.0 }, [21] = new[] { 1.333223684, 0.0 },
        };

        private readonly Dictionary<string, JObject> _tokens = new Dictionary<string, JObject>();
        private readonly Dictionary<string, string> _currentCustomer = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<JObject, long> _seriesStart = new Dictionary<JObject, long>(ReferenceEqualityComparer.Instance);

        public object Sync { get; } = new object();
        public JObject Data { get; }

        // When the server started (epoch s), and that time aligned down to the hour (epoch ms): relative
        // reading starts ("-14d") count back from the latter.
        public long StartedS { get; }
        public long AnchorMs { get; }

        // appmanager/UpdateInfo: the latest registration per user e-mail.
        public Dictionary<string, JObject> Registrations { get; } = new Dictionary<string, JObject>(StringComparer.OrdinalIgnoreCase);

        // security/SendResetPasswordLink: every request, known e-mail or not (no mail is sent).
        public List<JObject> ResetRequests { get; } = new List<JObject>();

        public Store(JObject data, DateTime startedUtc)
        {
            Data = data;
            StartedS = J.EpochMs(startedUtc) / 1000;
            AnchorMs = J.EpochMs(startedUtc) / HourMs * HourMs;
            Prepare();
        }

        public static Store Load(string path)
        {
            if (!(J.Parse(File.ReadAllText(path)) is JObject data))
            {
                throw new InvalidDataException(path + " must hold a JSON object.");
            }
            return new Store(data, DateTime.UtcNow);
        }

        public long NowS => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        public string Version => Data.Str("Version") ?? "1";
        public JArray Customers => List("Customers");
        public JArray Users => List("Users");
        public JArray Devices => List("Devices");
        public JArray Readings => List("Readings");
        public JArray Alerts => List("Alerts");
        public JArray SensorTypes => List("SensorTypes");
        public JArray Models => List("Models");
        public JArray UnitGroups => List("UnitGroups");

        public JArray List(string name)
        {
            if (!(Data.Get(name) is JArray list))
            {
                Data.Set(name, list = new JArray());
            }
            return list;
        }

        public static IEnumerable<JObject> Objects(JArray list) => (list ?? new JArray()).OfType<JObject>();

        // Fills in what the data file may leave out, so replies never hold a null the app cannot take.
        private void Prepare()
        {
            Data.Defaults("{'PortRules':{},'SoilTypes':{},'TimeZones':[],'BatteryOptions':[],'ModemBatteryOptions':[]}");
            foreach (var user in Objects(Users))
            {
                user.Defaults("{'Accounts':[],'Favorites':[],'UnitPrefs':[],'IsReadOnly':false,'IsAdmin':false}");
                user.Default("DefaultCustomerId", user.Arr("Accounts").FirstOrDefault());
            }
            foreach (var model in Objects(Models))
            {
                model.Default("ModelNum", model.Str("ID"));
                model.Default("Description", "Model " + model.Str("ModelNum"));
                model.Defaults("{'IsPup':false,'NeedsSoilType':0,'SoilTypePorts':[],'MaxChannels':null,'NeedsSensorLocation':false,"
                    + "'NeedsBatteryType':false,'NeedsTimeZone':false,'NeedsUploadInterval':false,'NeedsDigiAddress':false,"
                    + "'HasNoNetwork':false,'IsValnetraDevice':false}");
            }
            foreach (var type in Objects(SensorTypes))
            {
                type.Defaults("{'MeasurementInterval':1,'ChannelMask':'A','IsPupSensor':false}");
            }
            foreach (var zone in Objects(Data.Arr("TimeZones")))
            {
                zone.Defaults("{'SupportsDst':false}");
            }
            foreach (var series in Objects(Readings))
            {
                _seriesStart[series] = ParseStart(series.Get("Start"));
            }
            int nextId = Objects(Devices).Select(d => d.Int("Id") ?? 0).DefaultIfEmpty(0).Max() + 1;
            foreach (var device in Objects(Devices))
            {
                string type = device.Str("DeviceType") ?? "WeatherStation";
                bool logs = type != "Retriever" && type != "PupRepeater";
                device.Default("Id", nextId++);
                device.Default("DeviceType", type);
                device.Default("FamilyType", SectionOf(type));
                device.Default("DeviceName", device.Str("SerialNumber"));
                if (!device.Has("LastUploadTime") && device.Has("LastUploadMinutesAgo"))
                {
                    device.Set("LastUploadTime", StartedS - (long)Math.Round(device.Dbl("LastUploadMinutesAgo").Value * 60));
                }
                device.Default("HasCurrentConditions", logs);
                device.Default("HasCurrentConditionsConfigurable", device.Bool("HasCurrentConditions"));
                device.Default("ModelDescription", ModelByNum(device.Str("ModelNum"))?.Str("Description") ?? type);
                device.Default("ConfigSentTime", device.Long("LastUploadTime") ?? StartedS);
                device.Defaults("{'LastUploadTime':null,'UploadInterval':15,'Status':'R','CanConfigure':true,'IsProvisioned':true,"
                    + "'ConfigReq':false,'IgnoreBatteryLevels':false,'IsValnetraDevice':false,'ParentSerialNumber':null}");
                device.Set("Configuration", NormalizeConfig(device, device.Obj("Configuration") ?? new JObject()));
            }
        }

        // "2026-12-01T00:00:00Z", epoch ms, or "-14d" / "-36h" / "-90m" before the hour the server started in.
        private long ParseStart(JToken start)
        {
            if (start != null && (start.Type == JTokenType.Integer || start.Type == JTokenType.Float))
            {
                return (long)start;
            }
            string s = J.AsString(start)?.Trim() ?? "-14d";
            var m = Regex.Match(s, @"^([+-])(\d+(?:\.\d+)?)([dhm])$");
            if (m.Success)
            {
                long unit = m.Groups[3].Value == "d" ? 24 * HourMs : m.Groups[3].Value == "h" ? HourMs : 60000;
                return AnchorMs + (m.Groups[1].Value == "-" ? -1 : 1) * (long)(double.Parse(m.Groups[2].Value, J.Inv) * unit);
            }
            if (DateTime.TryParse(s, J.Inv, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime t))
            {
                return J.EpochMs(t);
            }
            throw new InvalidDataException("Reading start '" + s + "' is neither a date nor a relative time like -14d.");
        }

        #region Users, tokens and customers

        public JObject FindUser(string email) => Objects(Users).FirstOrDefault(u => J.Same(u.Str("Email"), email?.Trim()));

        public JObject FindCustomer(string id) => Objects(Customers).FirstOrDefault(c => c.Str("Id") == id?.Trim());

        public string IssueToken(JObject user)
        {
            string token = System.Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            _tokens[token] = user;
            return token;
        }

        public JObject UserForToken(string token) => token != null && _tokens.TryGetValue(token, out var user) ? user : null;

        public IEnumerable<string> Accounts(JObject user) => (user.Arr("Accounts") ?? new JArray()).Select(J.AsString);

        public bool CanUse(JObject user, string customerId) =>
            FindCustomer(customerId) != null && (user.Bool("IsAdmin") || Accounts(user).Contains(customerId));

        public string CurrentCustomerId(JObject user) =>
            _currentCustomer.TryGetValue(user.Str("Email"), out string id) ? id : user.Str("DefaultCustomerId");

        public void SetCurrentCustomer(JObject user, string customerId) => _currentCustomer[user.Str("Email")] = customerId;

        // X-Spectrum-App: QUASATRO/<id>; 0 or missing = the user's current customer. Null when not allowed.
        public JObject ResolveCustomer(JObject user, string header)
        {
            string id = header == null ? "" : header.Substring(header.LastIndexOf('/') + 1).Trim();
            if (id == "" || id == "0")
            {
                id = CurrentCustomerId(user);
            }
            return CanUse(user, id) ? FindCustomer(id) : null;
        }

        public int UnitPref(JObject user, int groupId) =>
            Objects(user?.Arr("UnitPrefs")).Where(p => p.Int("GroupId") == groupId).Select(p => p.Int("UnitId") ?? 0).FirstOrDefault();

        #endregion

        #region Devices and configurations

        public IEnumerable<JObject> DevicesOf(string customerId) => Objects(Devices).Where(d => d.Str("CustomerId") == customerId);

        public JObject DeviceBySerial(string serial) => Objects(Devices).FirstOrDefault(d => J.Same(d.Str("SerialNumber"), serial?.Trim()));

        public JObject ModelByNum(string modelNum) => Objects(Models).FirstOrDefault(m => m.Str("ModelNum") == modelNum);

        public JObject ModelById(int? id) => Objects(Models).FirstOrDefault(m => m.Int("ID") == id);

        public JObject SensorType(int id) => Objects(SensorTypes).FirstOrDefault(t => t.Int("Id") == id);

        // The configuration section (and FamilyType) of a DeviceType.
        public static string SectionOf(string deviceType)
        {
            switch (deviceType)
            {
                case "WeatherStation":
                case "StationPup":
                case "SigFoxDevice":
                case "Profiler":
                    return "WatchDog";
                case "Retriever":
                    return "Retriever";
                default:
                    return "Pup";
            }
        }

        // Setup mode: a read of the equipment list or config status stands for the modem's next call, which
        // completes a pending change (W -> S, X -> R).
        public void Tick(JObject device)
        {
            string status = device.Str("Status");
            if (status == "W" || status == "X")
            {
                device.Set("Status", status == "W" ? "S" : "R");
            }
        }

        // Completes a DeviceConfiguration so every page finds what it reads: the device type's section, non-null
        // location strings, battery options, every Pup port with its sensors, CustomerEquipment.CfgModel, Version.
        public JObject NormalizeConfig(JObject device, JObject cfg)
        {
            string type = device.Str("DeviceType");
            cfg.Default(SectionOf(type), new JObject());
            if (type == "StationPup")
            {
                cfg.Default("Pup", new JObject());
            }
            string upload = (device.Int("UploadInterval") ?? 15).ToString(J.Inv);
            foreach (var part in new[] { "WatchDog", "Pup", "Retriever" }.Select(cfg.Obj).Where(p => p != null))
            {
                part.Default("Name", device.Str("DeviceName") ?? "");
                foreach (string loc in new[] { "Latitude", "Longitude", "Altitude" })
                {
                    part.Set(loc, J.AsString(part.Get(loc)) ?? "");
                }
                part.Defaults("{'TimeZone':'UTC','DstEnabled':false}");
            }
            var wd = cfg.Obj("WatchDog");
            if (wd != null)
            {
                wd.Set("UploadInterval", J.AsString(wd.Get("UploadInterval")) ?? upload);
                wd.Defaults("{'Interval':15,'SoilType':0,'ModemBatteryTypeId':null,'SensorSoilTypes':[]}");
                wd.Default("ModemBatteryOptions", List("ModemBatteryOptions"));
                foreach (char p in Ports)
                {
                    wd.Defaults("{'Port" + p + "SensorType_ID':null,'Port" + p + "NickName':null,'Port" + p + "Latitude':'','Port" + p + "Longitude':''}");
                }
            }
            var ret = cfg.Obj("Retriever");
            if (ret != null)
            {
                ret.Set("UploadInterval", J.AsString(ret.Get("UploadInterval")) ?? upload);
                ret.Defaults("{'DataReportingInterval':'15','MeshSleepTime':'','MeshWakeTime':'','FastSleepTime':'','FastWakeTime':'',"
                    + "'LogDataToFlash':false,'EnablePupHealthMsg':true,'ConnectionType_ID':1,'ModemBatteryTypeId':null,'RetrieverBatteryTypeId':null}");
                ret.Default("ModemBatteryOptions", List("ModemBatteryOptions"));
                ret.Default("RetrieverBatteryOptions", List("BatteryOptions"));
            }
            var pup = cfg.Obj("Pup");
            if (pup != null)
            {
                NormalizePup(device, pup);
            }
            RefreshEquipment(device, cfg);
            cfg.Default("IsNew", false);
            cfg.Set("Version", Version);
            return cfg;
        }

        // A port given only as {PortNumber, SensorType_ID, NickName} gets its sensors (a combined instrument
        // expands into its SubSensorTypes, all on this port); ports without a sensor are dropped.
        private void NormalizePup(JObject device, JObject pup)
        {
            pup.Defaults("{'ReportingInterval':15,'UploadInterval':0,'BatteryTypeId':null,'CfgPupPorts':[]}");
            pup.Default("BatteryOptions", List("BatteryOptions"));
            pup.Default("CfgRetriever_ID", DeviceBySerial(device.Str("ParentSerialNumber"))?.Get("Id"));
            var ports = pup.Arr("CfgPupPorts");
            foreach (var port in Objects(ports).ToList())
            {
                int typeId = port.Int("SensorType_ID") ?? 0;
                var type = SensorType(typeId);
                port.Default("CfgPupPortsSensors", new JArray());
                var sensors = port.Arr("CfgPupPortsSensors");
                string nick = port.Str("NickName");
                port.Remove("NickName");
                string subs = type?.Str("SubSensorTypes");
                var ids = string.IsNullOrEmpty(subs) ? new[] { typeId } : subs.Split(';').Select(s => int.Parse(s, J.Inv)).ToArray();
                foreach (int id in sensors.Count > 0 || typeId == 0 ? new int[0] : ids)
                {
                    string mask = SensorType(id)?.Str("ChannelMask") ?? "A";
                    sensors.Add(new JObject
                    {
                        ["SensorType_ID"] = id, ["SensorNickName"] = nick,
                        ["High"] = mask == "H", ["Low"] = mask == "L", ["Current"] = mask == "C", ["Average"] = "HLC".IndexOf(mask, StringComparison.Ordinal) < 0,
                    });
                }
                if (port.Int("PortNumber") == null || sensors.Count == 0)
                {
                    ports.Remove(port);
                    continue;
                }
                foreach (var s in Objects(sensors))
                {
                    s.Defaults("{'CfgPupPorts_ID':null,'High':false,'Low':false,'Current':false,'Average':false,'Sum':false,'SensorNickName':null,'IsAlertable':false}");
                }
                port.Defaults("{'SensorType_ID':" + typeId + ",'SensorCount':" + sensors.Count + ",'isFixed':false,'Latitude':'','Longitude':''}");
                port.Default("MeasurementInterval", type?.Int("MeasurementInterval") ?? 1);
                port.Default("Technology", type?.Int("Technology") ?? 3);
            }
            int maxPort = Objects(ports).Select(p => p.Int("PortNumber") ?? 0).DefaultIfEmpty(0).Max();
            pup.Default("PortCount", Math.Max(maxPort, SectionOf(device.Str("DeviceType")) == "Pup" ? 4 : 0));
        }

        // CustomerEquipment follows the device: its model, battery and signal are refreshed on every read.
        public void RefreshEquipment(JObject device, JObject cfg)
        {
            cfg.Default("CustomerEquipment", new JObject());
            var equipment = cfg.Obj("CustomerEquipment");
            string type = device.Str("DeviceType");
            equipment.Default("ProductShortDesc", device.Str("ModelDescription"));
            equipment.Default("SignalType", type == "SigFoxDevice" ? "SigFox" : SectionOf(type) == "Pup" ? "Mesh" : "Cellular");
            equipment.Defaults("{'FirmwareVersion':'4.2.0','ModemFirmwareVersion':'','IsRestricted':false,'SigFoxIds':[]}");
            var model = ModelByNum(device.Str("ModelNum"));
            equipment.Set("CfgModel", model?.DeepClone() ?? equipment.Obj("CfgModel")
                ?? new JObject { ["ID"] = 0, ["ModelNum"] = device.Str("ModelNum") ?? "", ["NeedsSoilType"] = 0, ["SoilTypePorts"] = new JArray() });
            foreach (string key in new[] { "BatteryLevel1", "BatteryLevel2", "SignalStrength" })
            {
                equipment.Set(key, device.Get(key)?.DeepClone());
            }
        }

        #endregion

        #region Readings and units

        public IEnumerable<JObject> SeriesOf(string serial) => Objects(Readings).Where(r => J.Same(r.Str("Serial"), serial));

        // The points of a series in native units, oldest first; null values are gaps.
        public IEnumerable<(long Ms, double Value)> Points(JObject series)
        {
            long start = _seriesStart[series];
            long step = (long)Math.Round((series.Dbl("IntervalMinutes") ?? 60) * 60000);
            var values = series.Arr("Values") ?? new JArray();
            for (int i = 0; i < values.Count; i++)
            {
                double? v = J.AsDouble(values[i]);
                if (v.HasValue && !double.IsNaN(v.Value))
                {
                    yield return (start + i * step, v.Value);
                }
            }
        }

        public JObject GroupOfUnit(int unitId) => Objects(UnitGroups).FirstOrDefault(g => Objects(g.Arr("Units")).Any(u => u.Int("Id") == unitId));

        public static double Convert(double value, int from, int to)
        {
            if (from == to || !_unitScale.TryGetValue(from, out var a) || !_unitScale.TryGetValue(to, out var b))
            {
                return value;
            }
            return (value * a[0] + a[1] - b[1]) / b[0];
        }

        // Every reading series of a device as a sensor in the user's preferred units, ordered by port.
        public List<Sensor> SensorsOf(JObject device, JObject user) =>
            SeriesOf(device.Str("SerialNumber")).Select(s => new Sensor(this, device, s, user)).OrderBy(s => s.Port, StringComparer.Ordinal).ToList();

        public Sensor FindSensor(JObject device, JObject user, string port, int typeId) =>
            SensorsOf(device, user).FirstOrDefault(s => J.Same(s.Port, port) && s.TypeId == typeId);

        // The nickname the configuration gives a port's sensor (WatchDog PortXNickName, or the Pup port's sensor).
        public static string NickName(JObject device, string port, int typeId)
        {
            var cfg = device.Obj("Configuration");
            var pupPort = Objects(cfg?.Obj("Pup")?.Arr("CfgPupPorts")).FirstOrDefault(p => p.Int("PortNumber") == Ports.IndexOf(port) + 1);
            var sensors = Objects(pupPort?.Arr("CfgPupPortsSensors")).ToList();
            var sensor = sensors.FirstOrDefault(s => s.Int("SensorType_ID") == typeId) ?? sensors.FirstOrDefault();
            string nick = cfg?.Obj("WatchDog")?.Str("Port" + port + "NickName");
            nick = string.IsNullOrWhiteSpace(nick) ? sensor?.Str("SensorNickName") : nick;
            return string.IsNullOrWhiteSpace(nick) ? null : nick.Trim();
        }

        #endregion
    }

    // One reading series seen as a sensor: its names, the user's unit for it and its points in that unit.
    public sealed class Sensor
    {
        public string Port { get; }
        public int TypeId { get; }
        public string Description { get; }
        public string NickName { get; }
        public string Name => NickName ?? Description;
        public string Image { get; }
        public int? NativeUnit { get; }
        public int? Unit { get; }
        public string Label { get; }
        public string GroupName { get; }
        public int Decimals => Unit == 12 || Unit == 19 ? 2 : 1;
        public double IntervalSeconds { get; }
        public List<(long Ms, double Value)> Points { get; }

        public Sensor(Store store, JObject device, JObject series, JObject user)
        {
            Port = (series.Str("Port") ?? "A").ToUpperInvariant();
            TypeId = series.Int("SensorTypeId") ?? 0;
            var type = store.SensorType(TypeId) ?? new JObject();
            Description = type.Str("Description") ?? "Sensor " + TypeId;
            NickName = Store.NickName(device, Port, TypeId);
            Image = Regex.Replace(type.Str("Image") ?? "", "^unit/", "");
            Unit = NativeUnit = type.Int("DefaultUnitId");
            Label = type.Str("DefaultUnits") ?? "";
            var group = NativeUnit.HasValue ? store.GroupOfUnit(NativeUnit.Value) : null;
            if (group != null)
            {
                // The user's unit for the group (0 = native); its name is the label.
                GroupName = group.Str("Name");
                int pref = store.UnitPref(user, group.Int("Id") ?? 0);
                var units = Store.Objects(group.Arr("Units")).ToList();
                var unit = units.FirstOrDefault(u => pref != 0 && u.Int("Id") == pref) ?? units.FirstOrDefault(u => u.Int("Id") == NativeUnit);
                Unit = unit?.Int("Id") ?? NativeUnit;
                Label = unit?.Str("Name") ?? Label;
            }
            IntervalSeconds = (series.Dbl("IntervalMinutes") ?? 60) * 60;
            Points = store.Points(series).Select(p => (p.Ms, ToUnit(p.Value))).ToList();
        }

        public double ToUnit(double native) => NativeUnit.HasValue && Unit.HasValue ? Store.Convert(native, NativeUnit.Value, Unit.Value) : native;

        public long? LatestMs => Points.Count > 0 ? Points[Points.Count - 1].Ms : (long?)null;

        public double? Latest => Points.Count > 0 ? Points[Points.Count - 1].Value : (double?)null;

        // The points of the 24 hours that end with the latest reading.
        public List<(long Ms, double Value)> LastDay() => Points.Where(p => p.Ms > (LatestMs ?? 0) - 24 * 3600000L).ToList();

        public JObject Value(string label, double v) => new JObject { ["Label"] = label, ["Value"] = J.Format(v, Decimals), ["Units"] = Label };

        // Current, then Min and Max of the last 24 hours; empty without readings.
        public JArray Values()
        {
            var day = LastDay();
            return day.Count == 0 ? new JArray()
                : new JArray(Value("Current", Latest.Value), Value("Min", day.Min(p => p.Value)), Value("Max", day.Max(p => p.Value)));
        }
    }
}
