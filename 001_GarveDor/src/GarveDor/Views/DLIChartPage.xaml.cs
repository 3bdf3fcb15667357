/*
 * Displays a DLI series in a Syncfusion chart as a column series of the raw values on the left
 * axis and a line series of their running total on an opposed right axis. The constructor only
 * stores the series data, and the chart is built on the first OnAppearing. A flag stops later
 * appearances from adding more series or growing the header again. Both series use trackball
 * labels from LabelTemplate, which reads colors from the first merged resource dictionary and
 * binds each point's Timestamp and Value.
 */
using Syncfusion.SfChart.XForms;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Xamarin.Forms.Xaml;
using GarveDor.Models;
using Newtonsoft.Json;

namespace GarveDor.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DLIChartPage : ContentPage
    {
        private DLISeriesData _seriesData;
        /// <summary>
        /// Set on first appearance and never cleared, so the chart is built at most once per page
        /// instance.
        /// </summary>
        private bool _isRendered;
        
        public DLIChartPage(DLISeriesData seriesData)
        {
            InitializeComponent();
            _seriesData = seriesData;
        }
        
        protected override void OnAppearing()
        {
            base.OnAppearing();
            
            // Without this guard, each return to the page would add two more series and add the
            // inset to the header height again.
            if (_isRendered)
                return;
                
            _isRendered = true;
            
            // Add the top safe area inset to the Header height
            var safeArea = Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page.SafeAreaInsets(this.On<iOS>());
            // HeightRequest is added to rather than assigned, which is another reason this block
            // must run only once.
            Header.HeightRequest += safeArea.Top;
            
            // Configure Y-axis for DLI values
            var primaryYAxis = new NumericalAxis
            {
                Title = { Text = "DLI (" + _seriesData.UnitName + ")" }
            };
            
            // Configure Y-axis for cumulative values
            var secondaryYAxis = new NumericalAxis
            {
                OpposedPosition = true,
                Title = { Text = "Cumulative DLI (" + _seriesData.UnitName + ")" }
            };
            
            // Create cumulative data
            var cumulativeData = new List<TimeDataPoint>();
            // Running total, e.g. values 2.5, 3.0 and 1.5 give cumulative points 2.5, 5.5 and 7.0
            // at the same timestamps; an empty DataPoints gives an empty line series.
            decimal cumulativeSum = 0;
            
            // The sum follows the order of DataPoints as stored, so the line is only monotonic in
            // time if the points are already in timestamp order.
            foreach (var point in _seriesData.DataPoints)
            {
                cumulativeSum += point.Value;
                cumulativeData.Add(new TimeDataPoint
                {
                    Timestamp = point.Timestamp,
                    Value = cumulativeSum
                });
            }
            
            // DLI Bar Chart Series
            var barSeries = new ColumnSeries
            {
                ItemsSource = _seriesData.DataPoints,
                XBindingPath = "Timestamp",
                YBindingPath = "Value",
                EnableAnimation = true,
                Label = "DLI",
                YAxis = primaryYAxis,
                LegendIcon = ChartLegendIcon.Circle,
                IsVisibleOnLegend = true,
                TrackballLabelTemplate = LabelTemplate("DLI")
            };
            
            // Bars bind directly to the original points, while the line binds to the derived list,
            // so both share the X values but use separate Y axes.
            Chart.Series.Add(barSeries);
            
            // Cumulative Line Chart Series
            var lineSeries = new LineSeries
            {
                ItemsSource = cumulativeData,
                XBindingPath = "Timestamp",
                YBindingPath = "Value",
                EnableAnimation = true,
                Label = "Cumulative",
                YAxis = secondaryYAxis,
                LegendIcon = ChartLegendIcon.Circle,
                IsVisibleOnLegend = true,
                TrackballLabelTemplate = LabelTemplate("Cumulative")
            };
            
            Chart.Series.Add(lineSeries);
        }
        
        /// <summary>
        /// Each trackball display invokes this factory to build fresh views, and tag prefixes the
        /// value text. The first merged dictionary of the application resources is expected to hold
        /// both trackball color keys.
        /// </summary>
        private DataTemplate LabelTemplate(string tag)
        {
            return new DataTemplate(() => {
                StackLayout parent = new StackLayout
                {
                    BackgroundColor = (Color)Application.Current.Resources.MergedDictionaries.First()["TrackballLabelBackgroundColor"],
                    Spacing = 0,
                    Padding = new Thickness(3),
                    Margin = new Thickness(0)
                };
                
                // Date label
                Label dateLabel = new Label
                {
                    TextColor = (Color)Application.Current.Resources.MergedDictionaries.First()["TrackballLabelTextColor"],
                    FontAttributes = FontAttributes.Bold,
                    FontFamily = "Helvetica",
                    FontSize = 12,
                    VerticalTextAlignment = TextAlignment.Center,
                    HorizontalOptions = LayoutOptions.Center
                };
                
                // Formats the timestamp as the full month name, the unpadded day and a four-digit
                // year.
                dateLabel.SetBinding(Label.TextProperty, new Binding("Timestamp", stringFormat: "{0:MMMM d, yyyy}"));
                
                // Value label with color
                StackLayout valueStack = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    HorizontalOptions = LayoutOptions.Start,
                    BackgroundColor = (Color)Application.Current.Resources.MergedDictionaries.First()["TrackballLabelBackgroundColor"],
                    Spacing = 0,
                    Padding = new Thickness(3),
                    Margin = new Thickness(0)
                };
                
                Label valueLabel = new Label
                {
                    TextColor = Color.White,
                    FontAttributes = FontAttributes.Bold,
                    FontFamily = "Helvetica",
                    FontSize = 12,
                    VerticalTextAlignment = TextAlignment.Center
                };
                
                // The doubled braces leave {0:F1} for the binding, so tag "DLI", value 12.345 and
                // unit name U show as "DLI 12.3 U".
                valueLabel.SetBinding(Label.TextProperty, new Binding("Value", stringFormat: $"{tag} {{0:F1}} {_seriesData.UnitName}"));
                
                valueStack.Children.Add(valueLabel);
                
                // The vertical parent places the date above the value row.
                parent.Children.Add(dateLabel);
                parent.Children.Add(valueStack);
                
                return parent;
            });
        }
    }
}
