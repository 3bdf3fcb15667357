/*
 * Shows a chart of one sensor's readings for a device. The constructor builds the device name
 * shown in the header and binds a SensorChartViewModel. Each time the page appears, it hides the
 * chart and instructions, shows a busy indicator and loads data through CommandWithAuth. On
 * success the chart is revealed; on failure the user is alerted and the page is popped. The header
 * stacks or lays out side by side depending on orientation, and axis label handlers rewrite chart
 * labels.
 */
using System;
using GarveDor.Helpers;
using GarveDor.Models;
using GarveDor.ViewModels;
using Syncfusion.SfChart.XForms;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Xamarin.Forms.Xaml;

namespace GarveDor.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SensorChartPage
    {
        #region Private Fields

        private SensorChartViewModel _viewModel;
        private string _deviceName;

        #endregion

        #region Constructor

        public SensorChartPage(string deviceName, string serialNumber,
            ref CurrentConditionsData.SensorDataItem sensorDataItem)
        {
            InitializeComponent();

            // A blank or whitespace name falls back to the serial alone; otherwise " Porch " with
            // serial "A1" gives "Porch (A1)".
            _deviceName = String.IsNullOrWhiteSpace(deviceName)
                ? serialNumber
                : $"{deviceName.Trim()} ({serialNumber})";
            // One view model instance serves both as the binding context and as the source of
            // LoadData and SeriesUnitSymbol below.
            BindingContext = _viewModel = new SensorChartViewModel(serialNumber, ref sensorDataItem);
        }

        #endregion

        #region Overridden Methods

        protected override void OnAppearing()
        {
            base.OnAppearing();
            //
            // This is required for iOS to avoid the hardware interfaces. Unfortunately, when using
            // a Xaml Behavior, the main navigation page sometimes erroneously adds this before this page is
            // actually displayed.
            //
            var safeInsets = On<iOS>().SafeAreaInsets();
            // The top safe-area inset is added to whatever height the header already requests.
            Header.HeightRequest += safeInsets.Top;
            //
            // Start displaying the device data.
            //
            DeviceName.Text = _deviceName;
            // Both stay hidden until RefreshSensorData reports a successful load.
            Chart.IsVisible = false;
            InstructionLabel.IsVisible = false;
            // RefreshSensorData is async void and not awaited, so OnAppearing returns while
            // loading continues.
            RefreshSensorData();
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);

            // Width below height counts as portrait; equal dimensions take the landscape branch.
            if (width < height)
            {
                Header.Orientation = StackOrientation.Vertical;
                PageTitle.VerticalOptions = LayoutOptions.Start;
                PageTitle.HorizontalOptions = LayoutOptions.Center;
                PageTitle.HorizontalTextAlignment = TextAlignment.Center;
                DeviceName.HorizontalOptions = LayoutOptions.Center;
                DeviceName.HorizontalTextAlignment = TextAlignment.Center;
            }
            else
            {
                Header.Orientation = StackOrientation.Horizontal;
                PageTitle.VerticalOptions = LayoutOptions.Center;
                PageTitle.HorizontalOptions = LayoutOptions.Start;
                PageTitle.HorizontalTextAlignment = TextAlignment.Start;
                DeviceName.HorizontalOptions = LayoutOptions.EndAndExpand;
                DeviceName.HorizontalTextAlignment = TextAlignment.End;
            }
        }

        #endregion

        #region Private Methods

        private async void RefreshSensorData()
        {
            BusyIndicator.IsBusy = true;
            BusyIndicator.IsVisible = true;
            // Wraps the view model's LoadData with the page Content; the boolean result decides
            // which branch follows.
            var loadDataCommand = new CommandWithAuth(Content, _viewModel.LoadData, false);
            var loadDataStatus = await loadDataCommand.ExecuteAsync();
            BusyIndicator.IsBusy = false;
            BusyIndicator.IsVisible = false;
            if (!loadDataStatus)
            {
                await DisplayAlert("Network Error", "The server appears to be inaccessible or corrupt data detected.",
                    "OK");
                // The pop runs only after the alert is dismissed and is not awaited.
                _ = Navigation.PopAsync();
                return;
            }

            Chart.IsVisible = true;
            InstructionLabel.IsVisible = true;
        }

        #endregion

        #region Event Handlers

        private void DateTimeAxis_LabelCreated(object sender, ChartAxisLabelEventArgs e)
        {
            // Only a label that is exactly "12:00" is replaced.
            if (e.LabelContent == "12:00") e.LabelContent = "Noon";
        }

        private void NumericalAxis_LabelCreated(object sender, ChartAxisLabelEventArgs e)
        {
            // Every value label gets the series unit symbol appended, so "20" becomes "20"
            // followed by that symbol.
            e.LabelContent = e.LabelContent + _viewModel.SeriesUnitSymbol;
        }

        #endregion
    }
}
