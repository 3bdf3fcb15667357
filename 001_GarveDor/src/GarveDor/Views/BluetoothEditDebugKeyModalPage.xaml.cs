/*
 * Lets the user edit a Bluetooth device's debug key in a modal page, with the view model checking
 * and storing the key. Saving closes the page and then runs the caller's callback only when the
 * key is accepted; cancelling just closes it. The title's alignment follows the page orientation,
 * and the header height grows by the iOS top safe-area inset.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using GarveDor.Models;
using GarveDor.ViewModels;
using GarveDor.Services;

namespace GarveDor.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class BluetoothEditDebugKeyModalPage : ContentPage
    {
        public delegate void KeyOkDelegate();
		BluetoothEditDebugKeyViewModel _viewModel;
		KeyOkDelegate _keyOkCallback;
		BluetoothDevice _device;

		public BluetoothEditDebugKeyModalPage(ref BluetoothDevice device, KeyOkDelegate keyOkCallback)
        {
			InitializeComponent();

			_device = device;
			// The callback is kept for Handle_Save and runs only after a successful save.
			_keyOkCallback = keyOkCallback;

			_viewModel = new BluetoothEditDebugKeyViewModel(ref device);
			this.BindingContext = _viewModel;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // This must be used for iPhoneX support. Without pushing the heights down, all controls get covered in the top
            // margin requested by the iPhoneX
#pragma warning disable CS0618 // Type or member is obsolete
            var safeInsets = On<iOS>().SafeAreaInsets();
            Header.HeightRequest = Header.HeightRequest + safeInsets.Top;
#pragma warning restore CS0618 // Type or member is obsolete
        }

		protected override void OnSizeAllocated(double width, double height)
		{
			base.OnSizeAllocated(width, height);

			// Equal width and height, e.g. 400 by 400, takes the landscape branch and left-aligns
			// the title.
			if (width < height)
			{
				// Portrait
				this.PageTitle.VerticalOptions = LayoutOptions.Start;
				this.PageTitle.HorizontalOptions = LayoutOptions.Center;
				this.PageTitle.HorizontalTextAlignment = Xamarin.Forms.TextAlignment.Center;
			}
			else
			{
				// Landscape
				this.PageTitle.VerticalOptions = LayoutOptions.Center;
				this.PageTitle.HorizontalOptions = LayoutOptions.Start;
				this.PageTitle.HorizontalTextAlignment = Xamarin.Forms.TextAlignment.Start;
			}
		}
        public async void Handle_Save(object sender, EventArgs e)
		{
			// A false result keeps the page open behind an alert so the user can correct the key.
			bool modalValid = _viewModel.SaveDebugKey();
			if (modalValid == false)
			{
				await DisplayAlert("Error", "This key is not valid.", "OK");
				return;
			}

            // The pop is awaited first, so the callback runs only once the modal has closed.
            await Navigation.PopModalAsync();
            _keyOkCallback();
		}

		public void Handle_Cancel(object sender, EventArgs e)
		{
			// Cancel closes without saving or invoking the callback, and the pop is not awaited.
			Navigation.PopModalAsync();
		}
	}
}
