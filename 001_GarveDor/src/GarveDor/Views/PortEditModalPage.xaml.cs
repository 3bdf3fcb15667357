/*
 * Edits one port of a watchdog configuration kept in a shared view model, shown as a modal page.
 * The constructor fills the name and nickname fields. OnAppearing fills the soil-type and sensor
 * pickers from model, soil and sensor data and from port rules, which are fetched through the API
 * only when Settings has none stored. Handle_Save writes the picks back into the view model's port
 * entries and marks it dirty. For multi-sensors it also clears or claims the neighbouring ports
 * the sensor spans, spaced by the port's SmecIncrement. Cancel closes the page, and save closes it
 * unless a multi-sensor lookup fails.
 */
using GarveDor.Helpers;
using GarveDor.Models;
using static GarveDor.Models.DeviceConfiguration;
using GarveDor.Services;
using GarveDor.ViewModels;
using System;
using System.Collections.Generic;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Xamarin.Forms.Xaml;

namespace GarveDor.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PortEditModalPage : ContentPage
    {
        WatchDogConfigViewModel _viewModel;
        PortInfo _portInfo;
        string _modelNum;
        int _modelId;
        /// <summary>
        /// Position of the edited port in the view model's Ports list, used for soil propagation;
        /// _portInfo.Index, not this, keys port rules and multi-sensor spacing.
        /// </summary>
        int _portIndex;
        private ApiServices _apiServices;
        /// <summary>
        /// Created on first use, so the API client exists only if port rules must be fetched.
        /// </summary>
        private ApiServices apiServices 
        {
            get {
                return _apiServices ?? (_apiServices = new ApiServices());
            }
        }

        /// <summary>
        /// portIndex must be a valid index into viewModel.Ports; cfgModel supplies the model number
        /// that keys port rules and the ID that keys the model map.
        /// </summary>
        public PortEditModalPage(ref WatchDogConfigViewModel viewModel, int portIndex, CfgModel cfgModel)
        {
            InitializeComponent();
            _viewModel = viewModel;            
            _portInfo = _viewModel.Ports[portIndex];
            PortName.Text = "Port " + _portInfo.Name;
            Nickname.Text = _portInfo.Nickname;
            _modelNum = cfgModel.ModelNum;
            _modelId = cfgModel.ID;
            _portIndex = portIndex;
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();
            var safePadding = On<iOS>().SafeAreaInsets(); // returns a Thickness struct
            // Grows the header by the iOS top safe-area inset so it clears the status area.
            Header.HeightRequest += safePadding.Top;
            SoilType.IsVisible = _portInfo.ShowSoilType;

            if (_portInfo.ShowSoilType)
            {
                Dictionary<int, ModelData> modelMap = (await ModelInfo.Instance).Map;

                // NeedsSoilType is used as the key into the soil map; -1 for an unknown model
                // hides the picker, and e.g. 3 loads soilTypesMap[3].
                int deviceType = modelMap.ContainsKey(_modelId) ? modelMap[_modelId].NeedsSoilType : -1;
                if (deviceType > 0)
                {
                    SoilType.IsVisible = true;
                    Dictionary<int, List<SoilItem>> soilTypesMap = (await SoilInfo.Instance).Map;
                    List<SoilItem> soilTypes = soilTypesMap.ContainsKey(deviceType) ? soilTypesMap[deviceType] : null;
                    SoilType.DataSource = soilTypes;
                    SoilType.DisplayMemberPath = "Name";
                    SoilType.SelectedValuePath = "Id";
                    // A soil type is preselected only for a positive stored id; if that id is not
                    // in the list, Find yields null and nothing is selected.
                    int soilTypeId = _portInfo.SoilTypeId;
                    if (soilTypeId > 0 && soilTypes != null)
                    {
                        SoilType.SelectedItem = soilTypes.Find(o => o.Id == soilTypeId);
                    }
                }
                else
                {
                    SoilType.IsVisible = false;
                }
            }

            Dictionary<string, List<PortRule>> portRulesAll = Settings.PortRules;

            // Port rules are cached in Settings after the first fetch.
            if (portRulesAll == null)
            {
                portRulesAll = await apiServices.GetPortRulesAsync();
                Settings.PortRules = portRulesAll;
            }
            Dictionary<int, SensorType> sensorTypes = (await SensorInfo.Instance).Map;
            // Missing data ends setup here, leaving the sensor picker empty.
            if ((sensorTypes == null) || (portRulesAll == null) || (sensorTypes.Count == 0))
            {
                return;
            }

            List<SensorItem> possibleSensors = new List<SensorItem>();
            int sensorTypeId = 0;

            // A fixed port offers only its current sensor type, with no "No Sensor" choice.
            if (_portInfo.IsFixed)
            {
                sensorTypeId = _portInfo.SensorTypeId??0;
                if (sensorTypes.ContainsKey(sensorTypeId))
                {
                    possibleSensors.Add(new SensorItem { SensorTypeId = sensorTypeId, Description = sensorTypes[sensorTypeId].Description });
                }
            }
            else
            {
                bool fixedSensorType = false;

                // Rules are keyed by model number, and each model's list is indexed by the port's
                // Index; with no matching rule the list stays empty.
                List<PortRule> modelPortRules = (_modelNum != null && portRulesAll.ContainsKey(_modelNum)) ? portRulesAll[_modelNum] : null;
                if (modelPortRules != null && _portInfo.Index < modelPortRules.Count)
                {
                    PortRule portRule = modelPortRules[_portInfo.Index];
                    fixedSensorType = portRule.IsFixed;
                    for (int i = 0; i < portRule.Sensors.Count; i++)
                    {
                        sensorTypeId = portRule.Sensors[i];
                        if (sensorTypes.ContainsKey(sensorTypeId))
                        {
                            possibleSensors.Add(new SensorItem { SensorTypeId = sensorTypeId, Description = sensorTypes[sensorTypeId].Description });
                        }
                    }
                }

                // Sorting happens before "No Sensor" is inserted, so that entry stays first.
                possibleSensors.Sort((a, b) => { return string.Compare(a.Description, b.Description, StringComparison.InvariantCultureIgnoreCase); });

                if (possibleSensors.Count > 0 && !fixedSensorType)
                {
                    // Id 0 stands for no sensor; it is offered only when the rule is not fixed and
                    // there is something to choose.
                    possibleSensors.Insert(0, new SensorItem { SensorTypeId = 0, Description = "No Sensor" });
                }

                // A multi-sensor id takes precedence over the plain sensor id, e.g. null and 7
                // gives 7.
                sensorTypeId = _portInfo.MultiSensorTypeId??(_portInfo.SensorTypeId??0);
            }

            Sensor.DataSource = possibleSensors;
            Sensor.DisplayMemberPath = "Description";
            Sensor.SelectedValuePath = "SensorTypeId";

            // find the port sensor and display it.
            Sensor.SelectedItem = possibleSensors.Find(s => s.SensorTypeId == sensorTypeId);
        }

        public async void Handle_Save(object sender, EventArgs e)
        {
            // The view model is marked dirty even if nothing changes or the save ends early.
            _viewModel.IsDirty = true;

            if (Sensor.SelectedItem == null)
            {
                _portInfo.SensorTypeId = null;
                _portInfo.SensorName = "No sensor";
            }
            else 
            {
                SensorItem item = (SensorItem)Sensor.SelectedItem;
                int newSensorTypeId = item.SensorTypeId;
                // Same precedence as in OnAppearing, so re-picking the shown sensor skips all port
                // rewiring.
                int oldSensorTypeId = _portInfo.MultiSensorTypeId??(_portInfo.SensorTypeId??0);

                if ((!_portInfo.IsFixed) && (oldSensorTypeId != item.SensorTypeId))
                {
                    SensorInfo sensors = await SensorInfo.Instance;

                    if (_portInfo.MultiSensorTypeId != null)
                    {
                        if (!sensors.MultiSensorMapWs.ContainsKey(oldSensorTypeId))
                        {
                            await DisplayAlert("Network Error", "There is a network problem preventing these changes being saved", "OK");
                            return;
                        }

                        // The old multi-sensor's map entry has one more item than its extra ports;
                        // e.g. 4 items give 3 here, and the loop clears ports Index+inc and
                        // Index+2*inc.
                        int extraPorts = sensors.MultiSensorMapWs[oldSensorTypeId].Count - 1; // number of additional ports taken by present multi sensor
                        int smecIncrement = _portInfo.SmecIncrement??1;
                        int index = _portInfo.Index;

                        // These ports are addressed by Index plus multiples of the increment, not
                        // by _portIndex.
                        for (int i = 1; i < extraPorts; i++)
                        {
                            int currentIndex = index + (i * smecIncrement);
                            _viewModel.Ports[currentIndex].SensorTypeId = null;
                            _viewModel.Ports[currentIndex].IsFixed = false;
                            _viewModel.Ports[currentIndex].MultiSensorTypeId = null;
                            _viewModel.Ports[currentIndex].SensorName = "No sensor";
                        }
                    }

                    if (sensors.IsMultiSensorWs(newSensorTypeId))
                    {
                        if (!sensors.MultiSensorMapWs.ContainsKey(newSensorTypeId))
                        {
                            await DisplayAlert("Network Error", "There is a network problem preventing these changes being saved", "OK");
                            return;
                        }

                        // Item 0 of the map entry is the multi-sensor id and item 1 is this port's
                        // own sensor.
                        _portInfo.MultiSensorTypeId = sensors.MultiSensorMapWs[newSensorTypeId][0];
                        _portInfo.SensorTypeId = sensors.MultiSensorMapWs[newSensorTypeId][1];
                        _portInfo.SensorName = item.Description;
                        int extraPorts = sensors.MultiSensorMapWs[newSensorTypeId].Count; // number of additional ports taken by new multi sensor
                        int index = _portInfo.Index;
                        int smecIncrement = _portInfo.SmecIncrement??1;
                        List<int> multiSensorList = sensors.MultiSensorMapWs[newSensorTypeId];

                        // Each later item i goes to port Index+(i-1)*increment and is marked
                        // fixed; e.g. [M, A, B, C] with Index 0 and increment 2 puts B on port 2
                        // and C on port 4.
                        for (int i = 2; i < extraPorts; i++)
                        {
                            int currentIndex = index + ((i-1) * smecIncrement);
                            newSensorTypeId = multiSensorList[i];
                            // CheckPorts is called on each target index before the port is
                            // written.
                            _viewModel.CheckPorts(currentIndex);
                            _viewModel.Ports[currentIndex].SensorTypeId = newSensorTypeId;
                            _viewModel.Ports[currentIndex].IsFixed = true;
                            _viewModel.Ports[currentIndex].MultiSensorTypeId = null;
                            _viewModel.Ports[currentIndex].SensorName = sensors.Map[newSensorTypeId].Description;
                        }
                    }
                    else
                    {
                        _portInfo.MultiSensorTypeId = null;
                        // The "No Sensor" entry (id 0) is stored as null.
                        _portInfo.SensorTypeId = (item.SensorTypeId == 0) ? (int?)null: item.SensorTypeId;
                        _portInfo.SensorName = item.Description;
                    }
                }

                // Runs only when a sensor is selected; the chosen soil type is also copied to
                // later ports that show soil type and still have id 0.
                if (SoilType.IsVisible && SoilType.SelectedValue != null) // fill in any remaining ports if available.
                {
                    SoilItem soilItem = (SoilItem)SoilType.SelectedItem;
                    _portInfo.SoilTypeId = soilItem.Id;
                    _portInfo.SoilTypeName = soilItem.Name;

                    for (int i = _portIndex+1; i < _viewModel.Ports.Count; i++)
                    {
                        if ((_viewModel.Ports[i].ShowSoilType)&&(_viewModel.Ports[i].SoilTypeId == 0))
                        {
                            _viewModel.Ports[i].SoilTypeId = soilItem.Id;
                            _viewModel.Ports[i].SoilTypeName = soilItem.Name;
                        }
                    }
                }
            }

            // The nickname is saved on every path that reaches the close, whether or not the
            // sensor changed.
            _portInfo.Nickname = Nickname.Text;
            Navigation.PopModalAsync();
        }

        public void Handle_Cancel(object sender, EventArgs e)
        {
            // Edits are written only by Handle_Save, so cancelling leaves the ports as they were.
            Navigation.PopModalAsync();
        }
    }
}
