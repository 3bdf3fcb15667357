using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Syncfusion.SfChart.XForms;
using System.Linq;

using GarveDor.Models;

namespace GarveDor.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class MultiSensorChartPage : ContentPage
	{
		MultiSensorSeriesData _seriesData;
		/// <summary>
		/// The chart is built only on the first appearance. Returning to this page would otherwise
		/// add every series and the header inset again.
		/// </summary>
		bool _isRendered = false;

		public MultiSensorChartPage(MultiSensorSeriesData seriesData)
		{
			InitializeComponent();
			_seriesData = seriesData;
		}

		protected override void OnAppearing()
		{
			base.OnAppearing();
			if (_isRendered)
			{
				return;
			}
			_isRendered = true;
			
			// Add the safe area insets to the height/top of page layout. This is necessary due to custom TitleView on iOS.
			Thickness thickness = Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page.SafeAreaInsets(On<Xamarin.Forms.PlatformConfiguration.iOS>());
			Header.HeightRequest += thickness.Top;

			// Create independent y-axis for primary values
			var yAxis = new NumericalAxis
			{
				Title =
				{
					Text = _seriesData.YAxisAttributesList[0].Title,
				}
			};
			
			// If a secondary value exists, create a secondary opposing y-axis
			NumericalAxis yAxis2 = null;

			// Create a series for each item in _seriesData
			foreach (MultiSensorSeriesData.SeriesDetail data in _seriesData.SeriesList)
			{
				// If series is on secondary axis, create a y-axis the first time we encounter one.
				if (data.yAxis == 1 && yAxis2 == null)
				{
					yAxis2 = new NumericalAxis
					{
						OpposedPosition = true,
						Title =
						{
							Text = _seriesData.YAxisAttributesList[1].Title
						}
					};
				}

				// Create template for trackball
				var tooltipTemplate = new DataTemplate(() =>
				{
					var tooltipLayout = new StackLayout
					{
						BackgroundColor = (Color)Application.Current.Resources.MergedDictionaries.First()["TrackballLabelBackgroundColor"],
						Spacing = 0,
						Padding = new Thickness(3),
						Margin = new Thickness(0)
					};

					var seriesNameLabel = new Label
					{
						TextColor = (Color)Application.Current.Resources.MergedDictionaries.First()["TrackballLabelTextColor"],
						FontAttributes = FontAttributes.Bold,
						FontFamily = "Helvetica",
						FontSize = 12,
						HorizontalOptions = LayoutOptions.Start,
						VerticalTextAlignment = TextAlignment.Center
					};
					// The series name binds to the series object itself. The timestamp and value
					// bind to the data point under the trackball.
					seriesNameLabel.SetBinding(Label.TextProperty, new Binding("name", source: data));
					tooltipLayout.Children.Add(seriesNameLabel);

					var timestampLabel = new Label
					{
						TextColor = (Color)Application.Current.Resources.MergedDictionaries.First()["TrackballLabelTextColor"],
						FontAttributes = FontAttributes.Bold,
						FontFamily = "Helvetica",
						FontSize = 12,
						HorizontalOptions = LayoutOptions.Center,
						VerticalTextAlignment = TextAlignment.Center
					};
					timestampLabel.SetBinding(Label.TextProperty, new Binding("Timestamp", stringFormat: "{0:MMMM d, yyyy HH:mm}"));
					tooltipLayout.Children.Add(timestampLabel);

					var valueLayout = new StackLayout()
					{
						Orientation = StackOrientation.Horizontal,
						HorizontalOptions = LayoutOptions.Start,
						BackgroundColor = (Color)Application.Current.Resources.MergedDictionaries.First()["TrackballLabelBackgroundColor"],
						Spacing = 0,
						Padding = new Thickness(3),
						Margin = new Thickness(0)
					};

					var valueLabel = new Label
					{
						TextColor = Color.White,
						FontAttributes = FontAttributes.Bold,
						FontFamily = "Helvetica",
						FontSize = 12,
						VerticalTextAlignment = TextAlignment.Center
					};
					// Each series' yAxis must be a valid index into YAxisAttributesList. "{value}"
					// becomes a one-decimal placeholder, so "{value} °C" with 21.456 shows "21.5
					// °C".
					valueLabel.SetBinding(Label.TextProperty, new Binding("Value", stringFormat: _seriesData.YAxisAttributesList[data.yAxis].Format.Replace("{value}", "{0:F1}")));
					valueLayout.Children.Add(valueLabel);

					tooltipLayout.Children.Add(valueLayout);

					return tooltipLayout;
				});

				// Create a LineSeries for this object and retrieve the chart values
				LineSeries lineSeries = new LineSeries()
				{
					ItemsSource = data.DataPoints,
					XBindingPath = "Timestamp",
					YBindingPath = "Value",
					EnableAnimation = true,
					Label = data.name,
					YAxis = (data.yAxis == 1) ? yAxis2 : yAxis, // If series is on secondary axis, add it to yAxis2, otherwise add it to yAxis1
					LegendIcon = ChartLegendIcon.SeriesType,
					IsVisibleOnLegend = true,
					TrackballLabelTemplate = tooltipTemplate
				};

				Chart.Series.Add(lineSeries);
			}
		}
	}
}
