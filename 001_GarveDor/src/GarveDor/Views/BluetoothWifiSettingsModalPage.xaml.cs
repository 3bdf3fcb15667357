/*
 * A modal page for viewing and saving a Bluetooth device's WiFi settings through a view model. On
 * appearing it grows the header by the iOS top safe-area inset, shows a busy indicator while the
 * view model loads, and alerts with a reason if loading fails. Save closes the modal only when the
 * view model reports success; cancel closes it directly. Copying puts the MAC address on the
 * clipboard and shows a toast that a timer closes.
 */
using System;
using System.Runtime.CompilerServices;
using Plugin.Settings;
using Syncfusion.XForms.Buttons;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Xamarin.Forms.Xaml;
using GarveDor.Models;
using GarveDor.ViewModels;
using Thickness = Xamarin.Forms.Thickness;

namespace GarveDor.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class BluetoothWifiSettingsModalPage : ContentPage
    {
        BluetoothWifiSettingsViewModel _viewModel;
        BluetoothDevice _device;
        /// <summary>
        /// Replaced on each copy, so only the latest toast timer is referenced.
        /// </summary>
        System.Threading.Timer _noticeTimer;

        public BluetoothWifiSettingsModalPage(ref BluetoothDevice device)
        {
            InitializeComponent();

            _device = device;
            
            SetBusy(false);

            // The view model becomes the binding context, so the XAML bindings resolve against it.
            BindingContext = _viewModel = new BluetoothWifiSettingsViewModel(ref device);
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();

            var safeArea = On<Xamarin.Forms.PlatformConfiguration.iOS>().SafeAreaInsets();

            // Adds to whatever height the header already requests each time the page appears.
            Header.HeightRequest += safeArea.Top;

            SetBusy(true);

            var loadResult = await _viewModel.LoadData();

            if (loadResult != BluetoothOpResult.OK)
            {
                SetBusy(false);

                string errMsg = "Could not retrieve current WiFi settings: ";
                // Any result other than PermissionDenied is reported as not connected.
                errMsg += (loadResult == BluetoothOpResult.PermissionDenied) ? "Permission denied." : "Not connected";

                await DisplayAlert("Error", errMsg, "OK");
            }
            else
            {
                SetBusy(false);
            }
        }

        async void Handle_Save(object sender, EventArgs e)
        {
            SetBusy(true);

            var saveResult = await _viewModel.SaveSettings();
            // Busy is cleared before either the alert or the pop, so the indicator never stays
            // over them.
            SetBusy(false);

            if (saveResult != BluetoothOpResult.OK)
            {
                string errMsg = "The settings could not be saved: ";
                errMsg += (saveResult == BluetoothOpResult.PermissionDenied) ? "Permission denied." : "Not connected";

                await DisplayAlert("Error", errMsg, "OK");
            } else
            {
                await Navigation.PopModalAsync();
            }
        }

        void Handle_Cancel(object sender, EventArgs e)
        {              
           Navigation.PopModalAsync();
        }

        void SetBusy(bool isBusy)
        {
            // IsBusy and IsVisible are switched together, so the indicator is hidden entirely when
            // idle.
            BusyIndicator.IsBusy = isBusy;
            BusyIndicator.IsVisible = isBusy;
        }

        async void CopyMacAddress_Clicked(object sender, EventArgs e)
        {
            await Clipboard.SetTextAsync(_viewModel.MacAddress);

            // Show a notice.
            NoticeToast.ShowAtTouchPoint();

            // Hide the notice after three seconds.
            _noticeTimer = new System.Threading.Timer((o) => {
                // The timer callback runs off the UI thread, so closing the toast is marshalled to
                // the main thread; the -1 ms period makes the timer fire once.
                Device.BeginInvokeOnMainThread(() => {
                    NoticeToast.IsOpen = false;
                    });
                }, null, TimeSpan.FromSeconds(3), TimeSpan.FromMilliseconds(-1));

        }
    }
}
