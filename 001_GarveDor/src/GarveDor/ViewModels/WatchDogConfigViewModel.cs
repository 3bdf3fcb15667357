/*
 * Loads a device configuration by serial number, turns its per-port fields into twelve PortInfo
 * rows labelled A to L, and writes edited rows back. LoadData fetches the configuration and calls
 * InitializePortsAsync. That method fills Ports from the configuration, applies the model's port
 * rules and the sensor and model info, and trims trailing unusable ports. ChangeModelAsync clears
 * the sensor type of every port and rebuilds Ports for another model. SyncConfiguration is the
 * reverse path and needs Configuration and its WatchDog to be set, so it belongs after a
 * successful load.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using GarveDor.Helpers;
using GarveDor.Models;
using GarveDor.Services;
using static GarveDor.Models.DeviceConfiguration;
namespace GarveDor.ViewModels
{
    public class WatchDogConfigViewModel : BaseViewModel
    {
        /// <summary>
        /// One service instance serves both the configuration fetch and the port-rules fetch.
        /// </summary>
        private readonly ApiServices _apiServices = new ApiServices();
        private string _CustomerName;
        private string _SerialNumber;
        private DeviceConfiguration _Configuration;
        public string CustomerName { get => _CustomerName; set => SetPropertyValue(ref _CustomerName, value); }
        public string SerialNumber { get => _SerialNumber; set => SetPropertyValue(ref _SerialNumber, value); }
        public DeviceConfiguration Configuration { get => _Configuration; set => SetPropertyValue(ref _Configuration, value); }
        private ObservableCollection<PortInfo> _ports;
        /// <summary>
        /// Created on first read, so Ports is never null. InitializePortsAsync clears and refills
        /// this same instance rather than replacing it.
        /// </summary>
        public ObservableCollection<PortInfo> Ports => _ports ?? (_ports = new ObservableCollection<PortInfo>());
        public bool IsDirty { get; set; }

        public WatchDogConfigViewModel(string serialNumber)
        {
            SerialNumber = serialNumber;
        }

        /// <summary>
        /// Appends ports from the current count up to index inclusive, each named by its letter,
        /// and keeps ports already present. With 3 ports and index 5 it adds D, E and F at indices
        /// 3 to 5. index must stay below 12, the length of the letter string. Nothing is added when
        /// index is below the count.
        /// </summary>
        public void CheckPorts(int index)
        {
            for (int i = Ports.Count; index >= i; i++)
            {
                Ports.Add(new PortInfo
                {
                    Name = "ABCDEFGHIJKL"[i].ToString(),
                    Index = i,
                    SensorName = "No Sensor"
                });
            }
        }

        public void SyncConfiguration()
        {
            // Decimal commas become dots in the coordinates; null values stay null.
            Configuration.WatchDog.Latitude = Configuration.WatchDog.Latitude?.Replace(',', '.');
            Configuration.WatchDog.Longitude = Configuration.WatchDog.Longitude?.Replace(',', '.');
            // InitializePortsAsync may have removed trailing ports, so blank ports are added back
            // until there are twelve and indices 0 to 11 below are valid. Padded ports carry no
            // nickname or sensor type.
            for (int i = Ports.Count; i < 12; i++)
            {
                Ports.Add(new PortInfo());
            }

            // The soil-type list is rebuilt from scratch and holds only ports flagged
            // ShowSoilType, each keyed by the letter of its position.
            var sensorSoilTypes = new List<CfgSoilType>();
            for (var i = 0; i < Ports.Count; i++)
            {
                if (Ports[i].ShowSoilType)
                {
                    sensorSoilTypes.Add(new CfgSoilType { SoilTypeId = Ports[i].SoilTypeId, Port = "ABCDEFGHIJKL"[i].ToString() });
                }
            }
            Configuration.WatchDog.SensorSoilTypes = sensorSoilTypes;

            // Each port's nickname and sensor type ID is copied back to the field with the
            // matching letter.
            Configuration.WatchDog.PortANickName = Ports[0].Nickname;
            Configuration.WatchDog.PortBNickName = Ports[1].Nickname;
            Configuration.WatchDog.PortCNickName = Ports[2].Nickname;
            Configuration.WatchDog.PortDNickName = Ports[3].Nickname;
            Configuration.WatchDog.PortENickName = Ports[4].Nickname;
            Configuration.WatchDog.PortFNickName = Ports[5].Nickname;
            Configuration.WatchDog.PortGNickName = Ports[6].Nickname;
            Configuration.WatchDog.PortHNickName = Ports[7].Nickname;
            Configuration.WatchDog.PortINickName = Ports[8].Nickname;
            Configuration.WatchDog.PortJNickName = Ports[9].Nickname;
            Configuration.WatchDog.PortKNickName = Ports[10].Nickname;
            Configuration.WatchDog.PortLNickName = Ports[11].Nickname;
            Configuration.WatchDog.PortASensorType_ID = Ports[0].SensorTypeId;
            Configuration.WatchDog.PortBSensorType_ID = Ports[1].SensorTypeId;
            Configuration.WatchDog.PortCSensorType_ID = Ports[2].SensorTypeId;
            Configuration.WatchDog.PortDSensorType_ID = Ports[3].SensorTypeId;
            Configuration.WatchDog.PortESensorType_ID = Ports[4].SensorTypeId;
            Configuration.WatchDog.PortFSensorType_ID = Ports[5].SensorTypeId;
            Configuration.WatchDog.PortGSensorType_ID = Ports[6].SensorTypeId;
            Configuration.WatchDog.PortHSensorType_ID = Ports[7].SensorTypeId;
            Configuration.WatchDog.PortISensorType_ID = Ports[8].SensorTypeId;
            Configuration.WatchDog.PortJSensorType_ID = Ports[9].SensorTypeId;
            Configuration.WatchDog.PortKSensorType_ID = Ports[10].SensorTypeId;
            Configuration.WatchDog.PortLSensorType_ID = Ports[11].SensorTypeId;
        }

        /// <summary>
        /// Clears the sensor type of all twelve ports before rebuilding. InitializePortsAsync then
        /// starts from empty ports, and only sensors fixed by the new model's rules get filled in.
        /// The result of the rebuild is not checked here, and listeners are notified either way.
        /// </summary>
        public async void ChangeModelAsync(CfgModel cfgModel)
        {
            if (Configuration.WatchDog == null)
            {
                Configuration.WatchDog = new CfgWatchDog();
            }
            Configuration.WatchDog.PortASensorType_ID = null;
            Configuration.WatchDog.PortBSensorType_ID = null;
            Configuration.WatchDog.PortCSensorType_ID = null;
            Configuration.WatchDog.PortDSensorType_ID = null;
            Configuration.WatchDog.PortESensorType_ID = null;
            Configuration.WatchDog.PortFSensorType_ID = null;
            Configuration.WatchDog.PortGSensorType_ID = null;
            Configuration.WatchDog.PortHSensorType_ID = null;
            Configuration.WatchDog.PortISensorType_ID = null;
            Configuration.WatchDog.PortJSensorType_ID = null;
            Configuration.WatchDog.PortKSensorType_ID = null;
            Configuration.WatchDog.PortLSensorType_ID = null;
            await InitializePortsAsync(cfgModel);
            OnViewModelChanged();
        }

        public async Task<bool> LoadData()
        {
            // IsDirty is reset at the start of each load.
            CustomerName = Settings.CustomerName;
            IsDirty = false;

            Configuration = await _apiServices.GetConfigurationAsync(SerialNumber);

            // A failed fetch leaves Configuration null, and listeners are still notified before
            // returning false.
            if (Configuration == null)
            {
                OnViewModelChanged();
                return false;
            }
            if (Configuration.WatchDog == null)
            {
                Configuration.WatchDog = new CfgWatchDog();
            }
            // On a false result Configuration is set back to null, so a view sees the same state
            // as after a failed fetch.
            var result = await InitializePortsAsync(Configuration.CustomerEquipment.CfgModel);
            if (!result)
            {
                Configuration = null;
            }
            OnViewModelChanged();
            return result;
        }

        /// <summary>
        /// Rebuilds Ports from Configuration.WatchDog for the given model and returns whether it
        /// could apply the model's rules. It expects Configuration and its WatchDog to be set. Port
        /// rules are read from Settings and are fetched and cached only when absent.
        /// </summary>
        private async Task<bool> InitializePortsAsync(CfgModel cfgModel)
        {
            Ports.Clear();
            var portRulesAll = Settings.PortRules;
            if (portRulesAll == null)
            {
                //we should have the port rules for all models
                portRulesAll = await _apiServices.GetPortRulesAsync();
                Settings.PortRules = portRulesAll;
            }
            // If the rules are known but list no entry for this model, Ports stays empty and the
            // call still reports success.
            if (portRulesAll != null && cfgModel != null && !portRulesAll.ContainsKey(cfgModel.ModelNum))
            {
                return true;
            }
            // Creates the twelve ports A to L on the just-cleared list.
            CheckPorts(11);
            Ports[0].Nickname = Configuration.WatchDog.PortANickName;
            Ports[1].Nickname = Configuration.WatchDog.PortBNickName;
            Ports[2].Nickname = Configuration.WatchDog.PortCNickName;
            Ports[3].Nickname = Configuration.WatchDog.PortDNickName;
            Ports[4].Nickname = Configuration.WatchDog.PortENickName;
            Ports[5].Nickname = Configuration.WatchDog.PortFNickName;
            Ports[6].Nickname = Configuration.WatchDog.PortGNickName;
            Ports[7].Nickname = Configuration.WatchDog.PortHNickName;
            Ports[8].Nickname = Configuration.WatchDog.PortINickName;
            Ports[9].Nickname = Configuration.WatchDog.PortJNickName;
            Ports[10].Nickname = Configuration.WatchDog.PortKNickName;
            Ports[11].Nickname = Configuration.WatchDog.PortLNickName;
            Ports[0].SensorTypeId = Configuration.WatchDog.PortASensorType_ID;
            Ports[1].SensorTypeId = Configuration.WatchDog.PortBSensorType_ID;
            Ports[2].SensorTypeId = Configuration.WatchDog.PortCSensorType_ID;
            Ports[3].SensorTypeId = Configuration.WatchDog.PortDSensorType_ID;
            Ports[4].SensorTypeId = Configuration.WatchDog.PortESensorType_ID;
            Ports[5].SensorTypeId = Configuration.WatchDog.PortFSensorType_ID;
            Ports[6].SensorTypeId = Configuration.WatchDog.PortGSensorType_ID;
            Ports[7].SensorTypeId = Configuration.WatchDog.PortHSensorType_ID;
            Ports[8].SensorTypeId = Configuration.WatchDog.PortISensorType_ID;
            Ports[9].SensorTypeId = Configuration.WatchDog.PortJSensorType_ID;
            Ports[10].SensorTypeId = Configuration.WatchDog.PortKSensorType_ID;
            Ports[11].SensorTypeId = Configuration.WatchDog.PortLSensorType_ID;
            if (Configuration.WatchDog.SensorSoilTypes != null && Configuration.WatchDog.SensorSoilTypes.Count > 0)
            {
                foreach (var sensorSoilType in Configuration.WatchDog.SensorSoilTypes)
                {
                    // Stored soil types name their port by letter, and an entry whose letter is
                    // not A to L is ignored.
                    var index = "ABCDEFGHIJKL".IndexOf(sensorSoilType.Port, System.StringComparison.Ordinal);
                    if (index >= 0)
                    {
                        Ports[index].SoilTypeId = sensorSoilType.SoilTypeId;
                        Ports[index].SoilTypeName = (await Helpers.SoilInfo.Instance).SoilName(sensorSoilType.SoilTypeId);
                    }
                }
            }
            var sensorInfo = (await SensorInfo.Instance).Map;
            var multiSensorMap = (await SensorInfo.Instance).MultiSensorMapWs;
            var modelInfo = (await ModelInfo.Instance).Map;
            // Any missing lookup data ends the rebuild here with false, and the twelve ports
            // already filled stay in the list.
            if (sensorInfo == null || sensorInfo.Count == 0 || portRulesAll == null || cfgModel == null || !portRulesAll.ContainsKey(cfgModel.ModelNum) || !modelInfo.ContainsKey(cfgModel.ID))
            {
                return false;
            }

            // Only ports the model lists as soil-type ports get ShowSoilType, which
            // SyncConfiguration uses to choose what to save.
            var portsWithSoilTypes = modelInfo[cfgModel.ID].SoilTypePorts;
            if (portsWithSoilTypes != null)
            {
                foreach (var port in portsWithSoilTypes)
                {
                    var index = "ABCDEFGHIJKL".IndexOf(port, System.StringComparison.Ordinal);
                    if (index >= 0)
                    {
                        Ports[index].ShowSoilType = true;
                    }
                }
            }

            var portRules = portRulesAll[cfgModel.ModelNum];

            // The two markers bound the latest run of consecutive ports that accept no sensor.
            // Starting at -2 keeps port 0 from counting as a continuation, since lastExcess + 1 is
            // then -1.
            int firstExcess = -2;
            int lastExcess = -2;
            for (var i = 0; i < 12; i++)
            {
                // Ports of SMEC type c1 step by 4 when a multi-port sensor spreads over later
                // ports; all others step by 1.
                var smecIncrement = portRules[i].SmecType == "c1" ? 4 : 1;
                Ports[i].SmecIncrement = smecIncrement;
                var sensorId = Ports[i].SensorTypeId;
                var sensorName = "No sensor";
                // A null sensor type is looked up as 0.
                if (multiSensorMap.ContainsKey(sensorId ?? 0) && multiSensorMap[(int)sensorId].Count > 0)
                {
                    // multi port sensor detected
                    var sensorCounter = multiSensorMap[(int)sensorId].Count;
                    // The first listed sensor of a multi-port sensor becomes the one whose name is
                    // shown and is kept as MultiSensorTypeId, while SensorTypeId keeps the stored
                    // value. With a list of 3 and a step of 4 at port A, j runs only for 1, so
                    // port E is marked fixed.
                    sensorId = multiSensorMap[(int)sensorId][0];
                    Ports[i].MultiSensorTypeId = sensorId;
                    for (int j = 1; j < sensorCounter - 1; j++)
                    {
                        Ports[i + j * smecIncrement].IsFixed = true;
                    }
                }
                else if (portRules[i].Sensors.Count == 1)
                {
                    // A rule allowing a single sensor fixes the port to it and overwrites any
                    // stored sensor type.
                    Ports[i].IsFixed = true;
                    sensorId = portRules[i].Sensors[0];
                    Ports[i].SensorTypeId = sensorId;
                }
                if (sensorInfo.ContainsKey(sensorId ?? 0))
                {
                    sensorName = sensorInfo[(int)sensorId].Description;
                }

                Ports[i].SensorName = sensorName;
                // Ports already fixed by an earlier multi-port sensor are not counted as unused,
                // even with no allowed sensors. A port that directly follows the previous unused
                // one extends the run; otherwise a new run starts at it.
                if (portRules[i].Sensors.Count == 0 && !Ports[i].IsFixed)
                {
                    if (i == lastExcess + 1)
                    {
                        lastExcess = i;
                    }
                    else
                    {
                        firstExcess = i;
                        lastExcess = i;
                    }
                }
            }
            // Only a run ending at the last port is removed. If J, K and L accept no sensor,
            // firstExcess is 9 and lastExcess is 11, so those three are removed and nine ports
            // remain. An earlier run, such as D to E followed by a usable port, stays.
            if (lastExcess == Ports.Count - 1)
            {
                for (int i = lastExcess; i >= firstExcess; i--)
                {
                    Ports.RemoveAt(i);
                }
            }

            return true;
        }
    }
}
