/*
 * Shows the current sensor readings for one device, identified by the serial number passed to the
 * constructor, through a bound view model. Data is loaded each time the page appears and on
 * pull-to-refresh, and each load runs through CommandWithAuth. A successful load is signalled when
 * the view model raises PropertyChanged for "ViewModel", which stops the spinner and reveals the
 * heading. A failed load hides the heading, shows an alert and pops the page. Tapping a list row
 * opens a chart page, or, near the right edge, flips that sensor's default flag on the server. The
 * tap handler stores the row in _tappedSensor, which ToggleDefaultSensor then reads.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;

using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;

using GarveDor.ViewModels;
using static GarveDor.Models.CurrentConditionsData;
using GarveDor.Helpers;
using GarveDor.Services;

namespace GarveDor.Views
{
    public partial class CurrentConditionsPage : ContentPage
    {
        CurrentConditionsViewModel _viewModel;
        /// <summary>
        /// OnAppearing runs every time the page is shown, so this flag keeps the top safe-area
        /// inset from being added to the header height more than once.
        /// </summary>
        bool _safeAreaApplied;
        SensorDataItem _tappedSensor;
        string _serialNumber;

        public CurrentConditionsPage(string serialNumber)
        {
            InitializeComponent();

            this._serialNumber = serialNumber;
            BindingContext = _viewModel = new CurrentConditionsViewModel(serialNumber);
            _viewModel.PropertyChanged += Handle_ViewModelChanged;
        }

        void Handle_ViewModelChanged(object sender, PropertyChangedEventArgs e)
        {
            // Any other property change is ignored, so only this notification counts as a finished
            // load.
            if (e.PropertyName != "ViewModel") return;
            PullToRefresh.IsRefreshing = false;
            Heading.IsVisible = true;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Readjust header height.
            var safeInsets = On<Xamarin.Forms.PlatformConfiguration.iOS>().SafeAreaInsets();
            if (!_safeAreaApplied)
            {
                Header.HeightRequest += safeInsets.Top;
                _safeAreaApplied = true;
            }

            RefreshCurrentConditions();
            CustomerName.Text = Settings.CustomerName;
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);
            // When the device changes orientation, the page width will be greater than the height.
            // Also good for changes to the split view on an iPad.
            if (width < height)
            {
                // Portrait layout stacks the title above the customer name, both centred; the else
                // branch puts them side by side, with the name pushed to the right.
                Header.Orientation = StackOrientation.Vertical;
                PageTitle.VerticalOptions = LayoutOptions.Start;
                PageTitle.HorizontalOptions = LayoutOptions.Center;
                PageTitle.HorizontalTextAlignment = TextAlignment.Center;
                CustomerName.HorizontalOptions = LayoutOptions.Center;
                CustomerName.HorizontalTextAlignment = TextAlignment.Center;
            }
            else
            {
                Header.Orientation = StackOrientation.Horizontal;
                PageTitle.VerticalOptions = LayoutOptions.Center;
                PageTitle.HorizontalOptions = LayoutOptions.Start;
                PageTitle.HorizontalTextAlignment = TextAlignment.Start;
                CustomerName.HorizontalOptions = LayoutOptions.EndAndExpand;
                CustomerName.HorizontalTextAlignment = TextAlignment.End;
            }
        }

        void Handle_RefreshRequest(object sender, System.EventArgs e)
        {
            RefreshCurrentConditions();
        }

        /// <summary>
        /// Sends the negated current default flag for the stored row, and flips the local flag only
        /// when the API reports success, so the list never shows a state the server rejected.
        /// </summary>
        async Task<bool> ToggleDefaultSensor()
        {
            var service = new ApiServices();
            var result = await service.SetDefaultSensorAsync(_serialNumber, _tappedSensor.PortNum, _tappedSensor.SensorTypeId, !_tappedSensor.IsDefault);
            if (result) _tappedSensor.IsDefault = !_tappedSensor.IsDefault; // Update only if API call succeeded.
            return result;
        }

        async void Handle_ItemTapped(object sender, Syncfusion.ListView.XForms.ItemTappedEventArgs e)
        {
            if (Settings.IsReadOnly) return; // No editing in read-only mode.
            // Tap position as a fraction of list width. For example, a tap at x = 350 on a
            // 360-wide list gives about 0.972, which is at least 0.94, so it falls in the
            // default-icon zone.
            var cellXpos = e.Position.X / ((Syncfusion.ListView.XForms.SfListView)sender).Width;
            _tappedSensor = (SensorDataItem)e.ItemData;
            
            if (cellXpos < .94)
            {
                if (_tappedSensor.ExcludeReportLink)
                {
                    await DisplayAlert("Sensor Restricted", "This sensor does not currently support series reporting.", "OK");
                    return;
                }
                // Image button was not pressed.
                await Navigation.PushAsync(new SensorChartPage(_viewModel.Name, _serialNumber, ref _tappedSensor));
            }
            else
            {
                var command = new Helpers.CommandWithAuth(Content, ToggleDefaultSensor, false);
                // Default icon was pressed.
                command.ExecuteAsync();
            }
        }

        async void RefreshCurrentConditions()
        {
            // The spinner is cleared by Handle_ViewModelChanged on success, or by the failure
            // branch below.
            PullToRefresh.IsRefreshing = true;
            var command = new Helpers.CommandWithAuth(this.Content, _viewModel.LoadData, false);
            if (!await command.ExecuteAsync())
            {
                PullToRefresh.IsRefreshing = false;
                Heading.IsVisible = false;
                await DisplayAlert("Network Error", "The server appears to be inaccessible.", "OK");
                // Leaves the page once the alert is dismissed, since it has no data to show.
                Navigation.PopAsync();
            }
        }
    }
}
