/*
 * Presents and edits a Bluetooth device's port and sensor configuration. The constructor builds
 * ten placeholder ports from the serial number. LoadData reads the device's settings and
 * configuration characteristics, parses them into Configuration and fills Ports. The UI edits
 * Ports, and SyncConfiguration copies those edits back into Configuration while counting alertable
 * channels. SaveConfiguration then writes the clock, the time zone (standalone units only) and the
 * rebuilt configuration header. SetNorth sends a single command and checks its acknowledgement.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Plugin.BLE.Abstractions.Contracts;
using GarveDor.Models;
using GarveDor.Helpers;

namespace GarveDor.ViewModels
{
    /// <summary>
    /// View model over one connected device; it relies on the base class for GATT service lookup,
    /// reads, writes and write permission.
    /// </summary>
    public class BluetoothConfigViewModel : BaseBluetoothViewModel
    {
        /// <summary>
        /// Each character is one port label, so the string length (ten) is also the largest port
        /// count; LoadData trims Ports down from this length.
        /// </summary>
        private const string portLabels = "ABCDEFGHIJ";

        private DeviceConfiguration _Configuration;
        private bool _ShowOtherTab;            // show the "Other" tab
        private bool _AllowModemSettings;   
        private bool _AllowWifiSettings;     
        private bool _AllowSetNorth;       
        private ObservableCollection<PortInfo> _ports;

        public bool IsInitialized = false;
        private bool _IsPup;
        private bool _IsOffline;

        public DeviceConfiguration Configuration
        {
            get { return _Configuration; }
            set { SetPropertyValue(ref _Configuration, value); }
        }

        public bool ShowOtherTab
        {
            get { return _ShowOtherTab; }
            set { SetPropertyValue(ref _ShowOtherTab, value); }
        }

        public bool AllowModemSettings
        {
            get { return _AllowModemSettings; }
            set { SetPropertyValue(ref _AllowModemSettings, value); }
        }

        public bool AllowWifiSettings
        {
            get { return _AllowWifiSettings; }
            set { SetPropertyValue(ref _AllowWifiSettings, value); }
        }

        public bool AllowSetNorth
        {
            get { return _AllowSetNorth; }
            set { SetPropertyValue(ref _AllowSetNorth, value); }
        }

        public ObservableCollection<PortInfo> Ports
        {
            get 
            { 
                return _ports ?? (_ports = new ObservableCollection<PortInfo> ()); 
            }
        }

        /// <summary>
        /// Not set anywhere in this class; callers own this flag.
        /// </summary>
        public bool IsDirty { get; set; }

        public bool IsPup
        {
            get { return _IsPup; }
            set { SetPropertyValue(ref _IsPup, value); }
        }

        public bool IsOffline
        {
            get { return _IsOffline; }
            set { SetPropertyValue(ref _IsOffline, value); }
        }
        public bool IsStandalone
        {
            // Any unit that is not a Pup counts as standalone, and SaveConfiguration sends time
            // zone data only for standalone units.
            get { return !IsPup; }
        }

        /// <summary>
        /// Seeds Ports with one entry per label A–J at indexes 0–9, all marked "No Sensor" with
        /// nicknames disabled, so LoadData can fill them by index before trimming the unused tail.
        /// </summary>
        public BluetoothConfigViewModel (ref BluetoothDevice device) : base(ref device)
        {
            string serialNumber = device.SerialNumber;

            // The second serial character decides the unit type: for example, a serial whose
            // second character is '2' makes IsPup true.
            IsPup = "12A".Contains(serialNumber[1]);
            IsOffline = serialNumber.StartsWith ("59");

            Ports.Clear ();
            int index = 0;
            PortLabels subNames = new PortLabels (serialNumber);

            foreach (char c in portLabels)
            {
                Ports.Add (new PortInfo {
                    Name = c.ToString(),
                    NameEx = subNames.Name (c.ToString ()), 
                    SensorName = "No Sensor",
                    Index = index++,
                    DisableNickname = true
                });
            }

        }

        /// <summary>
        /// Writes the edited Ports back into Configuration.Pup.CfgPupPorts, matching each port to a
        /// 1-based port number by its position in Ports. Returns the total of alertable channels
        /// over all sensors, or -1 as soon as a sensor type is missing from the sensor map; ports
        /// handled before that point stay changed.
        /// </summary>
        public async Task<int> SyncConfiguration ()
        {
            int i = 0;
            SensorInfo sensorInfo = await SensorInfo.Instance;
            Dictionary<int, SensorType> sensorMap = sensorInfo.Map;
            int alertableChannelCount = 0;
            foreach (PortInfo port in Ports)
            {
                // Incremented before use, so the first port in Ports is port number 1, matching
                // the PortNumber - 1 indexing in LoadData.
                i++;
                DeviceConfiguration.CfgPup.CfgPupPort cfgPort
                    = Configuration.Pup.CfgPupPorts.Find (c => c.PortNumber == i);
                // A port with no existing entry counts as changed, so new entries always get
                // technology and interval from the sensor map.
                bool isSensorTypeChanged = cfgPort == null || cfgPort.SensorType_ID != port.SensorTypeId;
                int sensorTypeId = port.SensorTypeId ?? 0;
                switch (sensorTypeId)
                {
                    // Type 0 (or no type) means the port is empty, so its entry is dropped instead
                    // of kept with no sensor.
                    case 0:
                        if (cfgPort != null) 
                        {
                            Configuration.Pup.CfgPupPorts.Remove (cfgPort);
                        }
                        break;
                    default:
                        if (cfgPort == null) 
                        {
                            cfgPort = new DeviceConfiguration.CfgPup.CfgPupPort 
                            {
                                PortNumber = i,
                                isFixed = port.IsFixed
                            };
                            Configuration.Pup.CfgPupPorts.Add (cfgPort);
                        }

                        cfgPort.SensorType_ID = sensorTypeId;
                        cfgPort.SensorCount = port.Sensors.Count;
                        // Technology and interval are only reset on a type change, so values
                        // already in the device configuration survive an unchanged type.
                        if (isSensorTypeChanged)
                        {
                            if (!sensorMap.ContainsKey (sensorTypeId)) return -1;
                            cfgPort.Technology = sensorMap [sensorTypeId].Technology;
                            cfgPort.MeasurementInterval = sensorMap [sensorTypeId].MeasurementInterval;
                        }

                        var sensorCfg = new List<DeviceConfiguration.CfgPup.CfgPupPort.CfgPupPortsSensor> ();
                        foreach (var sensor in port.Sensors)
                        {
                            bool isAverageAlertable = false;
                            bool isHighAlertable = false;
                            bool isLowAlertable = false;
                            bool isCurrentAlertable = false;
                            DeviceConfiguration.CfgPup.CfgPupPort.CfgPupPortsSensor originalConfig = null;
                            // High, Low and Current flags carry over from the previous entry of
                            // the same sensor type; Average is never carried over and comes only
                            // from the channel mask.
                            if (!isSensorTypeChanged) 
                            {
                                // don't wipe out prior alert settings if sensor type hasn't changed
                                originalConfig = cfgPort.CfgPupPortsSensors.Find (
                                    s => s.SensorType_ID == sensor.SensorTypeId);
                                isHighAlertable = originalConfig != null && originalConfig.High;
                                isLowAlertable = originalConfig != null && originalConfig.Low;
                                isCurrentAlertable = originalConfig != null && originalConfig.Current;
                            }
                            if (!sensorMap.ContainsKey (sensor.SensorTypeId)) return -1;
                            // The mask adds one more alertable channel on top of any carried
                            // flags. For example, a prior High flag plus mask "C" gives High and
                            // Current, adding 2 to the count.
                            switch (sensorMap [sensor.SensorTypeId].ChannelMask)
                            {
                                case "A":    // Average-only
                                    isAverageAlertable = true;
                                    break;
                                case "C":   // Current-only
                                    isCurrentAlertable = true;
                                    break;
                                case "H":   // High-only
                                    isHighAlertable = true;
                                    break;
                                case "L":   // Low-only
                                    isLowAlertable = true;
                                    break;
                                // Any mask other than the four letters falls back to Average.
                                default: 
                                    isAverageAlertable = true;
                                    break;
                            }
                            if (isAverageAlertable) alertableChannelCount++;
                            if (isHighAlertable) alertableChannelCount++;
                            if (isLowAlertable) alertableChannelCount++;
                            if (isCurrentAlertable) alertableChannelCount++;

                            sensorCfg.Add (new DeviceConfiguration.CfgPup.CfgPupPort.CfgPupPortsSensor () {
   		                        SensorType_ID = sensor.SensorTypeId,
                                   SensorNickName = port.Nickname,
   		                        Average = isAverageAlertable,
   		                        High = isHighAlertable, 
   		                        Low = isLowAlertable, 
   		                        Current = isCurrentAlertable
                            });
                        }
                        // Replaces the whole sensor list, so sensors not present on the port are
                        // dropped.
                        cfgPort.CfgPupPortsSensors = sensorCfg;
                        break;
                }
            }
            return alertableChannelCount;
        }
        /// <summary>
        /// Reads the device's settings and configuration, then fills Ports from it. Any exception
        /// while reading or parsing returns Disconnected without touching Configuration. An error
        /// from header parsing returns Error with its message in BluetoothErrorMessage.
        /// </summary>
        public async Task<BluetoothOpResult> LoadData()
        {
            try 
            {
                IService deviceSettingsService = await GetServiceAsync (_device.Device, _uuids.DeviceSettings_Service_UUID);

                var characteristics = await deviceSettingsService.GetCharacteristicsAsync ();
                if (characteristics == null) return BluetoothOpResult.Disconnected;
                bool modemSettingsAllowed = false;
                bool wifiSettingsAllowed = false;
                foreach (var chr in characteristics)
                {
                    // Only the modem settings characteristic is read; the loop stops after the
                    // first match whether or not its data was usable.
                    if (chr.Uuid == _uuids.Modem_Settings_UUID.ToString ())
                    {
                        byte[] settingsData = await ReadCharacteristicAsync (deviceSettingsService, _uuids.Modem_Settings_UUID);
                        string settingsString = settingsData == null ? null : Encoding.UTF8.GetString (settingsData, 0, settingsData.Length);
                        // A null read or this fixed placeholder value leaves both modem and WiFi
                        // settings disallowed.
                        if (settingsData != null && settingsString != "-----;-----;-----")
                        {

                            // Escaped backslashes are removed first, then escaped semicolons, so
                            // only unescaped semicolons split fields. For example, "net;pa\;ss"
                            // becomes "net;pass", which gives 2 fields and counts as WiFi.
                            string[] settings = settingsString.Replace 
                                ("\\\\", "").Replace ("\\;", "").Split (";", StringSplitOptions.None);
                            // Exactly two fields mean WiFi; any other field count means modem
                            // settings.
                            if (settings.Length == 2) // WiFi has 2 elements
                            {
                                wifiSettingsAllowed = true;
                            }
                            else
                            {
                                modemSettingsAllowed = true;
                            }
                        }
                        break;
                    }
                }

                AllowModemSettings = modemSettingsAllowed;
                AllowWifiSettings = wifiSettingsAllowed;
                // May be forced to true below when a wind sensor is configured, even if neither
                // modem nor WiFi is allowed.
                ShowOtherTab = (modemSettingsAllowed | wifiSettingsAllowed);

				
                byte[] configData = await ReadCharacteristicAsync (deviceSettingsService, _uuids.Configuration_Characteristic_UUID);
                if (configData == null) return BluetoothOpResult.Disconnected;
                string configString = Encoding.UTF8.GetString (configData, 0, configData.Length);

                DeviceConfiguration configuration = new DeviceConfiguration ();
                OperationResult result = await configuration.InitCfgFromHeader (configString);
                if (result.Status != OperationResult.OperationStatusType.OK)
                {
                    BluetoothErrorMessage = result.Message;
                    return BluetoothOpResult.Error;
                }

                // show the "Other" tab and allow setting north when sensor type 33 is configured
                foreach (var port in configuration.Pup.CfgPupPorts)
                {
                    if (port.SensorType_ID == (int)SensorTypes.Id.Wind)
                    {
                        ShowOtherTab = true;
                        AllowSetNorth = true;                            
                        break;
                    }
                }
                // Assigned only after a successful parse, so a failed load keeps any earlier
                // Configuration.
                Configuration = configuration;
                // Set before Ports are filled below, so it means only that Configuration has been
                // parsed.
                IsInitialized = true;
            }
            catch
            {
                return BluetoothOpResult.Disconnected;
            }
            SensorInfo sensorInfo = await SensorInfo.Instance;
            var sensorMap = sensorInfo.Map;
            foreach (var port in Configuration.Pup.CfgPupPorts)
            {
                // PortNumber is 1-based, and a missing number is treated as port 1 (index 0).
                int index = (port.PortNumber ?? 1) - 1;
                Ports [index].SensorTypeId = port.SensorType_ID;
                // Kept alongside SensorTypeId so a later change of type in the UI can be detected
                // against what the device reported.
                Ports [index].OrigSensorTypeId = port.SensorType_ID; // remember the original sensor type in case user changes
                // Types unknown to the sensor map show as "No Sensor"; a known type whose entry is
                // null gives a null name.
                Ports [index].SensorName = sensorMap.ContainsKey (port.SensorType_ID ?? 0) ? sensorMap [port.SensorType_ID ?? 0]?.Description : "No Sensor";
                Ports [index].IsFixed = port.isFixed ?? false;
                Ports [index].IsAlertable = false;

                Ports [index].Sensors.Clear ();
                // Sensors are numbered from 1 in the order the configuration lists them.
                int sensorNumber = 0;
                foreach (var cfgSensor in port.CfgPupPortsSensors)
                {
                    Ports [index].Sensors.Add (new PortInfo.SensorInfo 
                        { 
                            Number = ++sensorNumber,
                            SensorTypeId = cfgSensor.SensorType_ID ?? 0,
                            Name = sensorMap.ContainsKey (cfgSensor.SensorType_ID ?? 0) ? sensorMap[cfgSensor.SensorType_ID ?? 0]?.Description : null
                        });
                }
            }
            // Drops ports from the end until only PortCount remain. For example, PortCount 4
            // removes indexes 9 down to 4 in six passes, leaving A–D; a PortCount of ten or more
            // removes nothing.
            for (int index = 0; index < portLabels.Length - Configuration.Pup.PortCount; index++)
            {
                Ports.RemoveAt (portLabels.Length - index - 1);
            }
            OnViewModelChanged ();
            return BluetoothOpResult.OK;
        }

        /// <summary>
        /// Needs write permission first and returns the permission result unchanged if it is not
        /// OK.
        /// </summary>
        public async Task<BluetoothOpResult> SetNorth ()
        {
            BluetoothOpResult result = await GetWritePermission();
            if (result != BluetoothOpResult.OK)
            {
                return result;
            }
            try
            {
                IService service = await GetServiceAsync (_device.Device, _uuids.DeviceCommands_Service_UUID);
                // The request is the SetNorth command byte followed by NAK; the device is expected
                // to answer with the same command byte followed by ACK.
                byte[] 	data = { BluetoothDeviceCommands.SetNorth, 
                                 BluetoothDeviceCommands.NAK
                };
                if (!await WriteToCharacteristicAsync(service, _uuids.Command_Characteristic_UUID, data))
                {
                    return BluetoothOpResult.Disconnected;
                }
                data = await ReadCharacteristicAsync (service, _uuids.Command_Characteristic_UUID);
                // Any reply that is not exactly those two bytes is reported as Disconnected, not
                // as a separate error.
                if (data.Length != 2 || data[0] != BluetoothDeviceCommands.SetNorth || data[1] != BluetoothDeviceCommands.ACK)
                {
                    return BluetoothOpResult.Disconnected;
                }
            }
            catch
            {
                return BluetoothOpResult.Disconnected;
            }
            return BluetoothOpResult.OK;
        }

        /// <summary>
        /// Saves in a fixed order: permission, header build, UTC clock, then time zone data
        /// (standalone only), then the configuration. A failed write stops the sequence, but writes
        /// already done are not undone. Every Bluetooth failure, including an exception, is
        /// reported as "Not connected".
        /// </summary>
        public async Task<OperationResult> SaveConfiguration ()
        {
            OperationResult opResult = new OperationResult { Status = OperationResult.OperationStatusType.OK };

            BluetoothOpResult accessResult = await GetWritePermission();
            if (accessResult != BluetoothOpResult.OK)
            {
                opResult.Status = OperationResult.OperationStatusType.Error;
                opResult.Message = accessResult == BluetoothOpResult.PermissionDenied ? 
                    "Permission denied." : "Not connected";
                return opResult;
            }

            // Pup units pass a channel limit of 18; standalone units pass null.
            string cfgString = await Configuration.BuildCfgHeader(_device.SerialNumber, 
                IsPup ? (int?)18 : null);
            if (cfgString == null)
            {
                opResult.Status = OperationResult.OperationStatusType.Error;
                opResult.Message = "Unexpected error";
                return opResult;
            }
            // An empty header, unlike null, is treated as the channel limit being exceeded, which
            // is the only meaning the message gives it.
            if (cfgString.Length == 0)
            {
                opResult.Status = OperationResult.OperationStatusType.Error;
                opResult.Message = "This configuration would exceed the channel limit of 18.";
                return opResult;
            }

            try 
            {
                IService currentTimeService = await GetServiceAsync (_device.Device, _uuids.CurrentTime_Service_UUID);

                // The clock is sent before the time zone and configuration, so a device that
                // rejects the first write never gets the rest.
                byte[] data = EncodeDateTime ();
                if (!await WriteToCharacteristicAsync (currentTimeService, _uuids.CurrentTime_Characteristic_UUID, data))
                {
                    opResult.Status = OperationResult.OperationStatusType.Error;
                    opResult.Message = "Not connected";
                    return opResult;
                }
                if (IsStandalone) // send local time offset and time zone
                {
                    data = EncodeTimeZoneOffset ();
                    if (!await WriteToCharacteristicAsync (currentTimeService, _uuids.LocalTimeInfo_Characteristic_UUID, data))
                    {
                        opResult.Status = OperationResult.OperationStatusType.Error;
                        opResult.Message = "Not connected";
                        return opResult;
                    }
                    // The time zone text comes from the configuration read by LoadData, not from
                    // the phone's own zone.
                    data = Encoding.UTF8.GetBytes (Configuration.Pup.TimeZone);
                    if (!await WriteToCharacteristicAsync (currentTimeService, _uuids.TimeZoneCode_Characteristic_UUID, data))
                    {
                        opResult.Status = OperationResult.OperationStatusType.Error;
                        opResult.Message = "Not connected";
                        return opResult;
                    }
                }

                IService deviceSettingsService = await GetServiceAsync (_device.Device, _uuids.DeviceSettings_Service_UUID);

                data = Encoding.UTF8.GetBytes (cfgString);
                if (!await WriteToCharacteristicAsync (deviceSettingsService, _uuids.Configuration_Characteristic_UUID, data))
                {
                    opResult.Status = OperationResult.OperationStatusType.Error;
                    opResult.Message = "Not connected";
                    return opResult;
                }
            }
            catch
            {
                opResult.Status = OperationResult.OperationStatusType.Error;
                opResult.Message = "Not connected";
            }
            return opResult;
        }
        /// <summary>
        /// Builds the 10-byte clock value from UTC: year as two bytes with the high byte first,
        /// then month, day, hour, minute and second one byte each, with the last three bytes zero.
        /// </summary>
        private byte[] EncodeDateTime ()
        {
            byte[] data = new byte[10];

            DateTime utcNow = DateTime.UtcNow;

            data[0] = (byte)((utcNow.Year & 0xFF00) >> 8);
            data[1] = (byte)(utcNow.Year & 0xFF);
            data[2] = (byte)utcNow.Month;
            data[3] = (byte)utcNow.Day;
            data[4] = (byte)utcNow.Hour;
            data[5] = (byte)utcNow.Minute;
            data[6] = (byte)utcNow.Second;
            data[7] = 0;
            data[8] = 0;
            data[9] = 0;

            return data;
        }

        /// <summary>
        /// Sends the phone's current UTC offset in 15-minute steps as one signed byte, followed by
        /// a zero byte. For example, +5:30 is 330 minutes, giving 22, and -5:00 is -20, which is
        /// stored as 236.
        /// </summary>
        private byte[] EncodeTimeZoneOffset ()
        {       
            return new byte[] { (byte)(int)(System.TimeZoneInfo.Local.GetUtcOffset(DateTime.Now).TotalMinutes/15), 0 };
        }

        /// <summary>
        /// Shortens the local time zone ID to at most 10 letters and digits. For example, "Central
        /// Standard Time" becomes "Central ", then "Cen ", then "Cen".
        /// </summary>
        private byte[] EncodeTimeZoneHandle ()
        {
            string id = System.TimeZoneInfo.Local.Id.Replace ("Standard Time", "").
                Replace ("Central", "Cen").Replace ("Time Zone", "");
            id = Regex.Replace (id, "[^A-Za-z0-9]", "");
            int length = id.Length;
            id = id.Substring (0, length < 10 ? length : 10);
            return Encoding.UTF8.GetBytes (id);
        }
    }
}
