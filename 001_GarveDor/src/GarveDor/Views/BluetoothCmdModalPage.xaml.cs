/*
 * Modal page for sending a typed command to a Bluetooth device through the view model, showing its
 * output, and letting the user copy or clear that output. The constructor subscribes to the shared
 * adapter's disconnect event, and either closing the page or a disconnect removes that
 * subscription and nulls the adapter field, so it is removed at most once. Closing stops the debug
 * session before popping the modal. The hardware back button takes the same close path.
 */
using System;
using System.Threading;
using GarveDor.Models;
using GarveDor.ViewModels;
using Plugin.BLE;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;

namespace GarveDor.Views {
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class BluetoothCmdModalPage : ContentPage {
        private BluetoothCmdViewModel _viewModel;
        private BluetoothDevice _device;
        private IAdapter _adapter;
        private Timer _noticeTimer;
        public BluetoothCmdModalPage(ref BluetoothDevice device) {
            InitializeComponent();
            _device = device;
            _adapter = CrossBluetoothLE.Current.Adapter;
            _adapter.DeviceDisconnected += Handle_Disconnect;
            BindingContext = _viewModel = new BluetoothCmdViewModel(ref device);
        }
        protected override void OnAppearing() {
            base.OnAppearing();
            var insets = Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page.SafeAreaInsets(On<iOS>());
            // Grows the header by the iOS top safe-area inset on top of its current requested
            // height.
            Header.HeightRequest = Header.HeightRequest + insets.Top;
        }
        protected override void OnSizeAllocated(double width, double height) {
            base.OnSizeAllocated(width, height);
            // Width below height counts as portrait: the title is centred at the top; otherwise it
            // is left-aligned and vertically centred.
            if (width < height) {
                PageTitle.VerticalOptions = LayoutOptions.Start;
                PageTitle.HorizontalOptions = LayoutOptions.Center;
                PageTitle.HorizontalTextAlignment = TextAlignment.Center;
            } else {
                PageTitle.VerticalOptions = LayoutOptions.Center;
                PageTitle.HorizontalOptions = LayoutOptions.Start;
                PageTitle.HorizontalTextAlignment = TextAlignment.Start;
            }
        }
        async void Handle_Play(object sender, EventArgs e) {
            var cmd = Cmd.Text;
            var result = await _viewModel.StartDebug (cmd);
            if (result != BluetoothOpResult.OK) {
                string msg = "Unable to submit command: ";
                // Any failure other than PermissionDenied is reported as "Not connected".
                msg += result == BluetoothOpResult.PermissionDenied ? "Permission denied." : "Not connected";
                await DisplayAlert ("Error", msg, "OK");
            }
        }
        async void Handle_Close(object sender, EventArgs e) {
            // Null check keeps this from unsubscribing twice if a disconnect already cleared the
            // adapter.
            if (_adapter != null) {
                _adapter.DeviceDisconnected -= Handle_Disconnect;
                _adapter = null;
            }
            await _viewModel.StopDebug();
            await Navigation.PopModalAsync();
        }
        async void Handle_Copy(object sender, EventArgs e) {
            await Clipboard.SetTextAsync(_viewModel.CmdOutput);
            NoticeToast.ShowAtTouchPoint();
            // One-shot timer: it fires after 3 seconds, and a period of -1 ms disables repeating.
            // The callback runs off the UI thread, so closing the toast is posted to the main
            // thread.
            _noticeTimer = new Timer(o => {
                Device.BeginInvokeOnMainThread(() => {
                    NoticeToast.IsOpen = false;
                });
            }, null, TimeSpan.FromSeconds(3), TimeSpan.FromMilliseconds(-1));
        }
        protected override bool OnBackButtonPressed() {
            Handle_Close(this, EventArgs.Empty);
            // Returning true suppresses the default back navigation, because Handle_Close pops the
            // modal itself.
            return true;
        }
        void Handle_Clear(object sender, EventArgs e) {
            _viewModel.Clear();
        }
        void Handle_Disconnect(object sender, DeviceEventArgs e) {
            if (_adapter != null) {
                _adapter.DeviceDisconnected -= Handle_Disconnect;
                _adapter = null;
            }
            // The adapter event may arrive off the UI thread, so the alert is posted to the main
            // thread.
            Device.BeginInvokeOnMainThread(async () => {
                await DisplayAlert ("Disconnected", "The Bluetooth device has disconnected.", "OK");
            });
        }
    }
}
