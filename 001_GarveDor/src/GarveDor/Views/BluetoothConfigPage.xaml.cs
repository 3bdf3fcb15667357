/*
 * Edits the configuration of a Bluetooth-connected device through a BluetoothConfigViewModel built
 * from the device passed to the constructor. On first appearance the page shows a busy indicator
 * and asks the view model to load data. When the view model then raises a "ViewModel" property
 * change, the page fills its combo boxes from the loaded configuration. Selection handlers and
 * modal pages write their results back into _viewModel.Configuration.Pup and mark the view model
 * dirty. Save syncs and saves through the view model before closing, and Cancel asks for
 * confirmation while there are unsaved changes.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Syncfusion.ListView.XForms;
using Syncfusion.XForms.Buttons;
using Syncfusion.XForms.TabView;
using Syncfusion.XForms.ComboBox;
using GarveDor.Models;
using GarveDor.ViewModels;
using GarveDor.Services;
using GarveDor.Helpers;
using TimeZoneInfo = GarveDor.Models.TimeZoneInfo;

namespace GarveDor.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class BluetoothConfigPage : ContentPage
    {
        BluetoothConfigViewModel _viewModel;
        /// <summary>
        /// Shared between Handle_Locate, Handle_MyLocation and Handle_SetLocation; the locator page
        /// receives it by ref and Handle_SetLocation copies it into the configuration.
        /// </summary>
        GeoLocation _deviceLocation;
        BluetoothDevice _device;
        /// <summary>
        /// Port chosen by a tap or by the last swipe; Handle_EditPort passes it by ref to the port
        /// edit page.
        /// </summary>
        PortInfo _swipedItem;

        public BluetoothConfigPage(ref BluetoothDevice device)
        {
            InitializeComponent();
            _device = device;
            BindingContext = _viewModel = new BluetoothConfigViewModel(ref device);
            // Loading finishes asynchronously, so the combo boxes are filled from this handler
            // rather than from the constructor.
            _viewModel.PropertyChanged += Handle_ViewModelChanged;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // OnAppearing can run again when a modal page pushed from here closes; once the view
            // model is initialized the load is skipped.
            if (_viewModel.IsInitialized) return;
            SetBusy(true);
            LoadConfiguration();
        }

        private async void Handle_ViewModelChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only the "ViewModel" notification after a completed load fills the controls, and it
            // clears the busy state set in OnAppearing.
            if (e.PropertyName != "ViewModel" || !_viewModel.IsInitialized) return;

            SetBusy(false);

            // Both interval combos use this list and select by the integer's string form, e.g. 15
            // becomes "15"; a stored value outside these six strings matches no entry.
            var loggingInterval = new List<string>() { "5", "10", "15", "30", "45", "60" };

            if(_viewModel.IsStandalone)
            {
                UploadInterval.DataSource = loggingInterval;
                UploadInterval.SelectedItem = _viewModel.Configuration.Pup.UploadInterval.ToString();

                List<TimeZoneInfo> timeZones = Settings.TimeZoneInfo;
                // Cached zones in Settings are reused unless the list is missing, empty or its
                // first entry has no offset; otherwise they are fetched again, cached, and a null
                // fetch shows an alert and closes the page.
                if(timeZones == null || timeZones.Count == 0 || !timeZones[0].BaseUtcOffsetMins.HasValue)
                {
                    ApiServices api = new ApiServices();
                    timeZones = await api.GetTimeZoneInfoAsync();
                    if (timeZones == null)
                    {
                        await DisplayAlert("Network Error", "The server appears to be inaccessible.", "OK");
                        Navigation.PopModalAsync();
                        return;
                    }
                    Settings.TimeZoneInfo = timeZones;
                }

                // Only zones whose base offset in minutes equals the phone's local base offset are
                // offered, e.g. a phone at UTC-5 gives -300. A zone with no offset counts as 0, so
                // it appears only when the local base offset is 0.
                int utcBaseTime = (int)System.TimeZoneInfo.Local.BaseUtcOffset.TotalMinutes;
                var zoneList = new List<TimeZoneInfo>();
                foreach (TimeZoneInfo info in timeZones)
                {
                    if( info.BaseUtcOffsetMins.GetValueOrDefault() == utcBaseTime)
                    {
                        zoneList.Add(info);
                    }
                }

                TimeZone.DataSource = zoneList;
                TimeZone.DisplayMemberPath = "DisplayName";
                TimeZone.SelectedValuePath = "Id";
                // Matching is by Handle, the same field Handle_SetTimeZone stores; a stored zone
                // outside the filtered list leaves nothing selected.
                if (_viewModel.Configuration.Pup.TimeZone != null) TimeZone.SelectedItem = zoneList.Find((TimeZoneInfo z) => { return z.Handle == _viewModel.Configuration.Pup.TimeZone; });
            }

            LoggingInterval.DataSource = loggingInterval;
            LoggingInterval.SelectedItem = _viewModel.Configuration.Pup.ReportingInterval.ToString();

            if(_viewModel.IsPup)
            {
                List<ComboOpt> addresses = new List<ComboOpt>();

                // Builds 16 addresses, 0 to 15, each shown as one hex digit, e.g. 10 is shown as
                // "A"; the stored address is matched by Value.
                for (int i = 0; i <= 15; i++)
                {
                    addresses.Add(new ComboOpt { Value = i, Display = i.ToString("X") });
                }

                DigiAddress.DataSource = addresses;
                DigiAddress.DisplayMemberPath = "Display";
                DigiAddress.SelectedValuePath = "Value";
                DigiAddress.SelectedItem = addresses.Find((ComboOpt o) => { return o.Value == _viewModel.Configuration.Pup.DigiAddress; });
            }
        }

        private void Handle_SetUploadInterval(object sender, Syncfusion.XForms.ComboBox.SelectionChangedEventArgs e)
        {
            // TryParse skips an empty selection. Assigning SelectedItem in Handle_ViewModelChanged
            // can raise this event, and the comparison leaves the configuration unchanged when the
            // value already matches.
            if (!int.TryParse(UploadInterval.SelectedValue?.ToString(), out int val)) return;
            if (val == _viewModel.Configuration.Pup.UploadInterval) return;
            _viewModel.Configuration.Pup.UploadInterval = val;
        }

        private void Handle_SetLoggingInterval(object sender, Syncfusion.XForms.ComboBox.SelectionChangedEventArgs e)
        {
            if (!int.TryParse(LoggingInterval.SelectedValue?.ToString(), out int val)) return;
            if (val == _viewModel.Configuration.Pup.ReportingInterval) return;
            _viewModel.Configuration.Pup.ReportingInterval = val;
        }

        private void Handle_SetDigiAddress(object sender, Syncfusion.XForms.ComboBox.SelectionChangedEventArgs e)
        {
            // The selected ComboOpt's integer Value is stored, not its hex display text.
            int val = ((ComboOpt)DigiAddress.SelectedItem).Value;
            if (val == _viewModel.Configuration.Pup.DigiAddress) return;
            _viewModel.Configuration.Pup.DigiAddress = val;
        }

        private void Handle_SetTimeZone(object sender, Syncfusion.XForms.ComboBox.SelectionChangedEventArgs e)
        {
            // The item's Handle is stored rather than the Id set as SelectedValuePath, because the
            // item itself is read here.
            if (TimeZone.SelectedItem == null) return;
            TimeZoneInfo item = (TimeZoneInfo)TimeZone.SelectedItem;
            _viewModel.Configuration.Pup.TimeZone = item.Handle;
        }

        private void Handle_EditName(object sender, EventArgs e)
        {
            // The new name comes back through SaveResult, and Handle_DeviceNameChanged marks the
            // view model dirty.
            var page = new DeviceNameModalPage(_viewModel.Configuration.Pup.Name, 30);
            page.SaveResult += Handle_DeviceNameChanged;
            Navigation.PushModalAsync(page);
        }

        private void Handle_DeviceNameChanged(object sender, StringResultEventArgs e)
        {
            _viewModel.IsDirty = true;
            _viewModel.Configuration.Pup.Name = e.Result;
        }

        private void Handle_ItemTapped(object sender, Syncfusion.ListView.XForms.ItemTappedEventArgs e)
        {
            // A tap reuses the swipe path: it records the item and then calls the same handler as
            // the swipe action.
            _swipedItem = (PortInfo)e.ItemData;
            Handle_EditPort(null, null);
        }

        private void PortList_SwipeEnded(object sender, Syncfusion.ListView.XForms.SwipeEndedEventArgs e)
        {
            _swipedItem = (PortInfo)e.ItemData;
        }

        private void Handle_EditPort(object sender, EventArgs e)
        {
            var page = new PupPortEditModalPage(ref _swipedItem, _viewModel.Configuration.CustomerEquipment.CfgModel);
            page.SaveResult += Handle_PortEdited;
            // Closes any open swipe row before the edit page is shown.
            PortList.ResetSwipe(true);
            Navigation.PushModalAsync(page);
        }

        private void Handle_PortEdited(object sender, EventArgs e)
        {
            _viewModel.IsDirty = true;
        }

        private async void Handle_Save(object sender, EventArgs e)
        {
            // A standalone device needs a time zone before it can be saved.
            if(_viewModel.IsStandalone && string.IsNullOrEmpty(_viewModel.Configuration.Pup.TimeZone))
            {
                await DisplayAlert("No Time Zone", "Please select a time zone for this device", "OK");
                return;
            }

            await _viewModel.SyncConfiguration();
            SetBusy(true);
            OperationResult result = await _viewModel.SaveConfiguration();
            SetBusy(false);

            // On failure the page stays open with its edits and IsDirty unchanged, so the user can
            // retry.
            if (result.Status != OperationResult.OperationStatusType.OK)
            {
                string msg = "The configuration could not be saved: ";
                msg += result.Message;
                await DisplayAlert("Error", msg, "OK");
                return;
            }

            // Clearing IsDirty before closing marks the configuration as saved.
            _viewModel.IsDirty = false;
            Navigation.PopModalAsync();
        }

        private async void Handle_Cancel(object sender, EventArgs e)
        {
            if (_viewModel.IsDirty)
            {
                // The accept button is "No", so a true result means the user chose to stay on the
                // page.
                if (await DisplayAlert("Are you sure?", "You have unsaved changes.  Are you sure?", "No", "Yes"))
                {
                    return;
                }
            }

            Navigation.PopModalAsync();
        }

        private async void Handle_Locate(object sender, EventArgs e)
        {
            // Seeds the locator with the coordinates currently in the configuration.
            _deviceLocation = new GeoLocation
            {
                Latitude = _viewModel.Configuration.Pup.Latitude,
                Longitude = _viewModel.Configuration.Pup.Longitude
            };

            var page = new DeviceLocatorModalPage(ref _deviceLocation, _viewModel.Configuration.CustomerEquipment.ProductShortDesc);

            page.SaveResult += Handle_SetLocation;

            await Navigation.PushModalAsync(page);
        }

        private async void Handle_MyLocation(object sender, EventArgs e)
        {
            SetBusy(true);
            GeoLocation location = await Utility.GetLocationAsync();
            // A null latitude is treated as failure to get a location; the busy indicator is
            // cleared on both paths.
            if (location.Latitude == null)
            {
                SetBusy(false);
                await DisplayAlert("Locate Error", "Can't get current location.", "OK");
                return;
            }

            SetBusy(false);

            _deviceLocation = location;
            Handle_SetLocation(null, null);
        }

        private void Handle_SetLocation(object sender, EventArgs e)
        {
            _viewModel.Configuration.Pup.Latitude = _deviceLocation.Latitude;
            _viewModel.Configuration.Pup.Longitude = _deviceLocation.Longitude;
        }

        private void Edit_Password(object sender, EventArgs e)
        {
            // Edit_Password and Save_Password open the same page and differ only in the boolean
            // argument.
            var page = new BluetoothEditPasswordModalPage(ref _device, true);
            Navigation.PushModalAsync(page);
        }

        private void Save_Password(object sender, EventArgs e)
        {
            var page = new BluetoothEditPasswordModalPage(ref _device, false);
            Navigation.PushModalAsync(page);
        }

        private async void Handle_SetNorth(object sender, EventArgs e)
        {
            // DisplayAlert returns true for "Yes"; "Cancel" leaves without calibrating.
            if (!await DisplayAlert("Set North", "Ensure the wind vane is pointed North to calibrate.  Are you ready?", "Yes", "Cancel")) return;

            SetBusy(true);
            var result = await _viewModel.SetNorth();
            SetBusy(false);

            if (result != BluetoothOpResult.OK)
            {
                string msg = "The anemometer could not be calibrated: ";
                // Any failure other than PermissionDenied is reported as "Not connected".
                msg += result == BluetoothOpResult.PermissionDenied ? "Permission denied." : "Not connected";
                await DisplayAlert("Error", msg, "OK");
                return;
            }

            await DisplayAlert("Success", "North Set", "OK");
        }

        private void Handle_ModemSettings(object sender, EventArgs e)
        {
            var page = new BluetoothModemSettingsModalPage(ref _device);
            Navigation.PushModalAsync(page);
        }

        private void Handle_WifiSettings(object sender, EventArgs e)
        {
            var page = new BluetoothWifiSettingsModalPage(ref _device);
            Navigation.PushModalAsync(page);
        }

        private void Handle_CmdInterface(object sender, EventArgs e)
        {
            // The command interface needs a debug key stored per serial number. An invalid key is
            // deleted and the key entry page opens with KeyOK as its callback.
            string key = Settings.GetDebugKeyBySn(_device.SerialNumber);
            if (!DebugKey.Validate(_device.SerialNumber, key))
            {
                Settings.RemoveDebugKeyBySn(_device.SerialNumber);
                var page = new BluetoothEditDebugKeyModalPage(ref _device, KeyOK);
                Navigation.PushModalAsync(page);
                return;
            }

            var cmdPage = new BluetoothCmdModalPage(ref _device);
            Navigation.PushModalAsync(cmdPage);
        }

        private void KeyOK()
        {
            // Runs after a key is accepted and opens the command page that a valid stored key
            // would have opened directly.
            var page = new BluetoothCmdModalPage(ref _device);
            Navigation.PushModalAsync(page);
        }

        private async void LoadConfiguration()
        {
            var result = await _viewModel.LoadData();

            if (result != BluetoothOpResult.OK)
            {
                // Disconnected and Error get their own messages, and any other non-OK result shows
                // "Unknown error"; the page then closes.
                string msg = "Unknown error";
                switch (result)
                {
                    case BluetoothOpResult.Disconnected: msg = "This device is not connected."; break;
                    case BluetoothOpResult.Error: msg = _viewModel.BluetoothErrorMessage != null ? _viewModel.BluetoothErrorMessage : "An unexpected error has occurred."; break;
                }
                await DisplayAlert("Device Error", msg, "OK");
                Navigation.PopModalAsync();
                return;
            }
        }

        private void SetBusy(bool isBusy)
        {
            // Visibility follows the busy flag so the indicator is hidden whenever it is not
            // spinning.
            BusyIndicator.IsBusy = isBusy;
            BusyIndicator.IsVisible = isBusy;
        }
    }
}
