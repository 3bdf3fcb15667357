/*
 * Modal page for viewing and changing a Bluetooth device's modem settings through a view model.
 * Settings are loaded each time the page appears, and a busy indicator is shown while each device
 * operation runs. Saving asks for confirmation first and closes the modal only if the save
 * succeeds; Cancel closes it directly.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Xamarin.Forms.PlatformConfiguration;
using Page = Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page;
using Xamarin.Forms.Xaml;
using GarveDor.Models;
using GarveDor.ViewModels;

namespace GarveDor.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class BluetoothModemSettingsModalPage : ContentPage
	{
		private BluetoothModemSettingsViewModel _viewModel;
		private BluetoothDevice _device;

		public BluetoothModemSettingsModalPage(ref BluetoothDevice device)
		{
			InitializeComponent();

			_device = device;
			// Must follow InitializeComponent, because BusyIndicator exists only after the XAML
			// loads.
			SetBusy(false);
			BindingContext = _viewModel = new BluetoothModemSettingsViewModel(ref device);
		}

		protected override async void OnAppearing()
		{
			base.OnAppearing();

			var safeArea = Page.SafeAreaInsets(this.On<iOS>());
			// Grows the header by the iOS top safe-area inset.
			Header.HeightRequest += safeArea.Top;

			SetBusy(true);
			var result = await _viewModel.LoadData();
			if (result != BluetoothOpResult.OK)  // something went wrong - show message
			{
				SetBusy(false);
				var msg = "Could not retrieve current modem settings: ";
				// Any non-OK result other than PermissionDenied is reported as "Not connected".
				msg += result == BluetoothOpResult.PermissionDenied ? "Permission denied." : "Not connected";
				await DisplayAlert("Error", msg, "OK");
			}
			else
			{
				SetBusy(false);
			}
		}

		private async void Handle_Save(object sender, EventArgs e)
		{
			// The accept button is "No", so DisplayAlert returns true when the user declines.
			var declined = await DisplayAlert("Are you sure?", "Changing modem settings can render the device unresponsive if set incorrectly.  Are you sure?", "No", "Yes");
			if (declined) return;

			SetBusy(true);
			var result = await _viewModel.SaveSettings();
			SetBusy(false);
			if (result != BluetoothOpResult.OK)  // something went wrong - show message
			{
				var msg = "The settings could not be saved: ";
				msg += result == BluetoothOpResult.PermissionDenied ? "Permission denied." : "Not connected";
				await DisplayAlert("Error", msg, "OK");
			}
			else
			{
				// The page closes only on success; after an error it stays open so the user can
				// retry.
				await Navigation.PopModalAsync(true);
			}
		}

		private void Handle_Cancel(object sender, EventArgs e)
		{
			Navigation.PopModalAsync();
		}

		private void SetBusy(bool isBusy)
		{
			BusyIndicator.IsBusy = isBusy;
			// IsVisible changes with IsBusy, so the indicator takes no space while idle.
			BusyIndicator.IsVisible = isBusy;
		}
	}
}
