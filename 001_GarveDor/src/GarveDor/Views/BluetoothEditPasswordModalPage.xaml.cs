/*
 * Lets the user edit, or save for later use, a write-protect key for a Bluetooth device, using a
 * modal page. The constructor picks the title and help text for the editing or saving mode. It
 * then hands the device to a view model, which becomes the binding context. Save shows a busy
 * indicator while the view model sends the key. On success it closes the modal; on failure it
 * shows an alert whose reason depends on the device's connection state.
 */
using System;
using GarveDor.Models;
using GarveDor.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Xamarin.Forms.Xaml;
using Syncfusion.XForms.TextInputLayout;

namespace GarveDor.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class BluetoothEditPasswordModalPage : ContentPage
    {
        private BluetoothEditPasswordViewModel _viewModel;
        private BluetoothDevice _device;

        public BluetoothEditPasswordModalPage(ref BluetoothDevice device, bool isEditing = true)
        {
            InitializeComponent();

            // Kept so Handle_Save can tell a refused save from a lost connection after a failure.
            _device = device; // Reference variable (pointer)

            // The page opens with the busy indicator hidden and input unblocked.
            SetBusy(false);

            PageTitle.Text = (isEditing ? "Edit" : "Save") + " Device Key";
            if (isEditing)
                HelpArea.Text = "For additional security set or change a write-protect key for the connected device here.  The default key is empty.";
            else
                HelpArea.Text = "For additional security a write-protect key may have been set for this device.  If you need to change settings on this device, save the key here.  The default key is empty.";

            // The device goes to the view model by ref, so the view model works on the caller's
            // variable.
            BindingContext = this._viewModel = new BluetoothEditPasswordViewModel(ref device, isEditing: isEditing);
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            var safe = On<iOS>().SafeAreaInsets();
            // Adds the iOS top safe-area inset to the header height so the title sits below the
            // unsafe area.
            Header.HeightRequest += safe.Top;
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);

            // A portrait size such as 390 by 844 centres the title at the top; a landscape or
            // square size aligns it left and centres it vertically.
            if (width < height)
            {
                PageTitle.VerticalOptions = LayoutOptions.Start;
                PageTitle.HorizontalOptions = LayoutOptions.Center;
                PageTitle.HorizontalTextAlignment = TextAlignment.Center;
            }
            else
            {
                PageTitle.VerticalOptions = LayoutOptions.Center;
                PageTitle.HorizontalOptions = LayoutOptions.Start;
                PageTitle.HorizontalTextAlignment = TextAlignment.Start;
            }
        }

        /// <summary>
        /// Handle events
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public async void Handle_Save(object sender, EventArgs e)
        {
            SetBusy(true);
            bool successfulSend = await _viewModel.SaveNewPassword();
            // Busy is cleared before either branch, so the indicator is gone before the alert or
            // the pop.
            SetBusy(false);

            if (!successfulSend)
            {
                string errorMsg = "The configuration could not be saved: ";
                // A connected device that failed is reported as refusing the key; otherwise the
                // device is reported as disconnected.
                errorMsg += _device.IsConnected ? "Permission denied." : "Not connected.";
                await DisplayAlert("Error", errorMsg, "OK");
            }
            else
            {
                await Navigation.PopModalAsync();
            }
        }
        public void Handle_Cancel(object sender, EventArgs e)
        {
            Navigation.PopModalAsync();
        }

        /// <summary>
        /// Set whether the page is busy or not.  Block all user interaction if busy.
        /// </summary>
        /// <param name="isBusy"></param>
        private void SetBusy(bool isBusy)
        {
            BusyIndicator.IsBusy = isBusy; // Unfortunately, the IsVisible binding doesn't actually update
            BusyIndicator.IsVisible = isBusy;
        }
    }
}
