/*
 * Edits one device's configuration through a WatchDogConfigViewModel and sends it to the server
 * when the user saves. The constructor only hides controls that do not apply to the device type.
 * OnAppearing starts the data load once and shows the busy state. When the view model raises a
 * "ViewModel" property change, the comboboxes are filled from the loaded configuration and from
 * cached model, soil and time-zone data. Each selection handler writes into Configuration and sets
 * IsDirty, and Handle_Save validates the fields in a fixed order before saving and closing the
 * modal page.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using GarveDor.Helpers;
using GarveDor.Models;
using GarveDor.Services;
using GarveDor.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace GarveDor.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class WatchDogConfigPage : ContentPage
    {
        private WatchDogConfigViewModel _viewModel;
        /// <summary>
        /// Stops OnAppearing from loading the data again when the page reappears, for example after
        /// one of the modal pages it pushes is closed.
        /// </summary>
        private bool _Initialized = false;
        private string _serialNumber;
        private string _deviceType;
        /// <summary>
        /// Set by the first model selection the user makes, and never cleared. From then on, later
        /// "ViewModel" refreshes leave the StationPup model list and its selection alone.
        /// </summary>
        private bool _modelChanging = false;
        /// <summary>
        /// The port that was last swiped or tapped. Handle_EditPort reads it to choose which port
        /// to edit.
        /// </summary>
        private PortInfo _swipedItem;
        /// <summary>
        /// Shared by the locate, my-location and set-location handlers. Handle_Locate passes it by
        /// ref to the locator page, and Handle_SetLocation reads it afterwards.
        /// </summary>
        private GeoLocation _deviceLocation;
        private ApiServices _apiServices;
        /// <summary>
        /// The ApiServices instance is created on first use and reused for every later call from
        /// this page.
        /// </summary>
        private ApiServices apiServices => _apiServices ?? (_apiServices = new ApiServices());

        public WatchDogConfigPage(string serialNumber, string deviceType)
        {
            InitializeComponent();
            _serialNumber = serialNumber;
            _deviceType = deviceType;
            BindingContext =  _viewModel = new WatchDogConfigViewModel(serialNumber);
            _viewModel.PropertyChanged += Handle_ViewModelChangedAsync;
            // The &= operator can only turn a control off, so anything hidden in XAML stays
            // hidden. For example, the upload control is hidden for StationPup and for any serial
            // number that begins with "3220".
            LoggingControl.IsVisible &= _deviceType != "SigFoxDevice";
            ModemBatteryType.IsVisible &= _deviceType == "WeatherStation";
            UploadControl.IsVisible &= _deviceType != "StationPup"
                && !_serialNumber.StartsWith("3220", StringComparison.InvariantCulture);
            TimeZoneControls.IsVisible &= _deviceType != "StationPup";
            ModelNum.IsVisible &= _deviceType != "StationPup";
            ModelSelector.IsVisible &= _deviceType == "StationPup";
            BatteryType.IsVisible &= _deviceType == "StationPup";
        }

        async void Handle_ViewModelChangedAsync(object sender, PropertyChangedEventArgs e)
        {
            // Any other property change from the view model is ignored.
            if (e.PropertyName == "ViewModel")
            {
                // Clears the busy state that OnAppearing set before the load started.
                SetBusy(false);
                // A null Configuration is treated as a failed load: the user is alerted and the
                // modal page closes without showing any data.
                if (_viewModel.Configuration == null)
                {
                    await DisplayAlert("Network Error", "The server appears to be inaccessible.", "OK");
                    _ = Navigation.PopModalAsync();
                    return;
                }

                if (_viewModel.Configuration.CustomerEquipment != null)
                {
                    var modelData = await ModelInfo.Instance;
                    var modelMap = modelData.Map;

                    // The single soil-type picker stays hidden unless the model needs a soil type
                    // and has no per-port soil list. Per-port soil types are checked in
                    // Handle_Save against the view model's Ports.
                    SoilTypeControl.IsVisible = false;
                    var modelId = _viewModel.Configuration.CustomerEquipment.CfgModel?.ID;
                    if (modelId != null && modelMap.ContainsKey((int)modelId))
                    {
                        if (modelMap[(int)modelId].NeedsSoilType != 0 && modelMap[(int)modelId].SoilTypePorts.Count == 0)
                        {
                            var soilData = await SoilInfo.Instance;
                            var soilMap = soilData.Map;
                            // The soil map is keyed by the model's NeedsSoilType value. If that
                            // key is missing, the picker stays hidden.
                            if (soilMap.ContainsKey(modelMap[(int)modelId].NeedsSoilType))
                            {
                                var soilList = soilMap[modelMap[(int)modelId].NeedsSoilType];
                                SoilTypeControl.IsVisible = true;
                                SoilType.DataSource = soilList;
                                SoilType.DisplayMemberPath = "Name";
                                SoilType.SelectedValuePath = "Id";
                                // A SoilType of 0 means none has been chosen, so nothing is
                                // preselected. Handle_Save also rejects 0.
                                if (_viewModel.Configuration.WatchDog.SoilType > 0)
                                {
                                    SoilType.SelectedItem = soilList.Find(o => o.Id == _viewModel.Configuration.WatchDog.SoilType);
                                }
                            }
                        }
                    }

                    var intervals = new List<string>();

                    if (_deviceType == "SigFoxDevice")
                    {
                        // SigFox devices get exactly one upload option, chosen by the third
                        // character of the serial number: a '1' there gives "60", anything else
                        // gives "30".
                        if (_serialNumber[2] == '1')
                        {
                            intervals.Add("60");
                        }
                        else
                        {
                            intervals.Add("30");
                        }

                        if (_viewModel.Configuration.CustomerEquipment.SigFoxIds != null && _viewModel.Configuration.CustomerEquipment.SigFoxIds.Count > 0)
                        {
                            var sb = new System.Text.StringBuilder();
                            sb.AppendFormat("Sn: {0} ({1})", _serialNumber, string.Join(", ", _viewModel.Configuration.CustomerEquipment.SigFoxIds));
                            SerialNumber.Text = sb.ToString();
                        }

                        // Only the upload combobox is filled for SigFox. The logging control was
                        // already hidden in the constructor, and Handle_Save skips the
                        // logging-interval check for this type.
                        UploadInterval.DataSource = intervals;
                        UploadInterval.SelectedItem = _viewModel.Configuration.WatchDog.UploadInterval;
                    }
                    else
                    {
                        // Restricted equipment loses "5" and "10" from this list, leaving "15",
                        // "30", "45" and "60".
                        intervals.AddRange(new[] { "5", "10", "15", "30", "45", "60" });

                        if (_viewModel.Configuration.CustomerEquipment.IsRestricted)
                        {
                            intervals.Remove("5");
                            intervals.Remove("10");
                        }

                        // The same list object backs both the logging and the upload comboboxes.
                        LoggingInterval.DataSource = intervals;
                        UploadInterval.DataSource = intervals;
                        if (_viewModel.Configuration.WatchDog != null)
                        {
                            LoggingInterval.SelectedItem = _viewModel.Configuration.WatchDog.IntervalString;
                            UploadInterval.SelectedItem = _viewModel.Configuration.WatchDog.UploadInterval;
                            ModemBattery.DataSource = _viewModel.Configuration.WatchDog.ModemBatteryOptions;
                            ModemBattery.DisplayMemberPath = "Description";
                            ModemBattery.SelectedValuePath = "Id";
                            if (_viewModel.Configuration.WatchDog.ModemBatteryTypeId != null)
                            {
                                ModemBattery.SelectedItem = _viewModel.Configuration.WatchDog.ModemBatteryOptions.Find(b => b.Id == _viewModel.Configuration.WatchDog.ModemBatteryTypeId);
                            }
                        }

                        if (_viewModel.Configuration.Pup != null)
                        {
                            Battery.DataSource = _viewModel.Configuration.Pup.BatteryOptions;
                            Battery.DisplayMemberPath = "Description";
                            Battery.SelectedValuePath = "Id";
                            if (_viewModel.Configuration.Pup.BatteryTypeId != null)
                            {
                                Battery.SelectedItem = _viewModel.Configuration.Pup.BatteryOptions.Find(b => b.Id == _viewModel.Configuration.Pup.BatteryTypeId);
                            }
                        }

                        // Offers only model numbers that are four characters long, start with "2"
                        // but not "2x", and are not pups, sorted by ModelNum. The check on
                        // _modelChanging keeps the list from being rebuilt after the user picks a
                        // model.
                        if (_deviceType == "StationPup" && !_modelChanging)
                        {
                            Model.DataSource = modelMap.Values.Where(m => m.ModelNum.Length == 4 && m.ModelNum.StartsWith("2", StringComparison.InvariantCulture) && !m.ModelNum.StartsWith("2x", StringComparison.InvariantCulture) && !m.IsPup).OrderBy(m => m.ModelNum);
                            Model.DisplayMemberPath = "ModelNum";
                            Model.SelectedValuePath = "ID";
                            // The current model is preselected only if it is in the map and its
                            // number has four characters. Otherwise the selector starts empty.
                            if (_viewModel.Configuration.CustomerEquipment.CfgModel?.ID != null && modelMap.ContainsKey(_viewModel.Configuration.CustomerEquipment.CfgModel.ID) && modelMap[_viewModel.Configuration.CustomerEquipment.CfgModel.ID].ModelNum.Length == 4)
                            {
                                Model.SelectedItem = modelMap[_viewModel.Configuration.CustomerEquipment.CfgModel.ID];
                            }
                        }
                    }

                    if (_deviceType != "StationPup")
                    {
                        // Time zones are read from Settings when they are there. Otherwise they
                        // are fetched once and stored in Settings for later pages. A failed fetch
                        // closes the page the same way a failed load does.
                        var timeZones = Settings.TimeZoneInfo;
                        if (timeZones == null)
                        {
                            timeZones = await apiServices.GetTimeZoneInfoAsync();
                            if (timeZones == null)
                            {
                                await DisplayAlert("Network Error", "The server appears to be inaccessible.", "OK");
                                _ = Navigation.PopModalAsync();
                                return;
                            }

                            Settings.TimeZoneInfo = timeZones;
                        }

                        TimeZone.DataSource = timeZones;
                        TimeZone.DisplayMemberPath = "DisplayName";
                        TimeZone.SelectedValuePath = "Id";
                        // When the configuration has no time zone, nothing is selected, and
                        // Handle_Save will then refuse to save.
                        if (_viewModel.Configuration.WatchDog.TimeZone != null)
                            TimeZone.SelectedItem = timeZones.Find(z => z.Id == _viewModel.Configuration.WatchDog.TimeZone);
                    }
                }
            }
        }

        private void Handle_SoilTypeChanged(object sender, Syncfusion.XForms.ComboBox.SelectionChangedEventArgs e)
        {
            // Clearing the selection leaves the stored soil type unchanged.
            if (SoilType.SelectedValue == null) return;

            var soilType = (SoilItem)SoilType.SelectedItem;
            // Only an id that differs from the stored one marks the page dirty, so selecting the
            // value that is already stored leaves IsDirty as it is.
            if (soilType.Id != _viewModel.Configuration.WatchDog.SoilType)
            {
                _viewModel.IsDirty = true;
                _viewModel.Configuration.WatchDog.SoilType = soilType.Id;
            }
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();
            if (_Initialized) return;
            SetBusy(true);
            // Runs the view model's LoadData through CommandWithAuth on the page content. The busy
            // state set just above is cleared in Handle_ViewModelChangedAsync.
            var cmd = new CommandWithAuth(Content, _viewModel.LoadData, false);
            await cmd.ExecuteAsync();
            // The flag is set only after the command has finished.
            _Initialized = true;
        }

        private void Handle_EditName(object sender, EventArgs e)
        {
            // The current name is passed to the name page, and the edited name comes back through
            // SaveResult into Handle_DeviceNameChanged.
            var page = new DeviceNameModalPage(_viewModel.Configuration.WatchDog.Name, 40);
            page.SaveResult += Handle_DeviceNameChanged;
            _ = Navigation.PushModalAsync(page);
        }

        private void Handle_DeviceNameChanged(object sender, StringResultEventArgs e)
        {
            _viewModel.IsDirty = true;
            _viewModel.Configuration.WatchDog.Name = e.Result;
        }

        private void PortList_SwipeEnded(object sender, Syncfusion.ListView.XForms.SwipeEndedEventArgs e)
        {
            // Remembers the swiped port so that the swipe action, which calls Handle_EditPort,
            // edits the right port.
            _swipedItem = (PortInfo)e.ItemData;
        }

        private void Handle_ItemTapped(object sender, Syncfusion.ListView.XForms.ItemTappedEventArgs e)
        {
            _swipedItem = (PortInfo)e.ItemData;
            // A tap goes through the same edit path as the swipe action. The null arguments are
            // ignored there.
            Handle_EditPort(null, null);
        }

        private void Handle_EditPort(object sender, EventArgs e)
        {
            // A missing model, or a model ID of 0 or 17, counts as no model selected. Handle_Save
            // also rejects an ID of 17.
            if (_viewModel.Configuration.CustomerEquipment.CfgModel == null || _viewModel.Configuration.CustomerEquipment.CfgModel.ID == 0 || _viewModel.Configuration.CustomerEquipment.CfgModel.ID == 17)
            {
                _ = DisplayAlert("No Model", "Please select a model number", "OK");
                return;
            }
            // The view model is passed by ref together with the chosen port's Index and the
            // current model. ResetSwipe closes the open swipe before the page is pushed.
            var page = new PortEditModalPage(ref _viewModel, _swipedItem.Index, _viewModel.Configuration.CustomerEquipment.CfgModel);
            PortList.ResetSwipe(true);
            _ = Navigation.PushModalAsync(page);
        }

        private async void Handle_Save(object sender, EventArgs e)
        {
            // Read-only users are stopped before any validation runs.
            if (Settings.IsReadOnly)
            {
                await DisplayAlert("Permission Denied", "Read-only users cannot device configurations", "OK");
                return;
            }

            // The checks run in this order, and the first one that fails shows an alert and stops
            // the save. StationPup needs a model. Other devices need a time zone, and an upload
            // interval when the upload control is visible. Non-SigFox devices need a logging
            // interval. Every device needs a name. Soil types are checked last.
            if (_deviceType == "StationPup")
            {
                if (_viewModel.Configuration.CustomerEquipment.CfgModel?.ID == null || _viewModel.Configuration.CustomerEquipment.CfgModel?.ID == 17)
                {
                    await DisplayAlert("Incomplete Configuration", "Please select a model number", "OK");
                    return;
                }
            }
            else
            {
                if (string.IsNullOrWhiteSpace(_viewModel.Configuration.WatchDog.TimeZone))
                {
                    await DisplayAlert("Incomplete Configuration", "Time Zone is required", "OK");
                    return;

                }

                if (UploadControl.IsVisible && string.IsNullOrWhiteSpace(_viewModel.Configuration.WatchDog.UploadInterval))
                {
                    await DisplayAlert("Incomplete Configuration", "Please select an upload interval", "OK");
                    return;
                }
            }

            if (_deviceType != "SigFoxDevice" && _viewModel.Configuration.WatchDog.Interval == null)
            {
                await DisplayAlert("Incomplete Configuration", "Please select a logging interval", "OK");
                return;
            }

            if (string.IsNullOrWhiteSpace(_viewModel.Configuration.WatchDog.Name))
            {
                await DisplayAlert("Incomplete Configuration", "Device name should not be empty", "OK");
                return;
            }

            // check for valid Soil Type if required
            var modelData = await ModelInfo.Instance;
            var modelMap = modelData.Map;
            // A model that is missing from the loaded model map is reported as a network problem,
            // and nothing is saved.
            if (_viewModel.Configuration.CustomerEquipment.CfgModel == null || !modelMap.ContainsKey(_viewModel.Configuration.CustomerEquipment.CfgModel.ID))
            {
                await DisplayAlert("Network Error", "There is a network problem preventing these changes being saved", "OK");
                return;
            }

            var modelEntry = modelMap[_viewModel.Configuration.CustomerEquipment.CfgModel.ID];
            // If the model has no per-port list, WatchDog.SoilType must be nonzero. Otherwise each
            // port letter becomes an index into "ABCDEFGHIJKL": "C" gives 2, so
            // Ports[2].SoilTypeId must be nonzero. A letter past the end of Ports fails the check,
            // and a letter that is not in the string gives -1 and is skipped.
            if (modelEntry.NeedsSoilType > 0)
            {
                if (modelEntry.SoilTypePorts == null || modelEntry.SoilTypePorts.Count == 0)
                {
                    if (_viewModel.Configuration.WatchDog.SoilType == 0)
                    {
                        await DisplayAlert("Incomplete Configuration", "Please specifiy a soil type", "OK");
                        return;
                    }
                }
                else
                {
                    foreach (var portLetter in modelEntry.SoilTypePorts)
                    {
                        var i = "ABCDEFGHIJKL".IndexOf(portLetter, StringComparison.Ordinal);
                        if (i >= 0)
                        {
                            if (i >= _viewModel.Ports.Count || _viewModel.Ports[i].SoilTypeId == 0)
                            {
                                await DisplayAlert("Incomplete Configuration", "Please specifiy a soil type (Port " + portLetter + ")", "OK");
                                return;
                            }
                        }
                    }
                }
            }

            // If the save fails, the page stays open with the user's edits. On success, IsDirty is
            // cleared before the page closes, so nothing is left marked as unsaved.
            var cmd = new CommandWithAuth(Content, SaveConfiguration, false);
            var success = await cmd.ExecuteAsync();
            if (!success)
            {
                await DisplayAlert("Error", "This configuration could not be saved.", "OK");
            }
            else
            {
                _viewModel.IsDirty = false;

                _ = Navigation.PopModalAsync();
            }
        }

        private async System.Threading.Tasks.Task<bool> SaveConfiguration()
        {
            // Runs before the API call, so whatever it changes in Configuration is included in
            // what is sent.
            _viewModel.SyncConfiguration();

            return await apiServices.SaveConfiguration(_serialNumber, _viewModel.Configuration);
        }

        private void Handle_ModelChanged(object sender, Syncfusion.XForms.ComboBox.SelectionChangedEventArgs e)
        {
            // A null selection, or the model that is already set, changes nothing.
            if (Model.SelectedItem != null)
            {
                var newModel = (ModelData)Model.SelectedItem;
                if (_viewModel.Configuration.CustomerEquipment.CfgModel?.ID != newModel.ID)
                {
                    _modelChanging = true;
                    // CfgModel is created when it is missing so that the ID and ModelNum can be
                    // copied into it.
                    if (_viewModel.Configuration.CustomerEquipment.CfgModel == null)
                        _viewModel.Configuration.CustomerEquipment.CfgModel = new Models.DeviceConfiguration.CfgModel();
                    _viewModel.Configuration.CustomerEquipment.CfgModel.ID = newModel.ID;
                    _viewModel.Configuration.CustomerEquipment.CfgModel.ModelNum = newModel.ModelNum;
                    // ChangeModelAsync is not awaited, so IsDirty is set while it is still
                    // running.
                    _viewModel.ChangeModelAsync(_viewModel.Configuration.CustomerEquipment.CfgModel);
                    _viewModel.IsDirty = true;
                }
            }
        }

        private async void Handle_Cancel(object sender, EventArgs e)
        {
            if (_viewModel.IsDirty)
            {
                // DisplayAlert returns true for its accept button, which here is labelled "No". So
                // true means the user wants to stay on the page and keep the unsaved changes.
                if (await DisplayAlert("Are you sure?", "You have unsaved changes.  Are you sure?", "No", "Yes"))
                    return;
            }
            _ = Navigation.PopModalAsync();
        }

        private async void Handle_Locate(object sender, EventArgs e)
        {
            // The locator starts from the stored coordinates. It receives _deviceLocation by ref,
            // and its SaveResult event runs Handle_SetLocation to apply the result.
            _deviceLocation = new GeoLocation() { Latitude = _viewModel.Configuration.WatchDog.Latitude, Longitude = _viewModel.Configuration.WatchDog.Longitude };
            var page = new DeviceLocatorModalPage(ref _deviceLocation, _viewModel.Configuration.CustomerEquipment.ProductShortDesc);
            page.SaveResult += Handle_SetLocation;
            await Navigation.PushModalAsync(page);
        }

        private async void Handle_MyLocation(object sender, EventArgs e)
        {
            SetBusy(true);
            var location = await Utility.GetLocationAsync();
            // A null latitude means the location lookup failed, so the busy state is cleared here.
            // On success the busy state stays on until Handle_SetLocation clears it.
            if (location.Latitude == null)
            {
                SetBusy(false);
                await DisplayAlert("Locate Error", "Can't get current location.", "OK");
                return;
            }

            _deviceLocation = location;
            Handle_SetLocation(null, null);
        }

        private async void Handle_SetLocation(object sender, EventArgs e)
        {
            // The page is marked dirty and the coordinates are stored even if the altitude lookup
            // fails. In that case Altitude is set to null and the user is alerted.
            _viewModel.IsDirty = true;
            SetBusy(true);
            var elevation = await apiServices.GetAltitudeAsync(_deviceLocation);
            SetBusy(false);
            _viewModel.Configuration.WatchDog.Latitude = _deviceLocation.Latitude;
            _viewModel.Configuration.WatchDog.Longitude = _deviceLocation.Longitude;
            // The altitude is cast to int before it is stored as text, so any fractional part is
            // dropped.
            _viewModel.Configuration.WatchDog.Altitude = (elevation == null) ? null : ((int)elevation).ToString();

            if (elevation == null)
            {
                await DisplayAlert("Locate Error", "Can't get altitude for this location.", "OK");
                return;
            }
        }

        private void Handle_SetLoggingInterval(object sender, Syncfusion.XForms.ComboBox.SelectionChangedEventArgs e)
        {
            // The selected value is compared as a string with IntervalString, and only a change
            // marks the page dirty.
            var interval = LoggingInterval.SelectedValue.ToString();
            if (interval != _viewModel.Configuration.WatchDog.IntervalString)
            {
                _viewModel.IsDirty = true;
                _viewModel.Configuration.WatchDog.IntervalString = interval;
            }
        }

        private void Handle_SetUploadInterval(object sender, Syncfusion.XForms.ComboBox.SelectionChangedEventArgs e)
        {
            // Only a different upload interval marks the page dirty.
            var uploadInterval = UploadInterval.SelectedValue.ToString();
            if (uploadInterval != _viewModel.Configuration.WatchDog.UploadInterval)
            {
                _viewModel.IsDirty = true;
                _viewModel.Configuration.WatchDog.UploadInterval = uploadInterval;
            }
        }

        private void Handle_ModemBatteryType(object sender, Syncfusion.XForms.ComboBox.SelectionChangedEventArgs e)
        {
            if (ModemBattery.SelectedValue == null) return;
            // A cleared selection is ignored. Otherwise the option's Id is compared with the
            // stored ModemBatteryTypeId.
            var batteryOption = (Models.DeviceConfiguration.BatteryOption)ModemBattery.SelectedItem;
            if (batteryOption.Id != _viewModel.Configuration.WatchDog.ModemBatteryTypeId)
            {
                _viewModel.IsDirty = true;
                _viewModel.Configuration.WatchDog.ModemBatteryTypeId = batteryOption.Id;
            }
        }

        private void Handle_BatteryType(object sender, Syncfusion.XForms.ComboBox.SelectionChangedEventArgs e)
        {
            if (Battery.SelectedValue == null) return;
            var batteryOption = (Models.DeviceConfiguration.BatteryOption)Battery.SelectedItem;
            // Writes to Pup.BatteryTypeId, which is used only by the StationPup battery selector.
            if (batteryOption.Id != _viewModel.Configuration.Pup.BatteryTypeId)
            {
                _viewModel.IsDirty = true;
                _viewModel.Configuration.Pup.BatteryTypeId = batteryOption.Id;
            }
        }

        private void Handle_TimeZone(object sender, Syncfusion.XForms.ComboBox.SelectionChangedEventArgs e)
        {
            if (TimeZone.SelectedItem == null) return;
            Models.TimeZoneInfo zone = (Models.TimeZoneInfo)TimeZone.SelectedItem;
            // Picking a new zone sets the DST switch to match it, and disables the switch for
            // zones without DST. Setting IsToggled can raise Handle_DstChanged, which writes the
            // same SupportsDst value that the next assignment then stores again.
            if (zone.Id != _viewModel.Configuration.WatchDog.TimeZone)
            {
                _viewModel.IsDirty = true;
                _viewModel.Configuration.WatchDog.TimeZone = zone.Id;
                Dst.IsToggled = zone.SupportsDst;
                Dst.IsEnabled = zone.SupportsDst;
                _viewModel.Configuration.WatchDog.DstEnabled = zone.SupportsDst;
            };
        }

        private void Handle_DstChanged(object sender, ToggledEventArgs e)
        {
            // Only a change from the stored value marks the page dirty, so switching back to the
            // stored value keeps IsDirty as it was.
            if (e.Value != _viewModel.Configuration.WatchDog.DstEnabled)
            {
                _viewModel.IsDirty = true;
                _viewModel.Configuration.WatchDog.DstEnabled = e.Value;
            }
        }

        private void SetBusy(bool isBusy)
        {
            // While busy, the indicator is shown and both Save and the tab view are disabled, so
            // the configuration cannot be edited or saved while a load or altitude lookup is
            // running.
            BusyIndicator.IsBusy = isBusy;
            BusyIndicator.IsVisible = isBusy;
            SaveBtn.IsEnabled = !isBusy;
            TabView.IsEnabled = !isBusy;
        }
    }
}
