/*
 * Lets the user choose a sensor and a date range, then loads report data through
 * DLIReportPickerViewModel and opens DLIChartPage with the resulting series. Tapping the sensor
 * button loads the options and opens the SfPicker, and its OK handler passes the choice to the
 * view model. The date button opens DateRangePickerModalPage and gives it SaveDateRange, so the
 * chosen dates are written back into the view model. The view model holds all selection and
 * loaded-data state that these handlers share.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.Xaml;
using Syncfusion.SfPicker.XForms;
using GarveDor.ViewModels;

namespace GarveDor.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class DLIReportPickerPage : ContentPage
	{
		/// <summary>
		/// Created once in the constructor and also used as the BindingContext, so the bindings and
		/// the handlers below work on the same selection and data.
		/// </summary>
		private DLIReportPickerViewModel _viewModel;
		/// <summary>
		/// OnAppearing runs every time the page is shown, and this flag lets the top inset be added
		/// only once: a 44-point inset raises the header by 44, not 88, after a second appearance.
		/// </summary>
		private bool _safeAreaApplied;

		public DLIReportPickerPage()
		{
			InitializeComponent();

			BindingContext = _viewModel = new DLIReportPickerViewModel();
		}

		protected override void OnAppearing()
		{
			base.OnAppearing();

			// Adust position to account for iPhone XE bar
			var p = this.On<iOS>().SafeAreaInsets();
			if (!_safeAreaApplied)
			{
				Header.HeightRequest += p.Top;
				_safeAreaApplied = true;
			}

			// Set the DateRange button text
			DateRange.Text = "Date Range: " + _viewModel.StartDate.ToString("yyyy MMM d") + " to " + _viewModel.EndDate.ToString("yyyy MMM d");
		}

		protected override void OnDisappearing()
		{
			base.OnDisappearing();

			// Make sure the picker is closed
			SensorPicker.IsOpen = false;
		}

		protected override void OnSizeAllocated(double width, double height)
		{
			base.OnSizeAllocated(width, height);

			// Select suitable pickerWidth. This is mandatory for proper functioning of picker popup
			SensorPicker.PickerWidth = width;
		}

		private async void DateRange_Clicked(object sender, EventArgs e)
		{
			// A new DateRange is filled from the current view model dates, and SaveDateRange is
			// handed to the modal so it can write the user's choice back.
			var modalPage = new DateRangePickerModalPage(new DateRangePickerModalPage.DateRange() { StartDate = _viewModel.StartDate, EndDate = _viewModel.EndDate }, SaveDateRange);
			await Navigation.PushModalAsync(modalPage);
		}

		/// <summary>
		/// Only the view model changes here; the date button label is rebuilt from these values the
		/// next time OnAppearing runs.
		/// </summary>
		public void SaveDateRange(DateRangePickerModalPage.DateRange dateRange)
		{
			_viewModel.StartDate = dateRange.StartDate;
			_viewModel.EndDate = dateRange.EndDate;
		}

		/// <summary>
		/// The checks run in order: a failed load stops with an error, then an empty DataPoints
		/// list stops with a notice. The chart page is pushed only when data loaded and holds at
		/// least one point.
		/// </summary>
		private async void RunReport_Clicked(object sender, EventArgs e)
		{
			// Load the data
			bool loaded = await _viewModel.LoadReportData();

			// Check for data errors
			if (!loaded)
			{
				await DisplayAlert("Data Error", "Unable to retrieve report data.", "OK");
				return;
			}

			// Check for empty data set
			if (_viewModel.SeriesData.DataPoints.Count == 0)
			{
				await DisplayAlert("No Data", "There is no data available during the date range selected.", "OK");
				return;
			}

			// Show the chart with the loaded data
			await Navigation.PushAsync(new DLIChartPage(_viewModel.SeriesData));
		}

		private void SensorPicker_OkButtonClicked(object sender, Syncfusion.SfPicker.XForms.SelectionChangedEventArgs e)
		{
			// NewValue is read with "as", so a value that is not a string becomes null before it
			// reaches the view model and the label.
			string selectedOption = e.NewValue as string;
			_viewModel.SelectSensor(selectedOption);
			Sensor.Text = selectedOption;
		}

		private async void PickSensor_Clicked(object sender, EventArgs e)
		{
			// The picker opens only when the options load and at least one sensor option exists;
			// otherwise an alert is shown and the picker stays closed.
			bool loaded = await _viewModel.LoadData();
			if (!loaded)
			{
				await DisplayAlert("Network Error", "The server appears to be inaccessible.", "OK");
				return;
			}

			if (_viewModel.SensorOpts.Count == 0)
			{
				await DisplayAlert("No Sensors", "There are no PAR Light sensors available.", "OK");
				return;
			}

			SensorPicker.IsOpen = true;
		}
	}
}
