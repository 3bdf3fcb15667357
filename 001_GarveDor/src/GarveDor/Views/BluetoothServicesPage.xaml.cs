/*
 * Lists a Bluetooth device's services through a bound view model; each appearance pads the header
 * for the iOS safe area and reloads the services, popping the page when loading fails, and a
 * tapped service opens its characteristics page.
 */
using System;
using GarveDor.Models;
using GarveDor.ViewModels;
using Syncfusion.ListView.XForms;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Xamarin.Forms.PlatformConfiguration;
using Page = Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page;
using ItemTappedEventArgs = Syncfusion.ListView.XForms.ItemTappedEventArgs;
using Xamarin.Forms.Xaml;

namespace GarveDor.Views {
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class BluetoothServicesPage : ContentPage {
        private BluetoothServiceViewModel _viewModel;
        /// <summary>
        /// Set after the first padding so later appearances, such as returning from the
        /// characteristics page, don't add the top inset again.
        /// </summary>
        private bool _safeAreaApplied;

        public BluetoothServicesPage(ref BluetoothDevice device) {
            this.InitializeComponent();

            this.BindingContext = _viewModel = new BluetoothServiceViewModel(ref device);
        }

        protected async override void OnAppearing() {
            base.OnAppearing();

            Thickness safeAreaInsets = Page.SafeAreaInsets(On<iOS>());
            if (!_safeAreaApplied) {
                this.Header.HeightRequest += safeAreaInsets.Top;
                _safeAreaApplied = true;
            }

            //async get services
            if (!await _viewModel.InitServices()) {
                await Navigation.PopAsync();
            }
        }

        private async void Handle_ItemTapped(object sender, ItemTappedEventArgs ev) {
            // The tapped item is cast to BluetoothService, and only its Service is handed on.
            await Navigation.PushAsync(new BluetoothCharacteristicsPage(((BluetoothService)ev.ItemData).Service));
        }
    }
}
