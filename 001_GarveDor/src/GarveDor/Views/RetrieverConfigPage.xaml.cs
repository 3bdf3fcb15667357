/*
 * Edits a retriever's configuration in a modal page, following the same load, edit and save flow
 * as the repeater page with more fields. When the RetrieverConfigViewModel reports "ViewModel",
 * Handle_ViewModelChangedAsync fills four pickers: upload interval, modem battery, retriever
 * battery and time zone. The time zones come from the Settings cache or, failing that, from the
 * API, and are then cached. Each picker handler and the DST switch writes into
 * Configuration.Retriever and sets IsDirty only when the value really changes. Handle_Save
 * validates time zone, name and, for non-Valnetra retrievers, upload interval before sending the
 * configuration.
 */
using Syncfusion.XForms.ComboBox;
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using GarveDor.ViewModels;
using GarveDor.Services;
using GarveDor.Models;
using GarveDor.Helpers;
using System.ComponentModel;
using static GarveDor.Models.DeviceConfiguration;
using System.Collections.Generic;
using Plugin.Settings.Abstractions;
using SelectionChangedEventArgs = Syncfusion.XForms.ComboBox.SelectionChangedEventArgs;
using TimeZoneInfo = GarveDor.Models.TimeZoneInfo;

namespace GarveDor.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class RetrieverConfigPage : ContentPage
    {
        /// <summary>
        /// Shared by every handler, whose edits change its Configuration.Retriever in place; that
        /// same object is what SaveConfiguration sends.
        /// </summary>
        private RetrieverConfigViewModel _viewModel;
        private bool _Initialized = false;
        private readonly string _serialNumber;
        /// <summary>
        /// Holds a picked location until Handle_SetLocation reads it.
        /// </summary>
        private GeoLocation _deviceLocation;
        private ApiServices _apiServices;
        /// <summary>
        /// Creates the ApiServices instance on first use and reuses it afterwards.
        /// </summary>
        private ApiServices apiServices => _apiServices ?? (_apiServices = new ApiServices());

        public RetrieverConfigPage(string serialNumber)
        {
            InitializeComponent();

            _serialNumber = serialNumber;
            BindingContext = _viewModel = new RetrieverConfigViewModel(serialNumber);
            _viewModel.PropertyChanged += Handle_ViewModelChangedAsync;
        }

        private async void Handle_ViewModelChangedAsync(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != "ViewModel")
                return;

            // Cleared first so that neither the alerts nor the early returns below leave the form
            // disabled.
            SetBusy(false);

            // A null Configuration means the load failed, so the user is told and the modal
            // closes.
            if (_viewModel.Configuration == null)
            {
                await DisplayAlert("Network Error", "The server appears to be inaccessible.", "OK");
                Navigation.PopModalAsync();
                return;
            }

            // Intervals are kept as strings because they are compared with the string
            // Retriever.UploadInterval in Handle_SetUploadInterval and on save.
            var uploadInterval = new List<string> { "5", "10", "15", "30", "45", "60" };
            if (_viewModel.Configuration == null || _viewModel.Configuration?.CustomerEquipment == null || _viewModel.Configuration.Retriever == null)
                return;

            # region Upload Interval
            // Restricted equipment loses the two shortest choices, leaving "15", "30", "45" and
            // "60".
            if (_viewModel.Configuration.CustomerEquipment.IsRestricted)
            {
                uploadInterval.Remove("5");
                uploadInterval.Remove("10");
            }

            UploadInterval.DataSource = uploadInterval;
            // Preselects the stored interval by string value.
            UploadInterval.SelectedItem = _viewModel.Configuration.Retriever.UploadInterval;

            #endregion Upload Interval
            #region Modem Battery

            ModemBattery.DataSource = _viewModel.Configuration.Retriever.ModemBatteryOptions;
            ModemBattery.DisplayMemberPath = nameof(BatteryOption.Description);
            ModemBattery.SelectedValuePath = nameof(BatteryOption.Id);

            // Preselects by matching the stored id, and Find gives null when no option has it. The
            // battery handlers compare ids before marking an edit, so showing the stored value is
            // not counted as a change.
            if (_viewModel.Configuration.Retriever.ModemBatteryTypeId.HasValue)
                ModemBattery.SelectedItem = _viewModel.Configuration.Retriever.ModemBatteryOptions.Find(b => b.Id == _viewModel.Configuration.Retriever.ModemBatteryTypeId);

            #endregion Modem Battery
            #region Retriever Battery

            RetrieverBattery.DataSource = _viewModel.Configuration.Retriever.RetrieverBatteryOptions;
            RetrieverBattery.DisplayMemberPath = nameof(BatteryOption.Description);
            RetrieverBattery.SelectedValuePath = nameof(BatteryOption.Id);

            if (_viewModel.Configuration.Retriever.RetrieverBatteryTypeId.HasValue)
                RetrieverBattery.SelectedItem = _viewModel.Configuration.Retriever.RetrieverBatteryOptions.Find(b => b.Id == _viewModel.Configuration.Retriever.RetrieverBatteryTypeId);

            #endregion Retriever Battery
            #region Time Zone

            // The time-zone list is read from Settings first so that only the first page to need
            // it makes the request.
            var timeZones = Settings.TimeZoneInfo;
            if (timeZones == null)
            {
                timeZones = await apiServices.GetTimeZoneInfoAsync();
                // Without time zones the page cannot satisfy the save rule that a time zone is
                // required, so a failed fetch closes the modal just like a failed load.
                if (timeZones == null)
                {
                    await DisplayAlert("Network Error", "The server appears to be inaccessible.", "OK");
                    Navigation.PopModalAsync();
                    return;
                }
                // Cached only after a non-null result, so a failure leaves the next opening to try
                // the API again.
                Settings.TimeZoneInfo = timeZones;
            }

            TimeZone.DataSource = timeZones;
            TimeZone.DisplayMemberPath = nameof(TimeZoneInfo.DisplayName);
            TimeZone.SelectedValuePath = nameof(TimeZoneInfo.Id);
            // A stored id with no matching zone leaves the picker empty, and Handle_Save will then
            // refuse to save until one is chosen.
            if (_viewModel.Configuration.Retriever.TimeZone != null)
                TimeZone.SelectedItem = timeZones.Find(z => z.Id == _viewModel.Configuration.Retriever.TimeZone);

            #endregion Time Zone
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();
            // Runs once per page instance, so the safe-area inset is not added to the header again
            // and the data is not reloaded on later appearances.
            if (_Initialized) return;

            // add padding for iOS safe area
            var safeArea = On<Xamarin.Forms.PlatformConfiguration.iOS>().SafeAreaInsets();
            Header.HeightRequest += safeArea.Top;

            SetBusy(true);

            var cmd = new Helpers.CommandWithAuth(Content, _viewModel.LoadData, false);
            // Awaited here, so _Initialized is set only after the load command returns.
            await cmd.ExecuteAsync();

            _Initialized = true;
        }

        private void Handle_EditName(object sender, EventArgs e)
        {
            // Opens the name editor with the current name, and Handle_DeviceNameChanged receives
            // the new text through SaveResult.
            var modal = new DeviceNameModalPage(_viewModel.Configuration.Retriever.Name, 30);
            modal.SaveResult += Handle_DeviceNameChanged;
            Navigation.PushModalAsync(modal);
        }

        private void Handle_DeviceNameChanged(object sender, StringResultEventArgs e)
        {
            _viewModel.IsDirty = true;
            _viewModel.Configuration.Retriever.Name = e.Result;
        }

        private async void Handle_Save(object sender, EventArgs e)
        {
            // Checks run in order and the first failing one shows its alert and stops. For
            // example, a missing time zone is reported even when the name is also empty.
            if (Settings.IsReadOnly)
            {
                await DisplayAlert("Permission Denied", "Read-only users cannot save device configurations", "OK");
                return;
            }

            if (String.IsNullOrWhiteSpace(_viewModel.Configuration.Retriever.TimeZone))
            {
                await DisplayAlert("Incomplete Configuration", "Time Zone is required", "OK");
                return;
            }

            if (String.IsNullOrWhiteSpace(_viewModel.Configuration.Retriever.Name))
            {
                await DisplayAlert("Incomplete Configuration", "Device name should not be empty", "OK");
                return;
            }

            // The upload interval is required only when IsValnetraRetriever is false.
            if (!_viewModel.IsValnetraRetriever && String.IsNullOrWhiteSpace(_viewModel.Configuration.Retriever.UploadInterval))
            {
                await DisplayAlert("Incomplete Configuration", "Please select an upload interval", "OK");
                return;
            }

            var cmd = new Helpers.CommandWithAuth(Content, SaveConfiguration, false);
            // A false result keeps the page open and dirty, and only success clears IsDirty and
            // closes it.
            if (!await cmd.ExecuteAsync())
            {
                await DisplayAlert("Error", "This configuration could not be saved.", "OK");
                return;
            }

            _viewModel.IsDirty = false;
            Navigation.PopModalAsync();
        }

        private async Task<bool> SaveConfiguration()
        {
            // SyncConfiguration is called, then Configuration is sent under this page's serial
            // number. The bool returned is what Handle_Save checks.
            _viewModel.SyncConfiguration();
            return await apiServices.SaveConfiguration(_serialNumber, _viewModel.Configuration);
        }

        private async void Handle_Cancel(object sender, EventArgs e)
        {
            // "No" is the accept button, so true means stay. A dirty page closes only on "Yes",
            // and a clean page closes at once.
            if (_viewModel.IsDirty && await DisplayAlert("Are you sure?", "You have unsaved changes.  Are you sure?", "No", "Yes"))
                return;

            Navigation.PopModalAsync();
        }

        private async void Handle_Locate(object sender, EventArgs e)
        {
            _deviceLocation = new GeoLocation { Latitude = _viewModel.Configuration.Retriever.Latitude, Longitude = _viewModel.Configuration.Retriever.Longitude };
            // Passed by ref so the modal constructor can write into the field that
            // Handle_SetLocation later reads.
            var modal = new DeviceLocatorModalPage(ref _deviceLocation, _viewModel.Configuration.CustomerEquipment.ProductShortDesc);
            modal.SaveResult += Handle_SetLocation;
            await Navigation.PushModalAsync(modal);
        }

        private async void Handle_MyLocation(object sender, EventArgs e)
        {
            SetBusy(true);
            var currentPosition = await Helpers.Utility.GetLocationAsync();
            // A null latitude means no position was found. Busy is cleared here because
            // Handle_SetLocation, which would clear it, is not reached.
            if (currentPosition.Latitude == null)
            {
                SetBusy(false);
                await DisplayAlert("Locate Error", "Can't get current location.", "OK");
                return;
            }

            _deviceLocation = currentPosition;
            // Called directly with unused null arguments, and busy stays on through its altitude
            // lookup.
            Handle_SetLocation(null, null);
        }

        private async void Handle_SetLocation(object sender, EventArgs e)
        {
            // Marked dirty before the lookup, so the new coordinates count as an edit even if the
            // altitude cannot be found.
            _viewModel.IsDirty = true;

            SetBusy(true);
            var altitude = await apiServices.GetAltitudeAsync(_deviceLocation);
            SetBusy(false);

            _viewModel.Configuration.Retriever.Latitude = _deviceLocation.Latitude;
            _viewModel.Configuration.Retriever.Longitude = _deviceLocation.Longitude;
            // The altitude is cast to int and stored as text, so a fractional 123.7 would become
            // "123", and a failed lookup stores null while the coordinates are still saved.
            _viewModel.Configuration.Retriever.Altitude = (altitude == null) ? null : ((int)altitude).ToString();

            if (altitude == null)
                await DisplayAlert("Locate Error", "Can't get altitude for this location.", "OK");
        }

        private void Handle_SetUploadInterval(object sender, SelectionChangedEventArgs e)
        {
            if (UploadInterval.SelectedValue == null)
                return;

            // The selected value is turned into a string so it can be compared with the stored
            // interval, and an unchanged choice does not mark the page dirty.
            var selected = UploadInterval.SelectedValue.ToString();
            if (selected != _viewModel.Configuration.Retriever.UploadInterval)
            {
                _viewModel.IsDirty = true;
                _viewModel.Configuration.Retriever.UploadInterval = selected;
            }
        }

        private void Handle_ModemBattery(object sender, SelectionChangedEventArgs e)
        {
            if (ModemBattery.SelectedValue == null)
                return;

            var value = ((BatteryOption)ModemBattery.SelectedItem);
            if (value.Id != _viewModel.Configuration.Retriever.ModemBatteryTypeId)
            {
                _viewModel.IsDirty = true;
                _viewModel.Configuration.Retriever.ModemBatteryTypeId = value.Id;
            }
        }

        private void Handle_RetrieverBattery(object sender, SelectionChangedEventArgs e)
        {
            if (RetrieverBattery.SelectedValue == null)
                return;

            var value = ((BatteryOption)RetrieverBattery.SelectedItem);
            if (value.Id != _viewModel.Configuration.Retriever.RetrieverBatteryTypeId)
            {
                _viewModel.IsDirty = true;
                _viewModel.Configuration.Retriever.RetrieverBatteryTypeId = value.Id;
            }
        }

        private void Handle_TimeZone(object sender, SelectionChangedEventArgs e)
        {
            if (TimeZone.SelectedItem == null)
                return;

            var zone = (TimeZoneInfo)TimeZone.SelectedItem;
            if (zone.Id != _viewModel.Configuration.Retriever.TimeZone)
            {
                _viewModel.IsDirty = true;
                _viewModel.Configuration.Retriever.TimeZone = zone.Id;
                // Choosing a zone resets DST to whether that zone supports it. DstEnabled is set
                // before the switch, so if the toggle reaches Handle_DstChanged the values already
                // match and no further change is recorded.
                _viewModel.Configuration.Retriever.DstEnabled = zone.SupportsDst;
                Dst.IsToggled = zone.SupportsDst;
                // For a zone without DST the switch is turned off and locked, so DST cannot be
                // enabled for it.
                Dst.IsEnabled = zone.SupportsDst;
            }
        }

        private void Handle_DstChanged(object sender, ToggledEventArgs e)
        {
            // Only a real change is recorded, so setting the switch to its current value leaves
            // IsDirty untouched.
            if (e.Value != _viewModel.Configuration.Retriever.DstEnabled)
            {
                _viewModel.IsDirty = true;
                _viewModel.Configuration.Retriever.DstEnabled = e.Value;
            }
        }

        /// <summary>
        /// Shows the indicator and disables the save button and form together while busy.
        /// </summary>
        private void SetBusy(bool isBusy)
        {
            BusyIndicator.IsBusy = isBusy;
            BusyIndicator.IsVisible = isBusy;
            SaveBtn.IsEnabled = !isBusy;
            MainForm.IsEnabled = !isBusy;
        }
    }
}
