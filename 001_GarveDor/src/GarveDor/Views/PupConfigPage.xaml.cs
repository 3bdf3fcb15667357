/*
 * A Xamarin.Forms page for editing one device's configuration, loaded through PupConfigViewModel
 * and saved through ApiServices. The constructor makes the view model the binding context and
 * subscribes to its PropertyChanged. OnAppearing runs LoadData once, and a "ViewModel" change then
 * fills the interval, battery and time zone pickers from Configuration.Pup. Each edit handler
 * writes into that shared Configuration and sets IsDirty. Save validates the data, checks the
 * alert sensor count from SyncConfiguration against the channel limit, asks for confirmation,
 * posts and closes the modal; Cancel asks for confirmation only when IsDirty is set.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using Syncfusion.ListView.XForms;
using Syncfusion.XForms.ComboBox;
using GarveDor.ViewModels;
using GarveDor.Models;
using static GarveDor.Models.DeviceConfiguration;
using GarveDor.Services;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using static GarveDor.Helpers.Globals;
using Settings = GarveDor.Helpers.Settings;
using TimeZoneInfo = GarveDor.Models.TimeZoneInfo;
using Utility = GarveDor.Helpers.Utility;
using CommandWithAuth = GarveDor.Helpers.CommandWithAuth;
using Command = GarveDor.Helpers.CommandWithAuth.Command;
using ItemTappedEventArgs = Syncfusion.ListView.XForms.ItemTappedEventArgs;
using SwipeEndedEventArgs = Syncfusion.ListView.XForms.SwipeEndedEventArgs;
using SelectionChangedEventArgs = Syncfusion.XForms.ComboBox.SelectionChangedEventArgs;

namespace GarveDor.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PupConfigPage : ContentPage
    {
        /// <summary>
        /// Every handler reads and writes _viewModel.Configuration, so this object is the page's
        /// single copy of the edited data.
        /// </summary>
        private readonly PupConfigViewModel _viewModel;
        /// <summary>
        /// Set after the first load so that later appearances of the page, such as returning from a
        /// pushed modal, do not reload and overwrite unsaved edits.
        /// </summary>
        private bool _Initialized;
        private readonly string _serialNumber;
        private readonly string _deviceType;

        /// <summary>
        /// The port picked by a swipe or a tap; Handle_EditPort passes it by ref to the port
        /// editor.
        /// </summary>
        private PortInfo _swipedItem;

        /// <summary>
        /// Shared by the locate handlers: it is filled from the Pup or from the phone, then
        /// Handle_SetLocation copies it into the configuration.
        /// </summary>
        private GeoLocation _deviceLocation;

        private ApiServices _apiServices;
        /// <summary>
        /// Created on first use and reused after that.
        /// </summary>
        private ApiServices apiServices => _apiServices ?? (_apiServices = new ApiServices());

        public PupConfigPage(string serialNumber, string deviceType)
        {
            InitializeComponent();

            _serialNumber = serialNumber;
            _deviceType = deviceType;
            BindingContext = _viewModel = new PupConfigViewModel(serialNumber);
            // Loading results arrive only through this event, which Handle_ViewModelChanged turns
            // into picker contents.
            _viewModel.PropertyChanged += Handle_ViewModelChanged;
        }

        private async void Handle_ViewModelChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only the "ViewModel" property name means a load has finished; every other change is
            // ignored.
            if (e.PropertyName != "ViewModel")
            {
                return;
            }

            // Clears the busy state set in OnAppearing, whether or not the load succeeded.
            SetBusy(false);

            // A null Configuration is treated as a failed load: the user is told, and the modal
            // closes without being awaited.
            if (_viewModel.Configuration == null)
            {
                await DisplayAlert("Network Error", "The server appears to be inaccessible.", "OK");
                Navigation.PopModalAsync();
                return;
            }

            // 5, 10 min reporting not allowed for restricted users
            var loggingIntervals = new List<string>(new[] { "5", "10", "15", "30", "45", "60" });

            // Configuration was already checked above, so this return is for a missing
            // CustomerEquipment or Pup; the pickers are then left empty with no alert.
            if (_viewModel.Configuration == null 
                || _viewModel.Configuration.CustomerEquipment == null 
                || _viewModel.Configuration.Pup == null) return;

            if (_viewModel.Configuration.CustomerEquipment.IsRestricted)
            {
                loggingIntervals.Remove("5");
                loggingIntervals.Remove("10");
            }
            // The list holds strings, so the stored int is converted with ToString to match an
            // entry, e.g. 15 becomes "15".
            LoggingInterval.DataSource = loggingIntervals;
            LoggingInterval.SelectedItem = _viewModel.Configuration.Pup.ReportingInterval.ToString();

            if (_viewModel.Configuration.CustomerEquipment.CfgModel.NeedsUploadInterval)
            {
                // The upload picker shares the same list, so restricted users lose the 5 and 10
                // options here too.
                UploadInterval.DataSource = loggingIntervals;
                UploadInterval.SelectedItem = _viewModel.Configuration.Pup.UploadInterval.ToString();
            }

            Battery.DataSource = _viewModel.Configuration.Pup.BatteryOptions;
            Battery.DisplayMemberPath = "Description";
            Battery.SelectedValuePath = "Id";
            // Preselects a battery only when an id is stored; the matching option is looked up by
            // Id.
            if (_viewModel.Configuration.Pup.BatteryTypeId != null)
            {
                Battery.SelectedItem = _viewModel.Configuration.Pup.BatteryOptions.Find(b => b.Id == _viewModel.Configuration.Pup.BatteryTypeId);
            }

            if (_viewModel.Configuration.CustomerEquipment.CfgModel.NeedsTimeZone)
            {
                // Time zones are cached in Settings and fetched from the server only when that
                // cache is empty; a successful fetch is stored for later use.
                var timeZones = Settings.TimeZoneInfo;
                if (timeZones == null)
                {
                    timeZones = await apiServices.GetTimeZoneInfoAsync();
                    // A failed fetch is handled like a failed configuration load: an alert, then
                    // the modal closes.
                    if (timeZones == null)
                    {
                        await DisplayAlert("Network Error", "The server appears to be inaccessible.", "OK");
                        Navigation.PopModalAsync();
                        return;
                    }
                    Settings.TimeZoneInfo = timeZones;
                }

                TimeZone.DataSource = timeZones;
                TimeZone.DisplayMemberPath = "DisplayName";
                TimeZone.SelectedValuePath = "Id";
                if (_viewModel.Configuration.Pup.TimeZone != null)
                {
                    TimeZone.SelectedItem = timeZones.Find(z => z.Id == _viewModel.Configuration.Pup.TimeZone);
                }
            }
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();

            if (_Initialized) return;

            SetBusy(true);

            // LoadData runs inside CommandWithAuth; its result comes back through PropertyChanged,
            // not through this call.
            var cmd = new CommandWithAuth(Content, _viewModel.LoadData, false);
            await cmd.ExecuteAsync();
            // Set whatever ExecuteAsync returns, so the page never retries a load on its own.
            _Initialized = true;
        }

        private void Handle_EditName(object sender, EventArgs e)
        {
            // The edited name comes back through SaveResult to Handle_DeviceNameChanged.
            var modalPage = new DeviceNameModalPage(_viewModel.Configuration.Pup.Name, 30);
            modalPage.SaveResult += Handle_DeviceNameChanged;
            Navigation.PushModalAsync(modalPage);
        }

        private void Handle_DeviceNameChanged(object sender, StringResultEventArgs e)
        {
            _viewModel.IsDirty = true;
            // The page is marked dirty on every save from the name dialog, even when the name is
            // unchanged.
            _viewModel.Configuration.Pup.Name = e.Result;
        }

        private void PortList_SwipeEnded(object sender, SwipeEndedEventArgs e)
        {
            // Records the swiped port so that the swipe's edit action knows which item to open.
            _swipedItem = (PortInfo)e.ItemData;
        }

        private void Handle_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            _swipedItem = (PortInfo)e.ItemData;
            // A tap takes the same path as the swipe edit action; Handle_EditPort does not use its
            // null arguments.
            Handle_EditPort(null, null);
        }

        private void Handle_EditPort(object sender, EventArgs e)
        {
            // The port is passed by ref together with the equipment's CfgModel.
            var modalPage = new PupPortEditModalPage(ref _swipedItem, _viewModel.Configuration.CustomerEquipment.CfgModel);
            modalPage.SaveResult += Handle_PortEdited;
            // Closes any open swipe view before the editor is shown.
            PortList.ResetSwipe(true);
            Navigation.PushModalAsync(modalPage);
        }

        private void Handle_PortEdited(object sender, EventArgs e)
        {
            // Port changes live in the port object itself, so this handler only records that
            // something changed.
            _viewModel.IsDirty = true;
        }

        private async void Handle_Save(object sender, EventArgs e)
        {
            // The checks run in order: read-only user, name, logging interval, upload interval,
            // time zone. The first one that fails shows an alert and stops the save.
            if (Settings.IsReadOnly)
            {
                await DisplayAlert("Permission Denied", "Read-only users cannot save device configurations", "OK");
                return;
            }

            if (string.IsNullOrWhiteSpace(_viewModel.Configuration.Pup.Name))
            {
                await DisplayAlert("Incomplete Configuration", "Device name should not be empty", "OK");
                return;
            }

            // An interval of 0 means none is selected; it is accepted only for models flagged
            // HasNoNetwork.
            if (_viewModel.Configuration.Pup.ReportingInterval == 0 && !_viewModel.Configuration.CustomerEquipment.CfgModel.HasNoNetwork)
            {
                await DisplayAlert("Incomplete Configuration", "Please select a logging interval", "OK");
                return;
            }

            if (_viewModel.Configuration.CustomerEquipment.CfgModel.NeedsUploadInterval && _viewModel.Configuration.Pup.UploadInterval == 0)
            {
                await DisplayAlert("Incomplete Configuration", "Please select an upload interval", "OK");
                return;
            }

            if (_viewModel.Configuration.CustomerEquipment.CfgModel.NeedsTimeZone && string.IsNullOrWhiteSpace(_viewModel.Configuration.Pup.TimeZone))
            {
                await DisplayAlert("Incomplete Configuration", "Time Zone is required", "OK");
                return;
            }

            // A negative count is treated as a network failure; any other value is compared with
            // the model's channel limit.
            int alertSensorCount = await _viewModel.SyncConfiguration();
            // The null-conditional operators give null when Configuration or CustomerEquipment is
            // missing, and the limit check is then skipped.
            int? maxChannels = _viewModel.Configuration?.CustomerEquipment?.CfgModel.MaxChannels;

            if (alertSensorCount < 0)
            {
                await DisplayAlert("Network Error", "There is a network problem preventing these changes being saved", "OK");
                return;
            }

            // For example, with MaxChannels 8 a count of 9 blocks the save, while 8 is allowed.
            if (maxChannels != null && alertSensorCount > maxChannels)
            {
                var message = $"This configuration would exceed the channel limit of {maxChannels}.";
                // The web portal hint is added for every device type except "Pup3K".
                if (_deviceType != "Pup3K")
                {
                    message += "Use the SpecConnect web portal to reconfigure this device.";
                }
                await DisplayAlert("Channel Limit Exceeded", message, "OK");
                return;
            }

            if (_viewModel.HasDirtyAlertSensors)
            {
                // The buttons are swapped: "No" is the accept button, so DisplayAlert returns true
                // when the user declines, and the save is aborted.
                if (await DisplayAlert("Are you sure?", "These changes will cancel any active alerts.  Are you sure?", "No", "Yes"))
                {
                    return;
                }
            }

            // If the save fails, the page stays open and IsDirty keeps its value, so the edits are
            // kept.
            var cmd = new CommandWithAuth(Content, SaveConfiguration, false);
            if (!await cmd.ExecuteAsync())
            {
                await DisplayAlert("Error", "This configuration could not be saved.", "OK");
                return;
            }

            // IsDirty is cleared before closing, so a successful save leaves no unsaved-changes
            // state behind.
            _viewModel.IsDirty = false;
            Navigation.PopModalAsync();
        }

        private async Task<bool> SaveConfiguration()
        {
            return await apiServices.SaveConfiguration(_serialNumber, _viewModel.Configuration);
        }

        private async void Handle_Cancel(object sender, EventArgs e)
        {
            if (_viewModel.IsDirty)
            {
                // Same swapped buttons as in Handle_Save: true means the user chose "No" and stays
                // on the page.
                if (await DisplayAlert("Are you sure?", "You have unsaved changes.  Are you sure?", "No", "Yes"))
                {
                    return;
                }
            }

            Navigation.PopModalAsync();
        }

        private async void Handle_Locate(object sender, EventArgs e)
        {
            // The locator starts from the coordinates currently stored on the Pup.
            _deviceLocation = new GeoLocation
            {
                Latitude = _viewModel.Configuration.Pup.Latitude,
                Longitude = _viewModel.Configuration.Pup.Longitude
            };

            // The locator's SaveResult leads to Handle_SetLocation, which reads _deviceLocation
            // after the modal has had it by ref.
            var modalPage = new DeviceLocatorModalPage(ref _deviceLocation, _viewModel.Configuration.CustomerEquipment.ProductShortDesc);
            modalPage.SaveResult += Handle_SetLocation;
            await Navigation.PushModalAsync(modalPage);
        }

        private async void Handle_MyLocation(object sender, EventArgs e)
        {
            SetBusy(true);

            GeoLocation location = await Utility.GetLocationAsync();

            // A null Latitude means the lookup failed. The busy state is cleared here because on
            // success Handle_SetLocation clears it instead.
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
            // Marked dirty before the altitude lookup, so the coordinates count as a change even
            // if the lookup fails.
            _viewModel.IsDirty = true;

            SetBusy(true);
            var altitude = await apiServices.GetAltitudeAsync(_deviceLocation);
            SetBusy(false);

            _viewModel.Configuration.Pup.Latitude = _deviceLocation.Latitude;
            _viewModel.Configuration.Pup.Longitude = _deviceLocation.Longitude;
            // The coordinates are saved even without an altitude. The (int) cast drops the
            // fraction, so 123.7 is stored as "123".
            _viewModel.Configuration.Pup.Altitude = altitude == null ? null : ((int)altitude).ToString();

            if (altitude == null)
            {
                await DisplayAlert("Locate Error", "Can't get altitude for this location.", "OK");
            }
        }

        private void Handle_SetLoggingInterval(object sender, SelectionChangedEventArgs e)
        {
            int reportingInterval;
            // A value that is not numeric leaves the configuration unchanged.
            if (!int.TryParse(LoggingInterval.SelectedValue.ToString(), out reportingInterval)) 
            {
                return;
            }

            // The comparison stops a selection equal to the stored value, such as the one set
            // during loading, from marking the page dirty.
            if (reportingInterval != _viewModel.Configuration.Pup.ReportingInterval)
            {
                _viewModel.IsDirty = true;
                _viewModel.Configuration.Pup.ReportingInterval = reportingInterval;
            }
        }

        private void Handle_SetUploadInterval(object sender, SelectionChangedEventArgs e)
        {
            int uploadInterval;
            if (!int.TryParse(UploadInterval.SelectedValue.ToString(), out uploadInterval)) 
            {
                return;
            }

            if (uploadInterval != _viewModel.Configuration.Pup.UploadInterval)
            {
                _viewModel.IsDirty = true;
                _viewModel.Configuration.Pup.UploadInterval = uploadInterval;
            }
        }

        private void Handle_BatteryType(object sender, SelectionChangedEventArgs e)
        {
            // A cleared selection is ignored, so the stored battery id is kept.
            if (Battery.SelectedValue == null) return;

            var batteryOption = (BatteryOption)Battery.SelectedItem;
            if (batteryOption.Id != _viewModel.Configuration.Pup.BatteryTypeId)
            {
                _viewModel.IsDirty = true;
                _viewModel.Configuration.Pup.BatteryTypeId = batteryOption.Id;
            }
        }

        private void Handle_TimeZone(object sender, SelectionChangedEventArgs e)
        {
            var tz = (TimeZoneInfo)TimeZone.SelectedItem;
            // Picking a new zone resets DST to what that zone supports: zones without DST switch
            // the toggle off and lock it.
            if (tz.Id != _viewModel.Configuration.Pup.TimeZone)
            {
                _viewModel.IsDirty = true;
                _viewModel.Configuration.Pup.TimeZone = tz.Id;
                Dst.IsToggled = tz.SupportsDst;
                Dst.IsEnabled = tz.SupportsDst;
                _viewModel.Configuration.Pup.DstEnabled = tz.SupportsDst;
            }
        }

        private void Handle_DstChanged(object sender, ToggledEventArgs e)
        {
            // Only a real change from the stored DstEnabled marks the page dirty.
            if (e.Value != _viewModel.Configuration.Pup.DstEnabled)
            {
                _viewModel.IsDirty = true;
                _viewModel.Configuration.Pup.DstEnabled = e.Value;
            }
        }

        private void SetBusy(bool isBusy)
        {
            // Shows the indicator and disables Save and the tab view while loading or a location
            // lookup runs.
            BusyIndicator.IsBusy = isBusy;
            BusyIndicator.IsVisible = isBusy;
            SaveBtn.IsEnabled = !isBusy;
            TabView.IsEnabled = !isBusy;
        }
    }
}
