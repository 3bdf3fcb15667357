/*
 * Holds a device's editable configuration and converts it to and from the semicolon-delimited text
 * header the device exchanges. InitCfgFromHeader parses an incoming header that starts with %HC
 * into CustomerEquipment and Pup, walking nested port and sensor groups field by field.
 * BuildCfgHeader walks Pup back out into a header that starts with $IC and ends with a four-digit
 * hex checksum. Both methods await the shared SensorInfo instance to map between two-character
 * sensor codes and numeric sensor type ids, and both give up when its Map is empty. The nested
 * classes hold the data, and several of their setters raise PropertyChanged so listeners see
 * edits.
 */
using GarveDor.Helpers;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using System.Threading.Tasks;

namespace GarveDor.Models
{
    /// <summary>
    /// Root of one device's configuration. Only the WatchDog setter raises PropertyChanged here, so
    /// when InitCfgFromHeader replaces CustomerEquipment and Pup, no listener is told.
    /// </summary>
    public class DeviceConfiguration : INotifyPropertyChanged
    {
        public DeviceConfiguration() { }
        private CfgWatchDog _WatchDog;
        public event PropertyChangedEventHandler PropertyChanged;
        public CfgWatchDog WatchDog
        {
            get { return _WatchDog; }
            set
            {
                _WatchDog = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(WatchDog)));
            }
        }

        public CfgRetriever Retriever { get; set; }
                
        public CfgPup Pup { get; set; }

        public Equipment CustomerEquipment { get; set; }
        
        public bool IsNew { get; set; }
        public string Version { get; set; }

        /// <summary>
        /// Chosen fresh on every read from Settings.IsReadOnly. No change notification is raised
        /// for it, so a listener sees a new image only when it reads the property again.
        /// </summary>
        public string SaveImage
        {
            get
            {
                if (Settings.IsReadOnly)
                {
                    return "nosave.png";
                }
                else
                {
                    return "save.png";
                }
            }
        }
                
        /// <summary>
        /// Parses a device header into CustomerEquipment and Pup. It returns an OK result, or an
        /// Error result on the first malformed field. Pup's ports are appended one by one, so after
        /// an early error Pup can hold a partial port list. Worked example: after the port-count
        /// field, the remainder "1;15;2;05;B;03;1;" gives port 1 with technology 1, interval 15 and
        /// two sensors: code 05 with flags B, then code 03 with flags 1.
        /// </summary>
        public async Task<OperationResult> InitCfgFromHeader(string hdr)
        {
            // The split stops at 11 parts, so the last part keeps every port and sensor field,
            // semicolons included, for the nested loops to take apart. Fewer than 11 parts means
            // the header is truncated.
            string[] values = hdr.Split(new char[] { ';' }, 11);

            if (values.Length < 11 || !values[0].Equals("%HC", StringComparison.Ordinal))
            {
                var err = new OperationResult { Status = OperationResult.OperationStatusType.Error };
                // $IC is the prefix BuildCfgHeader writes for outgoing headers. When it comes
                // back, the caller gets a retry message instead of a bare error.
                if (values[0].Equals("$IC", StringComparison.Ordinal))
                {
                    err.Message = "The device has not yet synced the configuration.  Please try again.";
                }
                return err;
            }

            string model = values[1].Trim();
            string equipName = values[2].Trim();
            // An empty UTC-offset field is accepted as 0. Text that is present but not an integer
            // fails the whole parse.
            string utcOffset = values[5];
            int utcOffsetValue = 0;
            if (utcOffset.Length > 0 && !int.TryParse(utcOffset, out utcOffsetValue))
            {
                return new OperationResult { Status = OperationResult.OperationStatusType.Error };
            }

            if (!int.TryParse(values[6], out int uploadInt) || !int.TryParse(values[7], out int reportInt))
            {
                return new OperationResult { Status = OperationResult.OperationStatusType.Error };
            }
            // The model number stored on CustomerEquipment is the first four characters of this
            // field, so anything shorter cannot be used.
            if (model.Length < 4)
            {
                return new OperationResult { Status = OperationResult.OperationStatusType.Error };
            }
            int nports = 0;
            try
            {
                // Convert.ToInt16 throws on non-numeric text or on values outside -32768..32767,
                // and either case becomes an Error result. A negative count passes and simply
                // yields no ports.
                nports = Convert.ToInt16(values[9]);
            }
            catch
            {
                return new OperationResult { Status = OperationResult.OperationStatusType.Error };
            }
            CustomerEquipment = new Equipment()
            {
                ProductShortDesc = equipName,
                CfgModel = new CfgModel() { ModelNum = model.Substring(0, 4) }
            };

            // Latitude and longitude are copied as raw text. They are normalised only when
            // BuildCfgHeader writes them back.
            Pup = new CfgPup()
            {
                Name = equipName,
                ReportingInterval = reportInt,
                UploadInterval = uploadInt,
                TimeZone = values[8],
                Latitude = values[3],
                Longitude = values[4],
                PortCount = nports,
            };

            string therest = values[10];

            // Sensor codes cannot be resolved without the SensorInfo map. An empty map is reported
            // as needing network access, but the ports are not parsed.
            SensorInfo sensorInfo = await SensorInfo.Instance;
            if (sensorInfo.Map.Count == 0)
            {
                return new OperationResult { Status = OperationResult.OperationStatusType.Error, Message = "Network access required.  Please try again." };
            }

            // Ports are numbered from 1 in the order they appear. Each pass consumes one port
            // group from therest and leaves the rest for the next port.
            for (int p = 0; p < nports; p++)
            {
                // Each port group is technology, measurement interval, sensor count, then
                // everything after them. The fourth part must exist even when it is empty.
                values = therest.Split(new char[] { ';' }, 4);
                if (values.Length < 4)
                {
                    return new OperationResult { Status = OperationResult.OperationStatusType.Error };
                }
                // Technology is hex text. The TryParse result is not checked, so unparseable text
                // leaves technology at 0 rather than failing.
                int.TryParse(values[0], System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out int technology);

                int measureInt = 0;
                try
                {
                    measureInt = Convert.ToInt16(values[1]);
                }
                catch
                {
                    return new OperationResult { Status = OperationResult.OperationStatusType.Error };
                }
                int nSensors = 0;
                try
                {
                    nSensors = Convert.ToInt16(values[2]);
                }
                catch
                {
                    return new OperationResult { Status = OperationResult.OperationStatusType.Error };
                }

                CfgPup.CfgPupPort thePort = new CfgPup.CfgPupPort()
                {
                    PortNumber = p + 1,
                    SensorCount = nSensors,
                    MeasurementInterval = measureInt,
                    Technology = technology,
                };

                // The sensor entries of this port come first in the remainder, and the next port's
                // group follows them.
                therest = values[3];

                for (int s = 0; s < nSensors; s++)
                {
                    // Each sensor entry is a code, a hex flag value and the remainder. The third
                    // part must exist, so even the last sensor needs a trailing semicolon, as in
                    // "03;1;" which splits into "03", "1" and "".
                    values = therest.Split(new char[] { ';' }, 3);
                    if (values.Length < 3)
                    {
                        return new OperationResult { Status = OperationResult.OperationStatusType.Error };
                    }
                    string sensorCode = values[0];
                    // Single-digit codes are left-padded so they compare equal to the
                    // two-character codes used below and in SensorInfo, for example "5" becomes
                    // "05".
                    if (sensorCode.Length == 1)
                    {
                        sensorCode = "0" + sensorCode;
                    }
                    int sensorBits;
                    try
                    {
                        // Flags are hex. For example, "B" is 11 = 0x01 | 0x02 | 0x08, which sets
                        // Average, Current and High and leaves Low false.
                        sensorBits = Convert.ToInt16(values[1], 16);
                    }
                    catch
                    {
                        return new OperationResult { Status = OperationResult.OperationStatusType.Error };
                    }

                    CfgPup.CfgPupPort.CfgPupPortsSensor aSensor = new CfgPup.CfgPupPort.CfgPupPortsSensor();

                    int iSensorType = 0;
                    // Code 00 marks an empty sensor slot and keeps type id 0.
                    if (!sensorCode.Equals("00", StringComparison.Ordinal))
                    {
                        if (sensorCode.Equals("03", StringComparison.Ordinal))
                        {
                            // Code 03 stands for different temperature types depending on how many
                            // sensors the whole port reports, not on this sensor's position: 1
                            // gives SoilTemperature, 2 gives Temperature, 3 gives
                            // WaterScoutTemperature, and any other count fails the parse.
                            switch (nSensors)
                            {
                                case 1:
                                    iSensorType = (int)SensorTypes.Id.SoilTemperature;
                                    break;

                                case 2:
                                    iSensorType = (int)SensorTypes.Id.Temperature;
                                    break;

                                case 3:
                                    iSensorType = (int)SensorTypes.Id.WaterScoutTemperature;
                                    break;

                                default:
                                    return new OperationResult { Status = OperationResult.OperationStatusType.Error };
                            }
                        }
                        else
                        {
                            // Linear search for the first map entry whose SensorCode matches. If
                            // none matches, the sensor keeps type id 0.
                            foreach (int key in sensorInfo.Map.Keys)
                            {
                                if (sensorInfo.Map[key].SensorCode == sensorCode)
                                {
                                    iSensorType = key;
                                    break;
                                }
                            }
                        }
                    }
                    aSensor.Average = (sensorBits & 0x01) != 0;
                    aSensor.Current = (sensorBits & 0x02) != 0;
                    aSensor.Low = (sensorBits & 0x04) != 0;
                    aSensor.High = (sensorBits & 0x08) != 0;
                    // The header carries no bit for Sum, so it is always cleared on import.
                    aSensor.Sum = false;
                    aSensor.SensorType_ID = iSensorType;
                    thePort.CfgPupPortsSensors.Add(aSensor);
                    therest = values[2];
                }
                // The port's own sensor type starts from its first sensor's type. A port with no
                // sensors leaves SensorType_ID unset.
                if (nSensors > 0)
                {
                    int portSensorType = thePort.CfgPupPortsSensors[0].SensorType_ID ?? 0;
                    if (nSensors > 1)
                    {
                        // For a multi-sensor port, the first MultiSensorMap key whose member list
                        // contains the first sensor's type, and whose own Map entry has the same
                        // technology, becomes the port type. If no key matches, the first sensor's
                        // type stands.
                        foreach (int key in sensorInfo.MultiSensorMap.Keys)
                        {
                            if (sensorInfo.MultiSensorMap[key].Contains(portSensorType))
                            {
                                if (sensorInfo.Map[key].Technology == technology)
                                {
                                    portSensorType = key;
                                    break;
                                }
                            }
                        }
                    }
                    thePort.SensorType_ID = portSensorType;
                }
                Pup.CfgPupPorts.Add(thePort);
            }

            // Reached only after every port and sensor group has parsed. Any text left in therest
            // after the last port is ignored.
            return new OperationResult { Status = OperationResult.OperationStatusType.OK };
            
        }

        /// <summary>
        /// Serialises Pup into an outgoing header. It returns null when a coordinate, port number
        /// or sensor type is invalid, or when SensorInfo is empty. It returns an empty string when
        /// the number of flagged sensors exceeds maxChannels. As a side effect, Pup.Latitude and
        /// Pup.Longitude are overwritten with their normalised text.
        /// </summary>
        public async Task<string> BuildCfgHeader(string serialNumber, int? maxChannels = null)
        {
            ArrayList list = new ArrayList { "$IC", serialNumber };

            // sanitize
            string name = Pup.Name.Trim().Replace(";", "");
            // Semicolons were removed first because they would split the name into extra fields.
            // ConvertToAscii then replaces non-ASCII characters, and the name is cut to 30
            // characters.
            name = ConvertToAscii(name);
            if (name.Length > 30)
            {
                name = name.Substring(0, 30);
            }
            list.Add(name);

            // A blank latitude becomes a fixed zero value. Otherwise a decimal comma is accepted,
            // the value must lie within -90..90, and it is rewritten with six decimals, for
            // example "45,5" becomes "45.500000". Positive values get no plus sign, unlike the
            // default.
            if (Pup.Latitude == null || Pup.Latitude.Trim().Length == 0)
            {
                Pup.Latitude = "+00.000000";
            }
            else
            {
                try
                {
                    double dLat = Double.Parse(Pup.Latitude.Replace(',', '.'), System.Globalization.CultureInfo.InvariantCulture);
                    if (dLat < -90.0 || dLat > 90.0)
                    {
                        return null;
                    }
                    Pup.Latitude = dLat.ToString("F6", System.Globalization.CultureInfo.InvariantCulture);
                }
                catch
                {
                    return null;
                }
            }

            // Same handling as latitude, but with range -180..180 and a three-digit zero default.
            if (Pup.Longitude == null || Pup.Longitude.Trim().Length == 0)
            {
                Pup.Longitude = "+000.000000";
            }
            else
            {
                try
                {
                    double dLong = Double.Parse(Pup.Longitude.Replace(',', '.'), System.Globalization.CultureInfo.InvariantCulture);
                    if (dLong < -180.0 || dLong > 180.0)
                    {
                        return null;
                    }
                    Pup.Longitude = dLong.ToString("F6", System.Globalization.CultureInfo.InvariantCulture);
                }
                catch
                {
                    return null;
                }
            }
            int channelCount = 0;

            // Field order after serial number and name: latitude, longitude, empty altitude,
            // upload interval, reporting interval, port count, then one group per port.
            list.Add(Pup.Latitude);
            list.Add(Pup.Longitude);
            list.Add(""); //altitude
            list.Add(Pup.UploadInterval.ToString() ?? "30");
            list.Add(Pup.ReportingInterval.ToString() ?? "30");
            list.Add(Pup.PortCount.ToString());

            // Sensor codes and default measurement intervals come from this map, so it must be
            // loaded before any port can be written.
            SensorInfo sensorInfo = await SensorInfo.Instance;
            if (sensorInfo.Map.Count == 0)
            {
                return null;
            }


            // One slot per declared port, so ports are written in port-number order whatever order
            // CfgPupPorts holds them in. Unfilled slots stay null.
            List<CfgPup.CfgPupPort> ports = new List<CfgPup.CfgPupPort>();
            for (int p = 0; p < Pup.PortCount; p++)
            {
                ports.Add(null);
            }

            foreach (CfgPup.CfgPupPort port in Pup.CfgPupPorts)
            {
                // PortNumber is 1-based and must fall within PortCount. A missing number counts as
                // 0 and fails. When two ports share a number, the later one in the list takes the
                // slot.
                int i = port.PortNumber ?? 0;
                if (i < 1 || i > Pup.PortCount)
                {
                    return null;
                }
                ports[i - 1] = port;
            }

            for (int p = 0; p < Pup.PortCount; p++)
            {
                ArrayList sensors = new ArrayList();
                int portBits = 0;
                if (p < ports.Count && ports[p] != null)
                {
                    int nSensors = ports[p].SensorCount ?? 0;
                    CfgPup.CfgPupPort.CfgPupPortsSensor[] psensors = ports[p].CfgPupPortsSensors.ToArray();
                    int sensorType = ports[p].SensorType_ID ?? 0;
                    // The port-level type must be known to the map even though only its
                    // MeasurementInterval default is used from it.
                    if (!sensorInfo.Map.ContainsKey(sensorType))
                    {
                        return null;
                    }
                    SensorType st = sensorInfo.Map[sensorType];
                    // Mirrors the import format: technology in hex, the port's measurement
                    // interval or else the type's default, then the sensor count.
                    sensors.Add((ports[p].Technology ?? 0).ToString("X"));
                    sensors.Add((ports[p].MeasurementInterval ?? st.MeasurementInterval).ToString());
                    sensors.Add(nSensors.ToString());

                    // Sensors are taken from the list in order up to SensorCount. Every one of
                    // them must have a known, non-zero type, so empty 00 slots read from a header
                    // cannot be written back.
                    for (int s = 0; s < nSensors; s++)
                    {
                        sensorType = psensors[s].SensorType_ID ?? 0;
                        if (sensorType == 0 || !sensorInfo.Map.ContainsKey(sensorType))
                        {
                            return null;
                        }
                        st = sensorInfo.Map[sensorType];
                        sensors.Add(st.SensorCode);
                        // Rebuilds the same flag layout the import decodes. For example, Average
                        // plus High gives 0x01 + 0x08 = 9, written as "9".
                        int bits = 0;
                        if (psensors[s].Average)
                        {
                            bits += 0x01;
                        }
                        if (psensors[s].Current)
                        {
                            bits += 0x02;
                        }
                        if (psensors[s].Low)
                        {
                            bits += 0x04;
                        }
                        if (psensors[s].High)
                        {
                            bits += 0x08;
                        }
                        portBits |= bits;
                        sensors.Add(bits.ToString("X"));
                        // Only sensors with at least one flag set count toward the channel limit
                        // checked against maxChannels.
                        if (bits > 0)
                        {
                            channelCount++;
                        }
                    }
                }
                // A port with no flagged sensors, or an empty slot, is written as three zero
                // fields: technology, interval and sensor count. Any sensor entries already
                // gathered for it are dropped.
                if (portBits == 0)
                {
                    sensors.Clear();
                    sensors.Add(0);
                    sensors.Add(0);
                    sensors.Add(0);
                }
                list.AddRange(sensors);
            }
            // An empty string, not null, tells the caller that the configuration is valid but
            // needs more channels than the model allows.
            if (maxChannels.HasValue && channelCount > maxChannels)
            {
                return "";
            }
            // The checksum covers the whole joined text including the trailing semicolon, and it
            // is appended as the final field.
            StringBuilder sb = new StringBuilder(string.Join(";", list.ToArray()));
            sb.Append(";");
            sb.Append(CreateCheckSum(sb.ToString()));
            return sb.ToString();
        }

        /// <summary>
        /// Round-trips the text through UTF-16 bytes into ASCII. The ASCII encoder substitutes '?'
        /// for every character outside 0..127, so "Café" becomes "Caf?" and the length is
        /// unchanged.
        /// </summary>
        private static string ConvertToAscii(string unicodeString)
        {
            Encoding ascii = Encoding.ASCII;
            Encoding unicode = Encoding.Unicode;

            byte[] unicodeBytes = unicode.GetBytes(unicodeString);

            byte[] asciiBytes = Encoding.Convert(unicode, ascii, unicodeBytes);

            char[] asciiChars = new char[ascii.GetCharCount(asciiBytes, 0, asciiBytes.Length)];
            ascii.GetChars(asciiBytes, 0, asciiBytes.Length, asciiChars, 0);

            return new string(asciiChars);
        }

        /// <summary>
        /// Sums the UTF-16 code unit of every character and keeps the low 16 bits as four uppercase
        /// hex digits. For example, "AB;" gives 65 + 66 + 59 = 190, written as "00BE".
        /// </summary>
        private static string CreateCheckSum(string buffer)
        {
            uint iSum = 0;
            // Each char widens to its numeric code unit. Wrap-around of the uint sum is a multiple
            // of 65536, so it leaves the low 16 bits correct.
            foreach (uint c in buffer)
            {
                iSum += c;
            }
            // Equivalent to always taking the remainder, because values of 65535 or less are
            // unchanged by it.
            if (iSum > 65535)
            {
                iSum %= 65536;
            }
            return iSum.ToString("X4");
        }

        /// <summary>
        /// Id and display text pair for a battery-type choice, used in the option lists of the
        /// watchdog, retriever and pup sections.
        /// </summary>
        public class BatteryOption
        {
            public int Id { get; set; }
            public string Description { get; set; }
        }

        /// <summary>
        /// Associates a port label with a soil type id.
        /// </summary>
        public class CfgSoilType
        {
            public string Port { get; set; }
            public int SoilTypeId { get; set; }
        }
        /// <summary>
        /// Model capabilities. Only the Needs*, HasNoNetwork and IsValnetra flags notify, and they
        /// do so on every set, even when the value is unchanged. InitCfgFromHeader fills only
        /// ModelNum.
        /// </summary>
        public class CfgModel : INotifyPropertyChanged
        {
            public CfgModel() { SoilTypePorts = new List<string>(); }
            public int ID { get; set; }
            /// <summary>
            /// Compared against the number of flagged sensors when passed to BuildCfgHeader as
            /// maxChannels.
            /// </summary>
            public int? MaxChannels { get; set; }
            public string ModelNum { get; set; }
            public int NeedsSoilType { get; set; }
            public bool NeedsSensorLocation { get; set; }

            public event PropertyChangedEventHandler PropertyChanged;
            private bool _NeedsBatteryType;
            public bool NeedsBatteryType
            {
                get { return _NeedsBatteryType; }
                set
                {
                    _NeedsBatteryType = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(NeedsBatteryType)));
                }
            }
            private bool _NeedsTimeZone;
            public bool NeedsTimeZone
            {
                get { return _NeedsTimeZone; }
                set
                {
                    _NeedsTimeZone = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(NeedsTimeZone)));
                }
            }
            private bool _NeedsUploadInterval;
            public bool NeedsUploadInterval
            {
                get { return _NeedsUploadInterval; }
                set
                {
                    _NeedsUploadInterval = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(NeedsUploadInterval)));
                }
            }
            private bool _NeedsDigiAddress;
            public bool NeedsDigiAddress
            {
                get { return _NeedsDigiAddress; }
                set
                {
                    _NeedsDigiAddress = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(NeedsDigiAddress)));
                }
            }
            private bool _HasNoNetwork;
            public bool HasNoNetwork
            {
                get { return _HasNoNetwork; }
                set
                {
                    _HasNoNetwork = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasNoNetwork)));
                }
            }
            private bool _IsValnetraDevice;
            public bool IsValnetraDevice
            {
                get { return _IsValnetraDevice; }
                set
                {
                    _IsValnetraDevice = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsValnetraDevice)));
                }
            }
            /// <summary>
            /// Starts as an empty list from the constructor rather than null.
            /// </summary>
            public List<string> SoilTypePorts { get; set; }
        }

        /// <summary>
        /// Settings for the watchdog section. The per-port properties come in fixed sets, one per
        /// port letter A through L, instead of a list. Name notifies on every set, while the
        /// location setters notify only when the value changes.
        /// </summary>
        public class CfgWatchDog : INotifyPropertyChanged
        {
            private string _Name;
            public CfgWatchDog() { SensorSoilTypes = new List<CfgSoilType>(); ModemBatteryOptions = new List<BatteryOption>(); }
            public string Name
            {
                get { return _Name; }
                set
                {
                    _Name = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Name)));
                }
            }
            public int? Interval { get; set; }
            /// <summary>
            /// Text view of Interval. Reading it while Interval is null gives an empty string.
            /// Writing null or non-integer text sets Interval to null instead of throwing.
            /// </summary>
            public string IntervalString
            {
                get { return (Interval.ToString()); }
                set
                {
                    int? i = null;
                    if (value != null)
                    {
                        int j;
                        if (int.TryParse(value, out j))
                        {
                            i = j;
                        }
                    }
                    Interval = i;
                }
            }
            /// <summary>
            /// Ports A..L each get a sensor type, a nickname, and a latitude and longitude pair
            /// below, all nullable and all unset by default.
            /// </summary>
            public int? PortASensorType_ID { get; set; }
            public int? PortBSensorType_ID { get; set; }
            public int? PortCSensorType_ID { get; set; }
            public int? PortDSensorType_ID { get; set; }
            public int? PortESensorType_ID { get; set; }
            public int? PortFSensorType_ID { get; set; }
            public int? PortGSensorType_ID { get; set; }
            public int? PortHSensorType_ID { get; set; }
            public int? PortISensorType_ID { get; set; }
            public int? PortJSensorType_ID { get; set; }
            public int? PortKSensorType_ID { get; set; }
            public int? PortLSensorType_ID { get; set; }
            public string PortANickName { get; set; }
            public string PortBNickName { get; set; }
            public string PortCNickName { get; set; }
            public string PortDNickName { get; set; }
            public string PortENickName { get; set; }
            public string PortFNickName { get; set; }
            public string PortGNickName { get; set; }
            public string PortHNickName { get; set; }
            public string PortINickName { get; set; }
            public string PortJNickName { get; set; }
            public string PortKNickName { get; set; }
            public string PortLNickName { get; set; }
            public string PortALatitude { get; set; }
            public string PortALongitude { get; set; }
            public string PortBLatitude { get; set; }
            public string PortBLongitude { get; set; }
            public string PortCLatitude { get; set; }
            public string PortCLongitude { get; set; }
            public string PortDLatitude { get; set; }
            public string PortDLongitude { get; set; }
            public string PortELatitude { get; set; }
            public string PortELongitude { get; set; }
            public string PortFLatitude { get; set; }
            public string PortFLongitude { get; set; }
            public string PortGLatitude { get; set; }
            public string PortGLongitude { get; set; }
            public string PortHLatitude { get; set; }
            public string PortHLongitude { get; set; }
            public string PortILatitude { get; set; }
            public string PortILongitude { get; set; }
            public string PortJLatitude { get; set; }
            public string PortJLongitude { get; set; }
            public string PortKLatitude { get; set; }
            public string PortKLongitude { get; set; }
            public string PortLLatitude { get; set; }
            public string PortLLongitude { get; set; }
            public event PropertyChangedEventHandler PropertyChanged;
            private string _Latitude;
            public string Latitude
            {
                get { return _Latitude; }
                set
                {
                    if (_Latitude != value)
                    {
                        _Latitude = value;
                        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Latitude)));
                    }
                }
            }
            private string _Longitude;
            public string Longitude
            {
                get { return _Longitude; }
                set
                {
                    if (_Longitude != value)
                    {
                        _Longitude = value;
                        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Longitude)));
                    }
                }
            }
            private string _Altitude;
            public string Altitude
            {
                get { return _Altitude; }
                set
                {
                    if (_Altitude != value)
                    {
                        _Altitude = value;
                        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Altitude)));
                    }
                }
            }
            /// <summary>
            /// Unlike CfgPup, these interval fields are kept as text.
            /// </summary>
            public string UploadInterval { get; set; }
            public string TimeZone { get; set; }
            public bool DstEnabled { get; set; }
            public int SoilType { get; set; }
            public int? VwcLow { get; set; }
            public int? VwcHigh { get; set; }
            public int? TempLow { get; set; }
            public int? TempHigh { get; set; }
            public int? ModemBatteryTypeId { get; set; }
            public List<BatteryOption> ModemBatteryOptions { get; set; }
            /// <summary>
            /// Both lists are created empty by the constructor.
            /// </summary>
            public List<CfgSoilType> SensorSoilTypes { get; set; }
        }

        /// <summary>
        /// Settings for the retriever section. Name and the location fields notify only when their
        /// value actually changes. The interval, timing and flag fields are plain properties that
        /// never notify.
        /// </summary>
        public class CfgRetriever : INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler PropertyChanged;
            /// <summary>
            /// Both battery option lists start empty so callers can add to them without a null
            /// check.
            /// </summary>
            public CfgRetriever() {
                ModemBatteryOptions = new List<BatteryOption>();
                RetrieverBatteryOptions = new List<BatteryOption>();
            }
            private string _Name;
            public string Name
            {
                get { return _Name; }
                set
                {
                    if (_Name != value)
                    {
                        _Name = value;
                        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Name)));
                    }
                }
            }
            private string _Latitude;
            public string Latitude
            {
                get { return _Latitude; }
                set
                {
                    if (_Latitude != value)
                    {
                        _Latitude = value;
                        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Latitude)));
                    }
                }
            }
            private string _Longitude;
            public string Longitude
            {
                get { return _Longitude; }
                set
                {
                    if (_Longitude != value)
                    {
                        _Longitude = value;
                        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Longitude)));
                    }
                }
            }
            private string _Altitude;
            public string Altitude
            {
                get { return _Altitude; }
                set
                {
                    if (_Altitude != value)
                    {
                        _Altitude = value;
                        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Altitude)));
                    }
                }
            }
            public string UploadInterval { get; set; }
            public string TimeZone { get; set; }
            public bool DstEnabled { get; set; }
            public string DataReportingInterval { get; set; }
            public string MeshSleepTime { get; set; }
            public string MeshWakeTime { get; set; }
            public string FastSleepTime { get; set; }
            public string FastWakeTime { get; set; }
            public bool? LogDataToFlash { get; set; }
            public bool? EnablePupHealthMsg { get; set; }
            public int? ConnectionType_ID { get; set; }
            public int? ModemBatteryTypeId { get; set; }
            public int? RetrieverBatteryTypeId { get; set; }
            public List<BatteryOption> ModemBatteryOptions { get; set; }
            public List<BatteryOption> RetrieverBatteryOptions { get; set; }
        }

        /// <summary>
        /// The section that BuildCfgHeader serialises and InitCfgFromHeader fills. PortCount, not
        /// the length of CfgPupPorts, sets how many port groups are written.
        /// </summary>
        public class CfgPup : INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler PropertyChanged;
            /// <summary>
            /// CfgPupPorts starts empty, so BuildCfgHeader writes zero groups for every declared
            /// port until ports are added.
            /// </summary>
            public CfgPup() { CfgPupPorts = new List<CfgPupPort>(); BatteryOptions = new List<BatteryOption>(); }
            private string _Name;
            public string Name
            {
                get { return _Name; }
                set
                {
                    if (_Name != value)
                    {
                        _Name = value;
                        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Name)));
                    }
                }
            }
            private string _Latitude;
            public string Latitude
            {
                get { return _Latitude; }
                set
                {
                    if (_Latitude != value)
                    {
                        _Latitude = value;
                        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Latitude)));
                    }
                }
            }
            private string _Longitude;
            public string Longitude
            {
                get { return _Longitude; }
                set
                {
                    if (_Longitude != value)
                    {
                        _Longitude = value;
                        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Longitude)));
                    }
                }
            }
            private string _Altitude;
            public string Altitude
            {
                get { return _Altitude; }
                set
                {
                    if (_Altitude != value)
                    {
                        _Altitude = value;
                        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Altitude)));
                    }
                }
            }
            public int? CfgRetriever_ID { get; set; }
            public int? BatteryTypeId { get; set; }
            public int ReportingInterval { get; set; }
            public int UploadInterval { get; set; }
            /// <summary>
            /// Shares storage with UploadInterval. Setting either one changes the other, and
            /// BuildCfgHeader writes that single value into the upload-interval field.
            /// </summary>
            public int DigiAddress
            {
                get { return UploadInterval; }
                set { UploadInterval = value; }
            }
            public int PortCount { get; set; }
            public string TimeZone { get; set; }
            public bool DstEnabled { get; set; }
            public List<CfgPupPort> CfgPupPorts { get; set; }
            public List<BatteryOption> BatteryOptions { get; set; }
            /// <summary>
            /// One physical port. SensorType_ID here is the port-level type that InitCfgFromHeader
            /// derives from the first sensor, or from the matching MultiSensorMap key when there
            /// are several sensors.
            /// </summary>
            public class CfgPupPort
            {
                public CfgPupPort() { CfgPupPortsSensors = new List<CfgPupPortsSensor>(); }
                public List<CfgPupPortsSensor> CfgPupPortsSensors { get; set; }
                public int? PortNumber { get; set; }
                /// <summary>
                /// BuildCfgHeader writes this count and reads that many entries from
                /// CfgPupPortsSensors, so the two should agree.
                /// </summary>
                public int? SensorCount { get; set; }
                public bool? isFixed { get; set; }
                public int? SensorType_ID { get; set; }
                public string Latitude { get; set; }
                public string Longitude { get; set; }
                public int? MeasurementInterval { get; set; }
                /// <summary>
                /// Written in hex by BuildCfgHeader and read in hex by InitCfgFromHeader. It is
                /// also compared with a SensorType's Technology when resolving multi-sensor ports.
                /// </summary>
                public int? Technology { get; set; }
                /// <summary>
                /// One sensor slot on a port. High, Low, Current and Average map to header flag
                /// bits 0x08, 0x04, 0x02 and 0x01. Sum has no bit in the header.
                /// </summary>
                public class CfgPupPortsSensor
                {
                    public int? CfgPupPorts_ID { get; set; }
                    public int? SensorType_ID { get; set; }
                    public bool High { get; set; }
                    public bool Low { get; set; }
                    public bool Current { get; set; }
                    public bool Average { get; set; }
                    public bool Sum { get; set; }
                    public string SensorNickName { get; set; }
                    public bool IsAlertable { get; set; }
                }
            }
        }

        /// <summary>
        /// Equipment details. ProductShortDesc is the only member that notifies, and it does so on
        /// every set. InitCfgFromHeader fills only it and CfgModel.
        /// </summary>
        public class Equipment : INotifyPropertyChanged
        {
            private string _ProductShortDesc;
            public string ProductShortDesc 
            {
                get { return _ProductShortDesc; }
                set
                {
                    _ProductShortDesc = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ProductShortDesc)));
                }
            }
            public string FirmwareVersion { get; set; }
            public string ModemFirmwareVersion { get; set; }
            public CfgModel CfgModel { get; set; }
            public int? BatteryLevel1 { get; set; }
            public int? BatteryLevel2 { get; set; }
            public int? SignalStrength { get; set; }
            public string SignalType { get; set; }
            public bool IsRestricted { get; set; }
            /// <summary>
            /// Not initialised by any constructor, so it stays null until assigned.
            /// </summary>
            public List<string> SigFoxIds { get; set; }
            public event PropertyChangedEventHandler PropertyChanged;
        }
    } //class DeviceConfiguration
}
