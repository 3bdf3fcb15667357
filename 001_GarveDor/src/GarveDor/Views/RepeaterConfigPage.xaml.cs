/*
 * Edits a repeater's configuration in a modal page. The constructor binds a PupConfigViewModel for
 * the serial number, and OnAppearing starts its load once. Handle_ViewModelChanged then fills the
 * battery picker when the view model reports "ViewModel". The name modal, the locator modal, the
 * current position and the battery picker each write straight into Configuration.Pup and set
 * IsDirty. Handle_Save checks permission and the name, then syncs and sends the configuration, and
 * Handle_Cancel asks before discarding dirty changes.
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
using Plugin.Settings.Abstractions;
using SelectionChangedEventArgs = Syncfusion.XForms.ComboBox.SelectionChangedEventArgs;

namespace GarveDor.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class RepeaterConfigPage : ContentPage
    {
        private PupConfigViewModel _viewModel;
        private bool _Initialized = false;
        private readonly string _serialNumber;
        /// <summary>
        /// Carries a picked location from the locator modal or the current position to
        /// Handle_SetLocation, which reads it to fill latitude, longitude and altitude.
        /// </summary>
        private GeoLocation _deviceLocation;
        private ApiServices _apiServices;
        private ApiServices apiServices => _apiServices ?? (_apiServices = new ApiServices());

        public RepeaterConfigPage(string serialNumber)
        {
            InitializeComponent();

            _serialNumber = serialNumber;
            BindingContext = _viewModel = new PupConfigViewModel(serialNumber);
            _viewModel.PropertyChanged += Handle_ViewModelChanged;
        }

        private async void Handle_ViewModelChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only a change named "ViewModel" is acted on, and any other property name returns at
            // once.
            if (e.PropertyName != "ViewModel")
                return;

            // Busy is cleared whatever the outcome, so an alert or an early return below does not
            // leave the form disabled.
            SetBusy(false);

            // A null Configuration is treated as a failed load, so the user is told and the modal
            // closes because there is nothing to edit.
            if (_viewModel.Configuration == null)
            {
                await DisplayAlert("Network Error", "The server appears to be inaccessible.", "OK");
                Navigation.PopModalAsync();
                return;
            }

            if (_viewModel.Configuration?.CustomerEquipment == null || _viewModel.Configuration.Pup == null)
                return;

            Battery.DataSource = _viewModel.Configuration.Pup.BatteryOptions;
            Battery.DisplayMemberPath = nameof(BatteryOption.Description);
            Battery.SelectedValuePath = nameof(BatteryOption.Id);

            // If no option has the stored id, Find gives null and nothing is preselected.
            // Handle_Battery marks an edit only when the id differs, so showing the stored value
            // here is not counted as a change.
            if (_viewModel.Configuration.Pup.BatteryTypeId.HasValue)
                Battery.SelectedItem = _viewModel.Configuration.Pup.BatteryOptions.Find(b => b.Id == _viewModel.Configuration.Pup.BatteryTypeId);
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Without this guard, each return to the page would add the inset to the header again
            // and reload the data. For example, a 44-point inset would make the header 44 points
            // taller on every appearance.
            if (_Initialized) return;

            // add padding for iOS safe area
            var safeArea = On<Xamarin.Forms.PlatformConfiguration.iOS>().SafeAreaInsets();
            Header.HeightRequest += safeArea.Top;

            SetBusy(true);

            var cmd = new Helpers.CommandWithAuth(Content, _viewModel.LoadData, false);
            cmd.ExecuteAsync();

            _Initialized = true;
        }

        private void Handle_EditName(object sender, EventArgs e)
        {
            var modal = new DeviceNameModalPage(_viewModel.Configuration.Pup.Name, 30);
            modal.SaveResult += Handle_DeviceNameChanged;
            Navigation.PushModalAsync(modal);
        }

        private void Handle_DeviceNameChanged(object sender, StringResultEventArgs e)
        {
            _viewModel.IsDirty = true;
            _viewModel.Configuration.Pup.Name = e.Result;
        }

        private async void Handle_Save(object sender, EventArgs e)
        {
            if (Settings.IsReadOnly)
            {
                await DisplayAlert("Permission Denied", "Read-only users cannot save device configurations", "OK");
                return;
            }

            if (String.IsNullOrWhiteSpace(_viewModel.Configuration.Pup.Name))
            {
                await DisplayAlert("Incomplete Configuration", "Device name should not be empty", "OK");
                return;
            }

            var cmd = new Helpers.CommandWithAuth(Content, SaveConfiguration, false);
            // A false result keeps the page open and still dirty. Only a successful save clears
            // IsDirty and closes the page.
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
            // Awaited first, so whatever SyncConfiguration changes on Configuration is in place
            // before it is sent under this page's serial number.
            await _viewModel.SyncConfiguration();
            return await apiServices.SaveConfiguration(_serialNumber, _viewModel.Configuration);
        }

        private async void Handle_Cancel(object sender, EventArgs e)
        {
            // The accept button is labelled "No", so DisplayAlert returns true when the user wants
            // to stay. With unsaved changes, "No" keeps the page and "Yes" closes it, and a clean
            // page closes without asking.
            if (_viewModel.IsDirty && await DisplayAlert("Are you sure?", "You have unsaved changes.  Are you sure?", "No", "Yes"))
                return;

            Navigation.PopModalAsync();
        }

        private async void Handle_Locate(object sender, EventArgs e)
        {
            _deviceLocation = new GeoLocation { Latitude = _viewModel.Configuration.Pup.Latitude, Longitude = _viewModel.Configuration.Pup.Longitude };
            // The field is passed by ref, so the modal constructor can write into it, and
            // Handle_SetLocation reads that field when SaveResult fires.
            var modal = new DeviceLocatorModalPage(ref _deviceLocation, _viewModel.Configuration.CustomerEquipment.ProductShortDesc);
            modal.SaveResult += Handle_SetLocation;
            await Navigation.PushModalAsync(modal);
        }

        private async void Handle_MyLocation(object sender, EventArgs e)
        {
            SetBusy(true);
            var currentPosition = await Helpers.Utility.GetLocationAsync();
            if (currentPosition.Latitude == null)
            {
                SetBusy(false);
                await DisplayAlert("Locate Error", "Can't get current location.", "OK");
                return;
            }

            _deviceLocation = currentPosition;
            // Called directly with null arguments, which it does not use. The busy state set above
            // stays on until its altitude lookup ends.
            Handle_SetLocation(null, null);
        }

        private async void Handle_SetLocation(object sender, EventArgs e)
        {
            _viewModel.IsDirty = true;

            SetBusy(true);
            var altitude = await apiServices.GetAltitudeAsync(_deviceLocation);
            SetBusy(false);

            _viewModel.Configuration.Pup.Latitude = _deviceLocation.Latitude;
            _viewModel.Configuration.Pup.Longitude = _deviceLocation.Longitude;
            // Latitude and longitude are stored in every case. The altitude is cast to int and
            // kept as text, so a fractional 123.7 would be stored as "123", and a failed lookup
            // stores null.
            _viewModel.Configuration.Pup.Altitude = (altitude == null) ? null : ((int)altitude).ToString();

            if (altitude == null)
                await DisplayAlert("Locate Error", "Can't get altitude for this location.", "OK");
        }

        private void Handle_Battery(object sender, SelectionChangedEventArgs e)
        {
            if (Battery.SelectedValue == null)
                return;

            var value = ((BatteryOption)Battery.SelectedItem);
            if (value.Id != _viewModel.Configuration.Pup.BatteryTypeId)
            {
                _viewModel.IsDirty = true;
                _viewModel.Configuration.Pup.BatteryTypeId = value.Id;
            }
        }

        /// <summary>
        /// Shows the indicator and disables the save button and form together, so edits and saves
        /// are blocked while a request runs.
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
