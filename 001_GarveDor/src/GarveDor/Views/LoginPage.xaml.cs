/*
 * Drives a login screen that pre-fills the user field from stored settings and calls ApiServices
 * to sign in. On success it resets the EquipmentPage at the root of the app's NavigationPage,
 * raises LoggedIn, sends an iOS-only message, then pops itself off the modal stack. It also offers
 * a reset-link request and an optional switch to Bluetooth device picking.
 */
using System;
using System.Text;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using GarveDor.Services;
using GarveDor.Models;
using GarveDor.Helpers;

namespace GarveDor.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LoginPage : ContentPage
    {
        readonly ApiServices _apiServices = new ApiServices();

        public event EventHandler LoggedIn;

        /// <summary>
        /// allowBluetooth only sets whether the Bluetooth button is visible.
        /// </summary>
        public LoginPage(bool allowBluetooth = false)
        {
            InitializeComponent();
            Login.IsEnabled = true;
            Bluetooth.IsVisible = allowBluetooth;
            var sb = new StringBuilder();
            sb.AppendFormat("Version: {0}, Build: {1}", 
                DependencyService.Get<IAppInfo>().GetVersionNumber(), DependencyService.Get<IAppInfo>().GetBuildNumber());
            Version.Text = sb.ToString();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            String text = "";
            // A stored host is prefixed with "$", except when blank or "api"; e.g. Host "acme" and
            // UserName "bob" give "acme$bob".
            if (!String.IsNullOrWhiteSpace(GarveDor.Helpers.Settings.Host) && GarveDor.Helpers.Settings.Host != "api") { 
                text = GarveDor.Helpers.Settings.Host + "$"; 
            }
            text += GarveDor.Helpers.Settings.UserName;
            Email.Text = text;
        }

        async void Handle_Login(object sender, EventArgs e)
        {
            Login.IsEnabled = false;
            // CustomerId is cleared before the request, so a failed login leaves it null.
            Settings.CustomerId = null;
            Activity.IsEnabled = true;
            Activity.IsVisible = true;
            Activity.IsRunning = true;
            TaskResponse response = await _apiServices.LoginAsync(Email.Text, Password.Text);
            Activity.IsEnabled = false;
            Activity.IsVisible = false;
            Activity.IsRunning = false;
            // A non-null Message counts as failure, and the button is re-enabled so the user can
            // retry.
            if (response.Message != null)
            {
                Login.IsEnabled = true;
                await DisplayAlert("Login", response.Message, "OK");
                return;
            }

            // The casts require MainPage to be a NavigationPage whose root is an EquipmentPage, or
            // they throw InvalidCastException.
            var rootPage = (EquipmentPage)((NavigationPage)Application.Current.MainPage).RootPage;
            rootPage.Reset();

            LoggedIn?.Invoke(this, new EventArgs());

            if (Device.RuntimePlatform == Device.iOS)
            {
                MessagingCenter.Send<LoginPage>(this, "iOSOnAppearingKludge");
            }

            await Navigation.PopModalAsync();
        }

        async void Handle_NewUser(object sender, EventArgs e)
        {
            ResetPasswordResponse response = await _apiServices.SendResetPasswordLink(Email.Text);
            await DisplayAlert("Forgot Password", response.Message, "OK");
        }

        void Handle_Bluetooth(object sender, EventArgs e)
        {
            var text = Email.Text.Trim();
            // Blank input skips ParseUserName.
            if (text.Length > 0) { _apiServices.ParseUserName(text); }
            Application.Current.MainPage = new NavigationPage(new BluetoothPickerPage(true));
        }

        protected override bool OnBackButtonPressed()
        {
            // Returning true consumes the hardware back button, so the page cannot be dismissed
            // that way.
            return true;
        }
    }
}
