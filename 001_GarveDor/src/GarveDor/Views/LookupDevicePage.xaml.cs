/*
 * Looks up a device by the serial number the user types, then shows its details or a not-found
 * message. The page keeps one view model; a successful lookup loads the device into it, and the
 * change-customer handler later reads that same device. The customer button appears only after
 * such a lookup, so the change handler relies on it having run. A successful change is saved to
 * settings, and the page then pops back.
 */
using System;
using GarveDor.Models;
using GarveDor.Services;
using GarveDor.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.Xaml;

namespace GarveDor.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LookupDevicePage : ContentPage
    {
        #region Private Member Variables---
        ApiServices _apiServices;
        DeviceInfoModel _viewModel;
        bool _safeAreaApplied;
        #endregion

        #region Public and Protected Member Variables ---
        /// <summary>
        /// Created on first use and reused for later calls.
        /// </summary>
        ApiServices apiServices => _apiServices ?? (_apiServices = new ApiServices());
        #endregion

        #region Constructor(s) ---

        public LookupDevicePage()
        {
            InitializeComponent();
            BindingContext = _viewModel = new DeviceInfoModel();
        }

        #endregion

        #region Method Override(s) ---

        protected override void OnAppearing()
        {
            base.OnAppearing();

            var safeInsets = On<iOS>().SafeAreaInsets();
            // OnAppearing runs each time the page shows, so without this flag the header would
            // grow by the inset on every visit.
            if (!_safeAreaApplied)
            {
                Header.HeightRequest = Header.HeightRequest + safeInsets.Top;
                _safeAreaApplied = true;
            }
        }

        #endregion

        #region Event Handler(s) ---

        async void Handle_Lookup(object sender, System.EventArgs e)
        {
            var serialNumber = SerialNumber.Text;
            if (string.IsNullOrWhiteSpace(serialNumber))
            {
                // Blank input changes nothing, so earlier results stay on screen.
                return;
            }

            var deviceInfo = await apiServices.LookupSerialNumberAsync(serialNumber);
            // A null response and a true flag both count as not found.
            if (deviceInfo?.NoEquipmentFound != false)
            {
                DataGrid.IsVisible = false;
                Status.Text = "No equipment found with that serial number";
                Status.IsVisible = true;
                CustomerButton.IsVisible = false;
                return;
            }

            Status.IsVisible = false;
            // Compared as strings; the button shows only when the device belongs to a different
            // customer.
            CustomerButton.IsVisible = Helpers.Settings.CustomerId != deviceInfo.CustomerId.ToString();

            _viewModel.LoadDeviceAttributes(deviceInfo);
            DataGrid.IsVisible = true;
        }

        private async void Handle_ChangeCustomer(object sender, EventArgs e)
        {
            var customerId = _viewModel.DeviceInfo.CustomerId.ToString();
            var result = await apiServices.ChangeCustomer(customerId);
            if (result)
            {
                Helpers.Settings.CustomerId = customerId;
                Helpers.Settings.CustomerName = _viewModel.DeviceInfo.CustomerName;
            }

            // Pops whether or not the change succeeded.
            await Navigation.PopAsync();
        }

        #endregion
    }
}
