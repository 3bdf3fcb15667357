/*
 * Lets the user pick a date range, add devices from a picker, set the sensors for each device
 * through swipe actions, and run a multi-sensor report. Each user action is forwarded to a
 * MultiReportPickerViewModel that the page creates and binds to. Modal pages send their results
 * back through the SaveDateRange and SaveDeviceSensors callbacks. The _swipedItem field carries
 * the device last swiped or tapped to the remove and sensor handlers, so a swipe or tap must set
 * it first.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Xamarin.Forms.Xaml;
using Syncfusion.ListView.XForms;

using GarveDor.ViewModels;
using GarveDor.Models;
using System.Collections.Generic;

namespace GarveDor.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MultiReportPickerPage : ContentPage
    {
        MultiReportPickerViewModel _viewModel;
        SelectedDeviceData _swipedItem;
        /// <summary>
        /// Holds the header height from before any inset was added, so the inset is applied once.
        /// Without it every appearance would add it again: a 60 base with a 44 inset gives 104,
        /// then 148.
        /// </summary>
        double? _headerBaseHeight;

        public MultiReportPickerPage ()
        {
            InitializeComponent ();
            this.BindingContext = _viewModel = new MultiReportPickerViewModel();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            var safeInsets = On<Xamarin.Forms.PlatformConfiguration.iOS>().SafeAreaInsets();
            if (_headerBaseHeight == null)
                _headerBaseHeight = Header.HeightRequest;
            Header.HeightRequest = _headerBaseHeight.Value + safeInsets.Top;

            // Rebuilt on every appearance, so the range saved by the date modal shows when the
            // user returns to this page.
            DateRange.Text = "Date Range: " + _viewModel.StartDate.ToString("yyyy MMM d") + " to " + _viewModel.EndDate.ToString("yyyy MMM d");
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            // Closes the picker so it is not still open when the page is shown again.
            DevicePicker.IsOpen = false;
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);

            // The picker width follows the page width on every size change, such as a rotation.
            DevicePicker.PickerWidth = width;
        }


        async void DateRange_Clicked(object sender, EventArgs e)
        {
            var dateRange = new DateRangePickerModalPage.DateRange() { StartDate = _viewModel.StartDate, EndDate = _viewModel.EndDate };
            // The modal gets its own DateRange holding the current dates and reports the user's
            // choice through SaveDateRange.
            var modal = new DateRangePickerModalPage(dateRange, SaveDateRange);
            await Navigation.PushModalAsync(modal);
        }

        public void SaveDateRange(DateRangePickerModalPage.DateRange dateRange)
        {
            _viewModel.StartDate = dateRange.StartDate;
            _viewModel.EndDate = dateRange.EndDate;
        }

        public void SaveDeviceSensors(List<PortSensorInfo> sensorInfos)
        {
            // Applies the sensors to _swipedItem, the device whose configuration was opened, so
            // that field must not change while the modal is up.
            _viewModel.UpdateSensors(_swipedItem, sensorInfos);
        }

        async void AddDevice_Clicked(object sender, EventArgs e)
        {
            // A false result is shown as a server error, and the picker opens only after a
            // successful load.
            if (!(await _viewModel.LoadData()))
            {
                await DisplayAlert("Network Error", "The server appears to be inaccessible.", "OK");
                return;
            }

            DevicePicker.IsOpen = true;
        }

        void DevicePicker_OkButtonClicked(object sender, Syncfusion.SfPicker.XForms.SelectionChangedEventArgs e)
        {
            // NewValue is cast with as, so a value that is not a string reaches SelectDevice as
            // null.
            var selected = e.NewValue as string;
            _viewModel.SelectDevice(selected);
        }

        void Handle_RemoveDevice(object sender, System.EventArgs e)
        {
            _viewModel.UnselectDevice(_swipedItem);
        }

        async void Handle_SensorConfiguration(object sender, EventArgs e)
        {
            DeviceList.ResetSwipe(false);

            var deviceSerialNumber = _swipedItem.SerialNumber;
            // Null when no sensors have been chosen for this device yet.
            var currentSensors = _viewModel.SelectedSensors.ContainsKey(deviceSerialNumber) ? _viewModel.SelectedSensors[deviceSerialNumber] : null;
            var lockedSensorUnits = _viewModel.LockedSensorUnits(deviceSerialNumber);

            var modal = new SensorPickerModalPage(deviceSerialNumber, currentSensors, lockedSensorUnits, SaveDeviceSensors);
            await Navigation.PushModalAsync(modal);
        }

        void Handle_ItemTapped(object sender, System.EventArgs e)
        {
            var swipedItem = (sender as Grid).BindingContext as SelectedDeviceData;
            // Tapping the swiped row again closes it and clears the selection; tapping another row
            // swipes that one open instead.
            if (swipedItem == _swipedItem)
            {
                DeviceList.ResetSwipe(false);
                _swipedItem = null;
            }
            else
            {
                DeviceList.SwipeItem(swipedItem, -DeviceList.SwipeOffset);
                _swipedItem = swipedItem;
            }
        }

        void DeviceList_SwipeStarted(object sender, Syncfusion.ListView.XForms.SwipeStartedEventArgs e)
        {
            // Records the swiped device so the remove and sensor buttons act on it.
            _swipedItem = e.ItemData as SelectedDeviceData;
        }

        void DeviceList_SwipeReset(object sender, Syncfusion.ListView.XForms.ResetSwipeEventArgs e)
        {
        }

        async void RunReport_Clicked(object sender, EventArgs e)
        {
            if (! await _viewModel.LoadReportData())
            {
                await DisplayAlert("Data Error", "Unable to retrieve report data.", "OK");
                return;
            }

            // An empty series list means the range has no data, so no chart page is pushed.
            if (_viewModel.SeriesData.SeriesList.Count == 0)
            {
                await DisplayAlert("No Data", "There is no data available during the date range selected.", "OK");
                return;
            }

            await Navigation.PushAsync(new MultiSensorChartPage(_viewModel.SeriesData));
        }
    }
}
