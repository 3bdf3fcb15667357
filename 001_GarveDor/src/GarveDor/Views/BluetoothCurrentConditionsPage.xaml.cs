/*
 * Displays current conditions for a Bluetooth device through a view model built from that device.
 * Each appearance loads data, then either reveals the conditions or shows an alert and pops the
 * page; each disappearance unsubscribes the view model. A "ViewModel" property change reveals the
 * heading and shows the upload button only when the device is neither IsPup nor offline.
 */
using System;
using System.ComponentModel;
using GarveDor.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using GarveDor.Models;

namespace GarveDor.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class BluetoothCurrentConditionsPage : ContentPage
    {
        BluetoothCurrentConditionsViewModel _viewModel;

        public BluetoothCurrentConditionsPage(ref BluetoothDevice device)
        {
            InitializeComponent();
            this.BindingContext = _viewModel = new BluetoothCurrentConditionsViewModel(ref device);
            this._viewModel.PropertyChanged += Handle_ViewModelChanged;
        }
        void Handle_ViewModelChanged(object sender, PropertyChangedEventArgs e)
        {
            // Other property notifications are ignored, so visibility changes only on the
            // "ViewModel" notification.
            if (e.PropertyName != "ViewModel")
                return;

            Heading.IsVisible = true;
            UploadButton.IsVisible = !_viewModel.IsPup && !_viewModel.IsOffline;
        }
        protected override void OnAppearing()
        {
            base.OnAppearing();
            
            RefreshCurrentConditions();
        }
        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            // Appearing reloads data each time, so leaving and returning repeats this
            // unsubscribe-then-load cycle.
            _viewModel.Unsubscribe();
        }

        /// <summary>
        /// Attempt to refresh the current conditions. If something goes wrong, try to display an 
        /// appropriate error message and pop the current page.
        /// </summary>
        async void RefreshCurrentConditions()
        {
            BluetoothOpResult result = await _viewModel.LoadData();
            if(result != BluetoothOpResult.OK)
            {
                // Hides controls that an earlier "ViewModel" notification may already have
                // revealed.
                Heading.IsVisible = false;
                UploadButton.IsVisible = false;
                // Kept for any failed result the switch does not name.
                string detail = "Unknown error";
                switch (result)
                {
                    case BluetoothOpResult.Disconnected:
                        detail = "This device is not connected.";
                        break;
                    case BluetoothOpResult.Error:
                        // Falls back to generic text when the view model supplies no error
                        // message.
                        detail = _viewModel.BluetoothErrorMessage != null ? _viewModel.BluetoothErrorMessage : 
                            "An unexpected error has occurred.";
                        break;
                }
                await this.DisplayAlert("Device Error", detail, "OK");
                // Not awaited; the page pops only after the alert is dismissed.
                this.Navigation.PopAsync();
            }
            else
                this.CurrentConditions.IsVisible = true;
        }

        async void Handle_Upload(object sender, EventArgs e)
        { 
            BluetoothOpResult result = await _viewModel.ForceUpload();
            if (result != BluetoothOpResult.OK)
            {
                // Every failure other than PermissionDenied is reported as "Not Connected".
                await DisplayAlert("Error", result == BluetoothOpResult.PermissionDenied ? "Permission denied" : "Not Connected",
                    "OK");
                return;
            }
            UploadButton.IsEnabled = false;
            UploadButton.Source = "uploadBusy.png";
            // Returning false makes the timer fire once, restoring the button two seconds later.
            Device.StartTimer(TimeSpan.FromSeconds(2), () =>
            {
                UploadButton.IsEnabled = true;
                UploadButton.Source = "upload.png";
                return false;
            });
        }
    }
}
