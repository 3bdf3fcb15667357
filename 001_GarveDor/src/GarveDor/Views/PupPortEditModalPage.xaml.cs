/*
 * Lets the user choose the sensor type and nickname for one port in a modal page and writes the
 * choice back into the PortInfo it was given. The constructor fills the header and nickname from
 * that port. OnAppearing builds the sensor drop-down from one of three sources: the port's own
 * sensor when fixed, the device model's port rule, or every sensor marked IsPupSensor. It then
 * preselects the current sensor. Handle_Save copies the selection, expands combined sensor types
 * into numbered component sensors, and sets the alert flag and nickname before closing, while
 * Handle_Cancel closes without writing anything.
 */
using System;
using System.Collections.Generic;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using GarveDor.Helpers;
using GarveDor.Models;
using System.Linq;
using GarveDor.Services;
using static GarveDor.Models.DeviceConfiguration;

namespace GarveDor.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PupPortEditModalPage : ContentPage
    {
        private PortInfo _portInfo;
        private bool _hasDirtyAlertSensor;
        private string _modelNum;
        private ApiServices _apiServices;
        /// <summary>
        /// Creates the ApiServices instance on first use only, so it exists only if the port rules
        /// have to be fetched.
        /// </summary>
        private ApiServices apiServices { get => _apiServices ?? (_apiServices = new ApiServices()); }

        public event EventHandler SaveResult;

        /// <summary>
        /// Handle_Save writes its changes into the object kept in _portInfo, not into the caller's
        /// variable.
        /// </summary>
        public PupPortEditModalPage(ref PortInfo portInfo, CfgModel cfgModel)
        {
            InitializeComponent();
            _portInfo = portInfo;
            PortName.Text = "Port " + _portInfo.Name;
            Nickname.Text = _portInfo.Nickname;
            Nickname.IsVisible = !portInfo.DisableNickname;      // For DR21
            // Starts as the port's current IsAlertable state. Handle_Save may clear it when the
            // original sensor is chosen again.
            _hasDirtyAlertSensor = _portInfo.IsAlertable;

            _modelNum = cfgModel.ModelNum;
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();

            // iOS Safe Area padding
            var safe = On<iOS>().SafeAreaInsets();
            Header.HeightRequest += safe.Top;

            var sensorInfo = (await SensorInfo.Instance).Map;
            List<SensorItem> sensors = new List<SensorItem>();

            int sensorTypeId = 0;

            // A fixed port offers only its current sensor: no sorting and no "No Sensor" entry.
            // The list is empty if that id is unknown or the port has none.
            if (_portInfo.IsFixed)
            {
                sensorTypeId = _portInfo.SensorTypeId ?? 0;
                if (sensorInfo.ContainsKey((sensorTypeId)))
                {
                    sensors.Add(new SensorItem()
                    {
                        SensorTypeId = sensorTypeId,
                        Description = sensorInfo[sensorTypeId].Description
                    }
                    );
                }
            }
            else
            {
                // Port rules are fetched only while Settings.PortRules is null, and the result is
                // cached there for later pages.
                var portRules = Settings.PortRules ?? (Settings.PortRules = await apiServices.GetPortRulesAsync());
                bool isFixed = false;

                // Deal with devices in PortRules
                if (portRules != null && portRules.ContainsKey(_modelNum))
                {
                    List<PortRule> ruleSet = portRules[_modelNum];
                    if (ruleSet != null && ruleSet.Count > 0)
                    {
                        // Clamps the port index to the last rule, so port index 5 with 3 rules
                        // uses rule 2.
                        int index = _portInfo.Index < ruleSet.Count ? _portInfo.Index : ruleSet.Count - 1;
                        // DR21: Could have rules with no sensors for ports with FactoryModbusParams lists
                        for (; index > 0 && ruleSet[index].Sensors.Count == 0; index--) { }

                        var portRule = ruleSet[index];
                        // Could be that the firmware reports sensors not on the port in the cache
                        // So send the whole list and let the drop-down display only valid ones

                        isFixed = portRule.IsFixed;      // Could be a fixed rule for a non-fixed port - use to mean don't send

                        // Sensor ids missing from sensorInfo are skipped and never shown.
                        for (int i = 0; i < portRule.Sensors.Count; i++)
                        {
                            sensorTypeId = portRule.Sensors[i];
                            if (sensorInfo.ContainsKey((sensorTypeId)))
                            {
                                sensors.Add(new SensorItem()
                                {
                                    SensorTypeId = sensorTypeId,
                                    Description = sensorInfo[sensorTypeId].Description
                                }
                                );
                            }
                        }

                    }
                }
                else
                {
                    // Sensors for which IsPupSensor is set
                    foreach (var s in sensorInfo)
                    {
                        if (s.Value.IsPupSensor)
                        {
                            sensors.Add(new SensorItem()
                            {
                                SensorTypeId = s.Key,
                                Description = s.Value.Description
                            });
                        }
                    }

                }

                // Sorts by description, ignoring case. This runs before "No Sensor" is inserted,
                // so that entry stays first.
                sensors.Sort((SensorItem a, SensorItem b) => 
                    {
                        return String.Compare(a.Description, b.Description, StringComparison.InvariantCultureIgnoreCase);
                    }
                );

                // A fixed rule on a non-fixed port leaves out the "No Sensor" choice.
                if (!isFixed)
                {
                    sensors.Insert(0, new SensorItem()
                    {
                        SensorTypeId = 0,
                        Description = "No Sensor"
                    });
                }


                // A port with no sensor gets 0, which selects the "No Sensor" entry when it is
                // present.
                sensorTypeId = _portInfo.SensorTypeId ?? 0;
            }

            Sensor.DataSource = sensors;
            Sensor.DisplayMemberPath = "Description";
            Sensor.SelectedValuePath = "SensorTypeId";

            // Find returns null when the id is not in the list, leaving the drop-down with no
            // selection.
            Sensor.SelectedItem = sensors.Find(s => s.SensorTypeId == sensorTypeId);
        }

        public void Handle_ChannelChange(object sender, EventArgs e)
        {
        }

        public async void Handle_Save(object sender, EventArgs e)
        {
            // Listeners are notified before any field changes and before the network checks below
            // can return.
            SaveResult?.Invoke(this, new EventArgs());

            if (Sensor.SelectedItem == null)
            {
                _portInfo.SensorTypeId = null;
                _portInfo.SensorName = "No sensor";
            }
            else
            {
                var sensorItem = (SensorItem)Sensor.SelectedItem;
                int newSensorTypeId = sensorItem.SensorTypeId;

                // If back to the original sensor, turn off alert
                if (_portInfo.OrigSensorTypeId == newSensorTypeId)
                    _hasDirtyAlertSensor = false;

                // Even if the sensor type is the same, there are alert (max etc.) settings which have changed
                _portInfo.SensorTypeId = newSensorTypeId;
                _portInfo.SensorName = sensorItem.Description;

                // DR34 If the first item in a port rules Sensors list is 0, it could be a conditional rule, but
                // we don't know because we need the ports located sensors to be set first
                // New approach, save the actual Sensor's temporarily and send them at the end

                var sensorInfo = (await SensorInfo.Instance).Map;
                // An empty sensor map is treated as a network failure. The page stays open, but
                // SensorTypeId and SensorName have already changed.
                if (sensorInfo.Count == 0)
                {
                    await DisplayAlert("Network Error", "There is a network problem preventing these changes being saved", "OK");
                    return;
                }


                var multiMap = (await SensorInfo.Instance).MultiSensorMap;
                // Sensors is cleared before being rebuilt. If a component id is missing below, the
                // method returns with only the components added before it.
                _portInfo.Sensors.Clear();
                if (multiMap.ContainsKey(newSensorTypeId))
                {
                    // Parse the combined instrument string
                    int number = 0;
                    // Each component of a combined type gets its own entry, numbered from 1, so
                    // three components give Numbers 1, 2 and 3.
                    foreach (var t in multiMap[newSensorTypeId])
                    {
                        if (!sensorInfo.ContainsKey(t))
                        {
                            await DisplayAlert("Network Error", "There is a network problem preventing these changes being saved", "OK");
                            return;
                        }

                        _portInfo.Sensors.Add(new PortInfo.SensorInfo()
                        {
                            Name = sensorInfo[t].Description,
                            SensorTypeId = t,
                            Number = ++number
                        });
                    }
                }
                else
                {
                    // A plain sensor type becomes one entry with Number 1.
                    _portInfo.Sensors.Add(new PortInfo.SensorInfo()
                    {
                        Name = sensorItem.Description,
                        SensorTypeId = newSensorTypeId,
                        Number = 1
                    });
                }
            }

            // Reached only when no network-error return happened. A null selection skips the
            // alert-flag reset and keeps the value set in the constructor.
            _portInfo.HasDirtyAlertSensor = _hasDirtyAlertSensor;
            _portInfo.Nickname = Nickname.Text;
            // The close is not awaited, so the method ends without waiting for the page to pop.
            Navigation.PopModalAsync();
        }

        public void Handle_Cancel(object sender, EventArgs e)
        {
            // Closes without touching _portInfo, so the port keeps its previous values.
            Navigation.PopModalAsync();
        }
    }

}
