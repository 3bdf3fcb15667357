/*
 * Modal page for editing a device name: the constructor fills the entry and caps its length, Save
 * trims and checks the name, raises SaveResult with the trimmed text and closes the modal, and
 * Cancel closes it without raising anything.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Xamarin.Forms.Xaml;
using GarveDor.Models;

namespace GarveDor.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DeviceNameModalPage : ContentPage
    {
        public event EventHandler<StringResultEventArgs> SaveResult;

        public DeviceNameModalPage(string deviceName, int maxLength = 30)
        {
            InitializeComponent();
            DeviceName.Text = deviceName;
            DeviceName.MaxLength = maxLength;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // The header grows by the top safe-area inset so its content sits below the status bar
            // area.
            Thickness safeArea = On<iOS>().SafeAreaInsets();
            Header.HeightRequest += safeArea.Top;
        }

        public void Handle_Save(object sender, EventArgs e)
        {
            DeviceName.Text = DeviceName.Text.Trim();

            // A whitespace-only name trims to empty, so the alert shows and the page stays open
            // without raising SaveResult.
            if (DeviceName.Text.Length == 0)
            {
                DisplayAlert("Error", "Please specific a device name.", "OK");
                return;
            }

            SaveResult?.Invoke(this, new StringResultEventArgs{
                Result = DeviceName.Text
            });

            Navigation.PopModalAsync();
        }

        public void Handle_Cancel(object sender, EventArgs e)
        {
            Navigation.PopModalAsync();
        }
    }
}
