/*
 * Runs a save through BluetoothSaveUsbViewModel in New or All mode and shows a time-based progress
 * estimate while it runs. A button handler starts the save and passes HandleSaveResult as the
 * completion callback. If the save is accepted, a one-second timer starts. The callback stops that
 * timer and either shows Done or restores the buttons. Leaving the page disposes the timer and
 * cancels the save.
 */
using System;
using GarveDor.ViewModels;
using GarveDor.Models;
using Xamarin.Forms.Xaml;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Xamarin.Forms.PlatformConfiguration;
using System.Threading;


namespace GarveDor.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class BluetoothSaveUsbPage : ContentPage
    {
        BluetoothSaveUsbViewModel _viewModel;
        BluetoothDevice _device;
        DateTime _startTime;
        Timer _progressTimer;
        bool _safeAreaApplied;

        public BluetoothSaveUsbPage(ref BluetoothDevice device)
        {
            InitializeComponent();
            
            // The device is passed by reference straight into the view model, which does the
            // Bluetooth work.
            BindingContext = _viewModel = new BluetoothSaveUsbViewModel(ref device);
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            var safeInsets = On<iOS>().SafeAreaInsets();
            // The flag keeps the top inset from being added to the header height again each time
            // the page reappears.
            if (!_safeAreaApplied)
            {
                Header.HeightRequest += safeInsets.Top;
                _safeAreaApplied = true;
            }
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            if (_progressTimer != null)
            {
                _progressTimer.Dispose();
                _progressTimer = null;
            }
            // Cancels any save still running so it does not outlive the page.
            _viewModel.CancelSaveData();
        }

        async void Handle_SaveNew(object sender, System.EventArgs e)
        {
            // On success only the chosen button stays visible, and it is disabled by
            // StartProgressTimer. Any failure other than PermissionDenied is reported as "Not
            // connected".
            var result = await _viewModel.SaveData(BluetoothSaveUsbViewModel.SaveUsbMode.New, HandleSaveResult);
            if (result == BluetoothOpResult.OK)
            {
                StartProgressTimer();
                SaveAllBtn.IsVisible = false;
            }
            else
            {
                string msg = "Data could not be saved: ";
                msg += result == BluetoothOpResult.PermissionDenied ? "Permission denied." : "Not connected";
                await DisplayAlert("Error", msg, "OK");
            }
        }

        async void Handle_SaveAll(object sender, System.EventArgs e)
        {
            var result = await _viewModel.SaveData(BluetoothSaveUsbViewModel.SaveUsbMode.All, HandleSaveResult);
            if (result == BluetoothOpResult.OK)
            {
                StartProgressTimer();
                SaveNewBtn.IsVisible = false;
            }
            else
            {
                string msg = "Data could not be saved: ";
                msg += result == BluetoothOpResult.PermissionDenied ? "Permission denied." : "Not connected";
                await DisplayAlert("Error", msg, "OK");
            }
        }
        /// <summary>
        /// Called by the view model when the save finishes. Only OK counts as success.
        /// </summary>
        public void HandleSaveResult(BluetoothOpResult result)
        {
            StopProgressTimer(result == BluetoothOpResult.OK);
        }
        private void StartProgressTimer()
        {
            ProgressIndicator.Progress = 0.0;
            Progress.Text = "0%";
            ProgressIndicator.IsVisible = true;
            ProgressIndicator.IsIndeterminate = false;
            
            SaveAllBtn.IsEnabled = false;
            SaveNewBtn.IsEnabled = false;

            _startTime = DateTime.Now;
            // Timer callbacks run off the UI thread, so each tick moves to the main thread before
            // touching controls.
            this._progressTimer = new Timer(o =>
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    // Progress assumes the save takes about 60 seconds. For example, after 30 s it
                    // shows 50%, and it is capped at 99% until the result arrives.
                    int progress = (int)((DateTime.Now - _startTime).TotalSeconds / 60 * 100);
                    if (progress > 99) progress = 99;

                    Progress.Text = $"{progress}%";
                    ProgressIndicator.Progress = progress;
                });
            }, null, TimeSpan.FromSeconds(0), TimeSpan.FromSeconds(1));
        }

        private void StopProgressTimer(bool isOK)
        {
            // Disposing first stops further ticks from overwriting the final Done or Error text.
            this._progressTimer.Dispose();
            this._progressTimer = null;
            
            Device.BeginInvokeOnMainThread(async () =>
            {
                if (isOK)
                {
                    ProgressIndicator.Progress = 100.0;
                    Progress.Text = "Done";
                }
                else
                {
                    // On failure both buttons come back so the user can retry in either mode.
                    SaveAllBtn.IsEnabled = true;
                    SaveNewBtn.IsEnabled = true;
                    SaveAllBtn.IsVisible = true;
                    SaveNewBtn.IsVisible = true;
                    
                    Progress.Text = "Error";
                }
            });
        }
    }
}
