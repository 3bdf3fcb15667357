/*
 * Scans for Bluetooth LE devices, connects to one the user taps or swipes, and opens detail pages
 * for the connected device. Starting a scan hands ScanStopped to the view model, which keeps
 * restarting the scan until a time window passes. A tap or swipe goes through ConnectDevice, which
 * stops scanning, drops any other connection and shows a cancellable "Connecting..." popup. The
 * fields _scanning, _connectedDevice, _connectingDevice and _pushingPage are shared by all
 * handlers. When the page disappears, the connection is dropped unless a detail page is being
 * pushed.
 */
using System;
using Syncfusion.XForms.PopupLayout;
using Plugin.BLE.Abstractions.Contracts;
using GarveDor.Helpers;
using GarveDor.Models;
using GarveDor.Services;
using GarveDor.ViewModels;
using Syncfusion.ListView.XForms;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Xamarin.Forms.Xaml;
using System.Threading.Tasks;

namespace GarveDor.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class BluetoothPickerPage : ContentPage
    {
        BluetoothPickerViewModel _viewModel;
        /// <summary>
        /// Guards the safe-area adjustment so the header grows only on the first appearance, not on
        /// every return to the page.
        /// </summary>
        bool _safeAreaApplied;

        SfPopupLayout _popupLayout;
        Syncfusion.XForms.Buttons.SfButton _cancelButton;
        DataTemplate _contentTemplateView;

        IBluetoothLE _ble;
        bool _scanning = false;
        /// <summary>
        /// Set just before this page pushes a detail page, so OnDisappearing keeps the connection
        /// open for that page.
        /// </summary>
        bool _pushingPage = false;
        BluetoothDevice _connectedDevice;
        /// <summary>
        /// Non-null only while ConnectAsync is in flight; Cancel_Connect clears it to suppress the
        /// failure alert.
        /// </summary>
        BluetoothDevice _connectingDevice;
        DateTime scanStartTime;

        /// <summary>
        /// returnToLogin decides whether the back button shows; its text is white on Android and
        /// blue elsewhere.
        /// </summary>
        public BluetoothPickerPage(bool returnToLogin)
        {
            InitializeComponent();
            BackButton.TextColor = (Device.RuntimePlatform == Device.Android ? Color.White : Color.Blue);
            BackButton.IsVisible = returnToLogin;
            InitializePage();
        }

        public BluetoothPickerPage()
        {
            InitializeComponent();
            InitializePage();
        }

        void InitializePage()
        {
            BindingContext = _viewModel = new BluetoothPickerViewModel();
            _ble = Plugin.BLE.CrossBluetoothLE.Current;

            // The "Connecting..." popup, with a button to cancel the connection.
            _cancelButton = new Syncfusion.XForms.Buttons.SfButton { Text = "Cancel" };
            _cancelButton.Clicked += Cancel_Connect;
            // The template lambda reuses the single _cancelButton instance, so its Clicked handler
            // stays wired whenever the popup is built.
            _contentTemplateView = new DataTemplate(() => new StackLayout { Children = { new Label { Text = "Connecting..." }, _cancelButton } });
            _popupLayout = new SfPopupLayout();
            _popupLayout.PopupView.ShowHeader = false;
            _popupLayout.PopupView.ShowFooter = false;
            _popupLayout.PopupView.ContentTemplate = _contentTemplateView;
            Layout.Children.Add(_popupLayout);
        }

        void Cancel_Connect(object sender, EventArgs e)
        {
            // The field is cleared before CancelConnect runs. When ConnectAsync then returns
            // false, ConnectDevice sees null and skips the "Cannot connect" alert.
            if (_connectingDevice != null)
            {
                var device = _connectingDevice;
                _connectingDevice = null;
                device.CancelConnect();
            }

            _popupLayout.Dismiss();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            var safe = On<iOS>().SafeAreaInsets();
            // Without this flag, every return to the page would add the top inset to the header
            // again.
            if (!_safeAreaApplied)
            {
                Header.HeightRequest += safe.Top;
                _safeAreaApplied = true;
            }

            // Reset on return from a detail page, so a later real exit disconnects the device.
            _pushingPage = false;
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            // Leaving the page stops an active scan and restores the button and Preferences to
            // their idle state.
            if (_scanning)
            {
                ScanToggle.Text = "Start Scan";
                Preferences.IsEnabled = true;
                Preferences.IsVisible = true;
                _viewModel.StopScanning();
                _scanning = false;
            }

            // DisconnectAsync is not awaited here; the field is cleared at once.
            if (!_pushingPage && _connectedDevice != null)
            {
                _connectedDevice.DisconnectAsync();
                _connectedDevice = null;
            }
        }


        async void Handle_ToggleScan(object sender, System.EventArgs e)
        {
            if (!_scanning)
            {
                if (!_ble.IsOn)
                {
                    await DisplayAlert("Bluetooth Off", "Bluetooth is currently disabled on this device.", "OK");
                    return;
                }

                // An existing connection is awaited closed before the list is cleared, so no stale
                // connected item remains.
                if (_connectedDevice != null)
                {
                    await _connectedDevice.DisconnectAsync();
                    _connectedDevice = null;
                }

                _viewModel.Devices.Clear();
                ScanToggle.Text = "Stop Scan";
                // Preferences stays hidden and disabled for the whole scan and returns in every
                // path that ends scanning.
                Preferences.IsEnabled = false;
                Preferences.IsVisible = false;
                _scanning = true;
                // Marks the start of the 60-second window that ScanStopped checks.
                scanStartTime = DateTime.UtcNow;
                _viewModel.StartScanning(ScanStopped);
            }
            else
            {
                ScanToggle.Text = "Start Scan";
                Preferences.IsEnabled = true;
                Preferences.IsVisible = true;
                _viewModel.StopScanning();
                _scanning = false;
            }
        }

        async void Handle_Preferences(object sender, System.EventArgs e)
        {
            await Navigation.PushAsync(new BluetoothSettingsPage());
        }

        /// <summary>
        /// Called when a scan pass ends. A pass that ends unforced 20 s after the start is
        /// restarted; once 60 s have passed, or when force is true, scanning ends. UI updates go
        /// through BeginInvokeOnMainThread.
        /// </summary>
        public void ScanStopped(bool force)
        {
            if (!force && (DateTime.UtcNow - scanStartTime) < TimeSpan.FromSeconds(60))
            {
                _viewModel.StartScanning(ScanStopped);

                return;
            }

            _scanning = false;
            Device.BeginInvokeOnMainThread(() =>
            {
                ScanToggle.Text = "Start Scan";
                Preferences.IsEnabled = true;
                Preferences.IsVisible = true;
            });
        }

        /// <summary>
        /// Each detail handler closes the open swipe, requires a connection, sets _pushingPage and
        /// passes the field by ref. This one opens its page modally; the other three push it.
        /// </summary>
        private async void Handle_Configuration(object sender, EventArgs e)
        {
            this.BtDevices.ResetSwipe(true);

            if (_connectedDevice == null)
            {
                await DisplayAlert("Connection Error", "This device is not currently connected", "OK");
                return;
            }

            _pushingPage = true;

            await Navigation.PushModalAsync(new BluetoothConfigPage(ref _connectedDevice));
        }

        private async void Handle_CurrentConditions(object sender, EventArgs e)
        {
            this.BtDevices.ResetSwipe(true);

            if (_connectedDevice == null)
            {
                await DisplayAlert("Connection Error", "This device is not currently connected", "OK");
                return;
            }

            _pushingPage = true;
            await Navigation.PushAsync(new BluetoothCurrentConditionsPage(ref _connectedDevice));
        }

        private async void Handle_SaveUsb(object sender, EventArgs e)
        {
            this.BtDevices.ResetSwipe(true);

            if (_connectedDevice == null)
            {
                await DisplayAlert("Connection Error", "This device is not currently connected", "OK");
                return;
            }

            _pushingPage = true;
            await Navigation.PushAsync(new BluetoothSaveUsbPage(ref _connectedDevice));
        }

        private async void Handle_Services(object sender, EventArgs e)
        {
            this.BtDevices.ResetSwipe(true);

            if (_connectedDevice == null)
            {
                await DisplayAlert("Connection Error", "This device is not currently connected", "OK");
                return;
            }

            _pushingPage = true;
            await Navigation.PushAsync(new BluetoothServicesPage(ref _connectedDevice));
        }

        private async void Handle_ItemTapped(object sender, EventArgs e)
        {
            // The tapped element's BindingContext is the list's BluetoothDevice.
            BluetoothDevice device = ((sender as Frame).BindingContext as BluetoothDevice);

            // Tapping the already swiped item closes it. Tapping any other item swipes it open and
            // connects, closing it again if the connection fails.
            if (device == _swipedDevice)
            {
                BtDevices.ResetSwipe(true);
                _swipedDevice = null;
            }
            else
            {
                BtDevices.SwipeItem(device, -BtDevices.SwipeOffset);
                _swipedDevice = device;
                await ConnectDevice(device);

                if (_connectedDevice == null)
                {
                    BtDevices.ResetSwipe(true);
                }
            }
        }

        /// <summary>
        /// Tracks which item's swipe is open; Handle_SwipeReset clears it when the list resets the
        /// swipe.
        /// </summary>
        private BluetoothDevice _swipedDevice;
        private void Handle_SwipeReset(object sender, EventArgs e)
        {
            _swipedDevice = null;
        }

        /// <summary>
        /// Finishing a swipe connects to that item, and the swipe closes if no connection results.
        /// </summary>
        private async void Handle_Connect(object sender, SwipeEndedEventArgs e)
        {
            var device = (BluetoothDevice)e.ItemData;
            await ConnectDevice(device);

            if (_connectedDevice == null)
            {
                BtDevices.ResetSwipe(true);
            }
        }

        private async Task ConnectDevice(BluetoothDevice device)
        {
            // Scanning is stopped first so the scan doesn't keep running during the connection
            // attempt.
            if (_scanning)
            {
                ScanToggle.Text = "Start Scan";
                Preferences.IsEnabled = true;
                Preferences.IsVisible = true;
                _viewModel.StopScanning();
                _scanning = false;
            }

            // Errors from dropping the old device are ignored so they can't block connecting to
            // the new one.
            if (_connectedDevice != null && _connectedDevice != device)
            {
                try
                {
                    await _connectedDevice.DisconnectAsync();
                }
                catch
                {
                    // ignore
                }

                _connectedDevice = null;
            }

            _connectingDevice = device;

            _popupLayout.Show();
            // Keeps the popup open until Cancel or the dismissal below closes it.
            _popupLayout.StaysOpen = true;
            bool result = await device.ConnectAsync();
            // A failed attempt leaves no connected device, which callers check to close the swipe.
            _connectedDevice = result ? device : null;

            Device.BeginInvokeOnMainThread(async () =>
            {
   
                _popupLayout.Dismiss();
                // The alert shows only when the attempt failed and was not cancelled, since
                // cancelling already set _connectingDevice to null.
                if (!result && _connectingDevice != null)
                    await DisplayAlert("Connection Error", "Cannot connect to this device", "OK");

                _connectingDevice = null;
            }
            );

        }

        void Handle_BackButton(object sender, EventArgs args)
        {
            // Replaces the whole MainPage with a new navigation stack rooted at EquipmentPage
            // instead of popping this page.
            Xamarin.Forms.Application.Current.MainPage = new Xamarin.Forms.NavigationPage(new EquipmentPage());
        }
    }
}
