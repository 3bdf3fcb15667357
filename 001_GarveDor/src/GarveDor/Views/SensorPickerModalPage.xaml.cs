/*
 * Shows the sensors the server supports for one serial number as checkboxes in a modal page and
 * hands the checked ones back through a callback. The constructor fills up to two unit slots from
 * the locked units. OnAppearing loads the sensor list and builds one checkbox per sensor.
 * CheckBox_StateChanged keeps the checked sensors within those two default units by disabling
 * boxes of any other unit. Handle_Save collects the checked sensors, passes them to the caller's
 * delegate and closes the modal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GarveDor.Helpers;
using GarveDor.Models;
using Syncfusion.XForms.Buttons;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace GarveDor.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SensorPickerModalPage : ContentPage
    {
        /// <summary>
        /// Receives the sensors that were checked when Save was tapped.
        /// </summary>
        public delegate void SaveResultDelegate(List<PortSensorInfo> portSensorInfos);

        private string _serialNumber;
        /// <summary>
        /// Server sensor list; every checkbox's Text is matched back to an entry here by
        /// DisplayName.
        /// </summary>
        private List<PortSensorInfo> _sensorInfo;
        private List<PortSensorInfo> _currentSensors;
        private List<SfCheckBox> _checkBoxes;
        private List<string> _lockedSensorUnits;
        /// <summary>
        /// The two unit slots; null means the slot is free.
        /// </summary>
        private string _sensorUnit1;
        private string _sensorUnit2;
        private SaveResultDelegate _saveResult;

        public SensorPickerModalPage(string serialNumber, List<PortSensorInfo> currentSensors,
            List<string> lockedSensorUnits, SaveResultDelegate saveResult)
        {
            InitializeComponent();

            _serialNumber = serialNumber;
            _saveResult = saveResult;

            _currentSensors = currentSensors ?? new List<PortSensorInfo>();
            _checkBoxes = new List<SfCheckBox>();

            _lockedSensorUnits = lockedSensorUnits;

            // The first locked unit takes slot 1 and each later one takes slot 2, so locked units
            // are counted as in use before any box is touched.
            foreach (var locked in lockedSensorUnits)
            {
                if (_sensorUnit1 == null)
                {
                    _sensorUnit1 = locked;
                }
                else
                {
                    _sensorUnit2 = locked;
                }
            }
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();

            try
            {
                BusyIndicator.IsVisible = true;
                BusyIndicator.IsBusy = true;

                // Kept in _sensorInfo so the state handler and Save can map a checkbox back to its
                // sensor.
                var sensorTypes = _sensorInfo = await new Services.ApiServices().GetPortSensorInfoAsync(_serialNumber);

                foreach (var sensorType in sensorTypes)
                {
                    SfCheckBox checkbox = new SfCheckBox();
                    checkbox.Text = sensorType.DisplayName;

                    // A sensor is pre-checked when its DisplayName matches one of the current
                    // sensors.
                    var sensor = _currentSensors.FirstOrDefault(s => s.DisplayName == sensorType.DisplayName);

                    if (sensor != null)
                    {
                        checkbox.IsChecked = true;
                    }

                    // The handler is attached after IsChecked is set, so pre-checking a box does
                    // not run the slot logic.
                    checkbox.StateChanged += CheckBox_StateChanged;
                    StackLayout stackLayout = new StackLayout();
                    stackLayout.Padding = 20;
                    stackLayout.Children.Add(checkbox);

                    MainLayout.Children.Add(stackLayout);

                    _checkBoxes.Add(checkbox);
                }

                BusyIndicator.IsVisible = false;
                BusyIndicator.IsBusy = false;
            }
            catch (Exception ex)
            {
                // On any failure the page closes after the alert instead of showing an empty list.
                await DisplayAlert("Error", "Failed to get the supported sensors from the server.", "OK");
                await Navigation.PopModalAsync();
            }
        }

        void CheckBox_StateChanged(object sender, StateChangedEventArgs e)
        {
            SfCheckBox changedCheckBox = (SfCheckBox) sender;
            var sensor = _sensorInfo.FirstOrDefault(s => s.DisplayName == changedCheckBox.Text);
            var sensorUnit = sensor.SensorDefaultUnitId;

            if (e.IsChecked.GetValueOrDefault())
            {
                // A unit already in a slot changes nothing, so enablement is left as it was.
                if (sensorUnit == _sensorUnit1 || sensorUnit == _sensorUnit2)
                    return;

                if (_sensorUnit1 == null)
                {
                    _sensorUnit1 = sensorUnit;
                }
                else
                {
                    _sensorUnit2 = sensorUnit;
                }

                foreach (var checkBox in _checkBoxes)
                {
                    if (checkBox != changedCheckBox)
                    {
                        if (checkBox.IsChecked == false)
                        {
                            sensor = _sensorInfo.FirstOrDefault(s => s.DisplayName == checkBox.Text);
                            // Once both slots are taken, unchecked boxes stay enabled only when
                            // their unit is in a slot. For example, with slots "A" and "B", an
                            // unchecked "A" sensor stays enabled and a "C" sensor is disabled.
                            checkBox.IsEnabled = (_sensorUnit2 == null ||
                                                  sensor.SensorDefaultUnitId == _sensorUnit1 ||
                                                  sensor.SensorDefaultUnitId == _sensorUnit2);
                        }
                    }
                }
            }
            else
            {
                // Locked units never free their slot.
                if (_lockedSensorUnits.Contains(sensorUnit))
                    return;

                foreach (var checkBox in _checkBoxes)
                {
                    if (checkBox != changedCheckBox)
                    {
                        if (checkBox.IsChecked.GetValueOrDefault())
                        {
                            sensor = _sensorInfo.FirstOrDefault(s => s.DisplayName == checkBox.Text);

                            // Another checked box still uses this unit, so the slot stays taken.
                            if (sensor.SensorDefaultUnitId == sensorUnit)
                                return;
                        }
                    }
                }

                // Frees the matching slot, or slot 2 otherwise. With one slot free, any unit can
                // be chosen again, so every box is enabled.
                if (sensorUnit == _sensorUnit1)
                {
                    _sensorUnit1 = null;
                }
                else
                {
                    _sensorUnit2 = null;
                }

                foreach (var checkBox in _checkBoxes)
                {
                    if (!checkBox.IsEnabled)
                    {
                        checkBox.IsEnabled = true;
                    }
                }
            }
        }

        void Handle_Save(object sender, EventArgs e)
        {
            var sensorInfos = new List<PortSensorInfo>();

            foreach (var checkbox in _checkBoxes)
            {
                // The test is against false, so a box whose IsChecked is null is also counted as
                // selected. The result follows checkbox order, which is the server's list order.
                if (checkbox.IsChecked != false)
                {
                    var sensor = _sensorInfo.FirstOrDefault(s => s.DisplayName == checkbox.Text);
                    sensorInfos.Add(sensor);
                }
            }

            _saveResult.Invoke(sensorInfos);

            Navigation.PopModalAsync();
        }
    }
}
