/*
 * Shows one device's details and lets the user reset its battery level, toggle battery reminders
 * and toggle setup mode, each through an ApiServices call keyed by the device's serial number. The
 * page keeps the DeviceItem it is given as its binding source and writes server results back onto
 * that item. Each time the page appears, it shows the busy indicator and runs LoadConfigStatus
 * through CommandWithAuth. That method fetches the configuration status, hides the indicator and
 * refreshes the config and upload text. The checkbox handlers set the control back when the server
 * call fails.
 */
using System;
using System.Threading.Tasks;

using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.Xaml;
using Syncfusion.XForms.Buttons;
using GarveDor.Helpers;
using GarveDor.Models;
using GarveDor.Services;

namespace GarveDor.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class EquipmentDetailsPage : ContentPage
	{
		private readonly ApiServices _apiServices;
		private DeviceItem _deviceItem;

		public EquipmentDetailsPage(ref DeviceItem deviceItem)
		{
			_apiServices = new ApiServices();
			InitializeComponent();
			CustomerName.Text = Settings.CustomerName;
			// The same DeviceItem is kept for the handlers and used as the binding source, so the
			// handlers update the object the controls are bound to.
			BindingContext = _deviceItem = deviceItem;
		}

		protected override void OnAppearing()
		{
			base.OnAppearing();
			
			// Adjust position to account for iPhone XE bar
			var p = this.On<iOS>().SafeAreaInsets();
			Header.HeightRequest += p.Top;

			// Shown before the status request starts; LoadConfigStatus hides it once the server
			// call returns, whether or not a status came back.
			BusyIndicator.IsBusy = true;
			BusyIndicator.IsVisible = true;
			UpdateConfigStatus();
		}

		// Change the header orientation on orientation change
		protected override void OnSizeAllocated(double width, double height)
		{
			base.OnSizeAllocated(width, height);

			// Width less than height selects the portrait layout, so a square size falls through
			// to the landscape branch.
			if (width < height)
			{
				// portrait
				Header.Orientation = StackOrientation.Vertical;
				PageTitle.VerticalOptions = LayoutOptions.Start;
				PageTitle.HorizontalOptions = LayoutOptions.Center;
				PageTitle.HorizontalTextAlignment = TextAlignment.Center;
				CustomerName.HorizontalOptions = LayoutOptions.Center;
				CustomerName.HorizontalTextAlignment = TextAlignment.Center;
			}
			else
			{
				// landscape
				Header.Orientation = StackOrientation.Horizontal;
				PageTitle.VerticalOptions = LayoutOptions.Center;
				PageTitle.HorizontalOptions = LayoutOptions.Start;
				PageTitle.HorizontalTextAlignment = TextAlignment.Start;
				CustomerName.HorizontalOptions = LayoutOptions.EndAndExpand;
				CustomerName.HorizontalTextAlignment = TextAlignment.End;
			}
		}

		private async void UpdateConfigStatus()
		{
			// LoadConfigStatus is passed to CommandWithAuth together with the page content and
			// false; its boolean result reports whether a status was obtained.
			CommandWithAuth commandWithAuth = new CommandWithAuth(Content, LoadConfigStatus, false);
			await commandWithAuth.ExecuteAsync();
		}

		private async void Handle_ResetBattery(object sender, EventArgs e)
		{
			bool reset = await DisplayAlert("Reset Battery",
			"Have you recently changed the battery in this device?",
			"Yes",
			"No");
			if (!reset)
				return;

			// The local level is set to full only after the server confirms; on failure nothing
			// changes and no message is shown.
			bool success = await _apiServices.ResetBattery(_deviceItem.SerialNumber);
			if (success)
			{
				_deviceItem.BatteryLevel1 = 100;
				_deviceItem.BatteryLevel1Display = "100%";
				_deviceItem.BatteryImage1 = "battery5.png";
				await DisplayAlert("Reset Battery", "Battery level reset", "OK");
			}
		}

		private async void Handle_BatteryReminderChanged(object sender, StateChangedEventArgs e)
		{
			// Nothing is sent when the checkbox already matches the stored value. This includes
			// the case after the failure branch below sets the checkbox back to the old value.
			if (_deviceItem.IgnoreBatteryLevels == e.IsChecked.GetValueOrDefault())
			{
				return;
			}

			bool success = await _apiServices.BatteryReminder(_deviceItem.SerialNumber, e.IsChecked.GetValueOrDefault());
			if (success)
			{
				_deviceItem.IgnoreBatteryLevels = e.IsChecked.GetValueOrDefault();
			}
			else
			{
				BatteryIgnored.IsChecked = !e.IsChecked.GetValueOrDefault();
				await DisplayAlert("Network Error",
				"There is a network problem preventing this change being saved.",
				"OK");
			}
		}

		private async void Handle_SetupModeChanged(object sender, StateChangedEventArgs e)
		{
			// No request is sent when the status already matches the requested direction: W or S
			// when checking, X or R when unchecking.
			if (_deviceItem.Status == (e.IsChecked.GetValueOrDefault() ? "W" : "X"))
			{
				// Setup mode is changing
				return;
			}

			if (_deviceItem.Status == (e.IsChecked.GetValueOrDefault() ? "S" : "R"))
			{
				// Otherwise checking the checkbox will resend setup message
				return;
			}

			// Only turning setup mode on asks for confirmation, and declining unchecks the box
			// without a server call.
			if (e.IsChecked.GetValueOrDefault())
			{
				// Give the user a chance to say no
				bool enable = await DisplayAlert("Are you sure?",
				"Setup mode will increase your battery usage. Are you sure?",
				"Yes",
				"No");
				if (!enable)
				{
					SetupMode.IsChecked = false;
					return;
				}
			}

			// A null result means failure and the checkbox is set back; any other value becomes
			// the device status and switches the upload image to SetupImage, with a message shown
			// for W or S.
			string newStatus = await _apiServices.SetupMode(_deviceItem.SerialNumber, e.IsChecked.GetValueOrDefault());
			if (newStatus != null)
			{
				_deviceItem.Status = newStatus;
				_deviceItem.UploadStatusImage = _deviceItem.SetupImage;
				if (newStatus == "W")
				{
					await DisplayAlert("Setup Mode Enabled",
					"Setup mode will commence after next modem communication utilizing a 5-minute upload interval.",
					"OK");
				}
				if (newStatus == "S")
				{
					await DisplayAlert("Setup Mode Enabled",
					"Setup mode enabled.", "OK");
				}
			}
			else
			{
				SetupMode.IsChecked = !e.IsChecked.GetValueOrDefault();
				await DisplayAlert("Network Error",
				"There is a network problem preventing this change being saved.", "OK");
			}
		}

		private void Handle_LowBatteryClicked(object sender, EventArgs e)
		{
			DisplayAlert("Battery Low",
			"You have at least one low battery.",
			"OK");
		}

		/// <summary>
		/// Returns false when no status or no Status text came back, after setting an unknown
		/// message with type error; otherwise it returns true.
		/// </summary>
		private async Task<bool> LoadConfigStatus()
		{
			// Get Config Status from the server
			var configStatus = await _apiServices.GetConfigStatusAsync(_deviceItem.SerialNumber);

			BusyIndicator.IsBusy = false;
			BusyIndicator.IsVisible = false;

			// Unable to get config status
			if (configStatus == null || configStatus.Status == null)
			{
				_deviceItem.ConfigStatusDisplay = "Unknown configuration status";
				_deviceItem.ConfigStatusType = "error";
				return false;
			}

			// Got good config status
			_deviceItem.ConfigStatusDisplay = configStatus.Status;
			_deviceItem.ConfigStatusType = configStatus.StatusType;
			if (configStatus.Timestamp != null)
			{
				// Timestamp is read as Unix seconds. The epoch DateTime has Unspecified kind,
				// which ToLocalTime treats as UTC, so 3600 becomes 01:00 UTC shown in local time
				// with the short "g" pattern. The text is appended directly after Status with no
				// separator.
				var dateTime = new DateTime(1970, 1, 1, 0, 0, 0).AddSeconds((long)configStatus.Timestamp);
				_deviceItem.ConfigStatusDisplay += dateTime.ToLocalTime().ToString("g");
			}

			// Update the upload status
			if (configStatus.LastUploadTime != _deviceItem.LastUploadTime)
			{
				_deviceItem.LastUploadTime = configStatus.LastUploadTime;
				if (_deviceItem.LastUploadTime == null)
				{
					_deviceItem.LastUploadTimeDisplay = "Last Upload: Never";
				}
				else
				{
					var dateTime = new DateTime(1970, 1, 1, 0, 0, 0).AddSeconds((long)_deviceItem.LastUploadTime);
					_deviceItem.LastUploadTimeDisplay = "Last Upload: " + dateTime.ToLocalTime().ToString("g");
				}

				// Set the current upload status image
				if (_deviceItem.HasCurrentConditions)
				{
					_deviceItem.UploadStatusImage = Utility.UploadStatusImage(_deviceItem, out Color statusColor);
					_deviceItem.UploadStatusColor = statusColor;
				}
			}
			return true;
		}
	}
}
