/*
 * Holds the editable port layout of one device configuration. The constructor creates ten ports
 * labelled A to J. LoadData fetches the configuration, copies each configured port's sensor type,
 * nickname, fixed flag and sensors into the matching port, and then trims the ports beyond the
 * device's PortCount. SyncConfiguration works in the other direction: it writes the port list back
 * into Configuration.Pup.CfgPupPorts and returns the number of enabled sensor channels, or -1 for
 * an unknown sensor type. Both methods read sensor type details from the shared SensorInfo map,
 * and SyncConfiguration needs Configuration to have been set by LoadData.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using GarveDor.Models;
using GarveDor.Services;
using GarveDor.Helpers;

namespace GarveDor.ViewModels
{
    public class PupConfigViewModel : BaseViewModel
    {
        private string _CustomerName;
        private string _SerialNumber;
        private DeviceConfiguration _Configuration;
        public bool IsDirty { get; set; }
        /// <summary>
        /// Set by SyncConfiguration to true when any port reports HasDirtyAlertSensor.
        /// </summary>
        public bool HasDirtyAlertSensors { get; set; }

        private ObservableCollection<PortInfo> _ports;
        public string CustomerName
        {
            get => _CustomerName;
            set => SetPropertyValue(ref _CustomerName, value);
        }
        public string SerialNumber
        {
            get => _SerialNumber;
            set => SetPropertyValue(ref _SerialNumber, value);
        }
        public DeviceConfiguration Configuration
        {
            get => _Configuration;
            set => SetPropertyValue(ref _Configuration, value);
        }
        /// <summary>
        /// Created on first use so the constructor can fill it. LoadData indexes it by port number
        /// minus one, so the list order has to match the port numbers.
        /// </summary>
        public ObservableCollection<PortInfo> Ports => _ports ??= new ObservableCollection<PortInfo>();

        readonly ApiServices _apiServices = new ApiServices();
        /// <summary>
        /// Ten single-letter labels; a letter's position plus one is its configuration port number,
        /// so C is port 3.
        /// </summary>
        readonly string _portLabels = "ABCDEFGHIJ";
        public PupConfigViewModel(string serialNumber)
        {
            SerialNumber = serialNumber;
            Ports.Clear();
            int index = 0;
            // The per-device PortLabels supplies the NameEx text for each letter.
            var portLabels = new PortLabels(serialNumber);
            foreach (char c in _portLabels)
                Ports.Add(new PortInfo { Name = c.ToString(),
                                         NameEx = portLabels.Name(c.ToString()),
                                         SensorName = "No Sensor",
                                         Index = index++});
            OnViewModelChanged();
        }

        public async Task<int> SyncConfiguration()
        {
            // Decimal commas become points, so "45,12" becomes "45.12", and a null coordinate
            // stays null.
            Configuration.Pup.Latitude = Configuration.Pup.Latitude?.Replace(',', '.');
            Configuration.Pup.Longitude = Configuration.Pup.Longitude?.Replace(',', '.');

            // portNum is advanced before it is used, so the first entry in Ports maps to
            // configuration port 1.
            int portNum = 0;
            var sensorTypeDict = (await SensorInfo.Instance).Map;
            int sensorCount = 0;
            HasDirtyAlertSensors = false;
            foreach (PortInfo port in Ports)
            {
                HasDirtyAlertSensors = HasDirtyAlertSensors || port.HasDirtyAlertSensor;
                ++portNum;
                DeviceConfiguration.CfgPup.CfgPupPort cfgPupPort =
                    Configuration.Pup.CfgPupPorts.Find(c => c.PortNumber == portNum);
                // A missing entry or a changed sensor type makes this a new port, so the high, low
                // and current flags of its old sensors are not carried over below.
                bool needsUpdate = ((cfgPupPort == null || cfgPupPort.SensorType_ID != port.SensorTypeId));

                // A null or zero sensor type means an empty port; its entry is removed, and it
                // adds nothing to the count.
                if ((port.SensorTypeId ?? 0) == 0)
                {
                    // port does not have a sensor - delete this port from the config
                    if (cfgPupPort != null) Configuration.Pup.CfgPupPorts.Remove(cfgPupPort);
                    continue;
                }
                // found a sensor - modify the config
                if (cfgPupPort == null)
                {
                    // isFixed is taken from the port only when the entry is created, so an
                    // existing entry keeps its own value.
                    cfgPupPort = new DeviceConfiguration.CfgPup.CfgPupPort
                    {
                        PortNumber = portNum,
                        isFixed = port.IsFixed
                    };
                    Configuration.Pup.CfgPupPorts.Add(cfgPupPort);
                }
                cfgPupPort.SensorType_ID = port.SensorTypeId;
                cfgPupPort.SensorCount = port.Sensors.Count;
                // The sensor list is rebuilt each time and assigned after the loop, so sensors
                // removed from the port disappear from the configuration.
                var cfgPortSensors = new List<DeviceConfiguration.CfgPup.CfgPupPort.CfgPupPortsSensor>();
                foreach(PortInfo.SensorInfo sensor in port.Sensors)
                {
                    bool average = false, high = false, low = false, current = false;
                    DeviceConfiguration.CfgPup.CfgPupPort.CfgPupPortsSensor cfgSensor = null;
                    if (!needsUpdate)
                    {
                        // For an unchanged port, the earlier High, Low and Current choices are
                        // kept by matching on sensor type. Average is not carried over; it comes
                        // only from the channel mask.
                        cfgSensor = cfgPupPort.CfgPupPortsSensors?.Find(s => s.SensorType_ID == sensor.SensorTypeId);
                        high = cfgSensor != null && cfgSensor.High == true;
                        low = cfgSensor != null && cfgSensor.Low == true;
                        current = cfgSensor != null && cfgSensor.Current == true;
                    }
                    if (!sensorTypeDict.ContainsKey(sensor.SensorTypeId))
                    {
                        // An unknown sensor type stops the sync with -1, and any ports already
                        // processed stay modified in Configuration.
                        return -1;
                    }
                    // The mask switches on one channel in addition to any kept ones, and an
                    // unrecognised mask counts as average. For example, a kept High with mask "L"
                    // gives high and low, which adds 2.
                    switch (sensorTypeDict[sensor.SensorTypeId].ChannelMask)
                    {
                        case "A":
                            average = true;
                            break;
                        case "C":
                            current = true;
                            break;
                        case "H":
                            high = true;
                            break;
                        case "L":
                            low = true;
                            break;
                        default:
                            average = true;
                            break;
                    }
                    // The total counts enabled channels, not sensors, so one sensor with average
                    // and high adds 2.
                    if (average) ++sensorCount;
                    if (high) ++sensorCount;
                    if (low) ++sensorCount;
                    if (current) ++sensorCount;
                    // Every sensor on a port receives the port's nickname.
                    cfgPortSensors.Add(
                        new DeviceConfiguration.CfgPup.CfgPupPort.CfgPupPortsSensor()
                        {
                            SensorType_ID = sensor.SensorTypeId,
                            SensorNickName = port.Nickname,
                            Average = average,
                            High = high,
                            Low = low,
                            Current = current
                        });
                }
                cfgPupPort.CfgPupPortsSensors = cfgPortSensors;
            }
            return sensorCount;
        }

        public async Task<bool> LoadData()
        {
            CustomerName = Settings.CustomerName;
            IsDirty = false;

            // A null configuration still raises OnViewModelChanged, so the view refreshes before
            // false is returned.
            Configuration = await _apiServices.GetConfigurationAsync(SerialNumber);
            if (Configuration == null)
            {
                OnViewModelChanged();
                return false;
            }

            Dictionary<int, SensorType> sensorTypeDict = (await SensorInfo.Instance).Map;

            foreach (DeviceConfiguration.CfgPup.CfgPupPort cfgPort in Configuration.Pup.CfgPupPorts)
            {
                // Port numbers start at 1, and a missing number is treated as port 1, which is
                // index 0.
                int i = ((cfgPort.PortNumber ?? 1) - 1);
                // The nickname comes from the first sensor entry, so each configured port is
                // expected to list at least one sensor.
                Ports[i].Nickname = cfgPort.CfgPupPortsSensors[0].SensorNickName;
                Ports[i].SensorTypeId = cfgPort.SensorType_ID;
                Ports[i].OrigSensorTypeId = cfgPort.SensorType_ID;
                string sensorName = "No Sensor";
                // A type id that is not in the map keeps the "No Sensor" label, and a missing id
                // is looked up as 0.
                if (sensorTypeDict.ContainsKey(cfgPort.SensorType_ID ?? 0))
                    sensorName = sensorTypeDict[cfgPort.SensorType_ID ?? 0]?.Description;
                Ports[i].SensorName = sensorName;
                Ports[i].IsFixed = cfgPort.isFixed ?? false;
                Ports[i].IsAlertable = false;
                Ports[i].Sensors.Clear();
                int number = 0;
                foreach (DeviceConfiguration.CfgPup.CfgPupPort.CfgPupPortsSensor cfgSensor in cfgPort.CfgPupPortsSensors)
                {
                    Ports[i].Sensors.Add(new PortInfo.SensorInfo {
                        Number = ++number,
                        SensorTypeId = cfgSensor.SensorType_ID ?? 0,
                        Name = sensorTypeDict.ContainsKey(cfgSensor.SensorType_ID ?? 0) ? sensorTypeDict[cfgSensor.SensorType_ID ?? 0]?.Description : null});
                    // The port counts as alertable if any of its configured sensors is alertable.
                    Ports[i].IsAlertable = (Ports[i].IsAlertable || cfgSensor.IsAlertable);
                }
            }
            // Surplus ports are removed from the end; with PortCount 4, six removals at indexes 9
            // down to 4 leave A to D.
            int portCount = _portLabels.Length - Configuration.Pup.PortCount;
            for (int i = 0; i < portCount; ++i)
            {
                Ports.RemoveAt(_portLabels.Length - i - 1);
            }
            OnViewModelChanged();
            return true;
        }
    }
}
