/*
 * Lets the user pick a date range on a Syncfusion calendar and hands the chosen range back through
 * a callback. The constructor keeps the caller's DateRange and delegate. OnAppearing seeds the
 * calendar from that range, each selection change writes the ordered dates back into the same
 * object, and OnDisappearing passes it to the delegate, so Save only needs to pop the modal.
 */
using System;
using Syncfusion.SfCalendar.XForms;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Xamarin.Forms.Xaml;

namespace GarveDor.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DateRangePickerModalPage : ContentPage
    {
        /// <summary>
        /// The caller's own DateRange object is changed in place, so it also sees the selection.
        /// </summary>
        private DateRange _dateRange;
        private SaveResultDelegate _saveResult;

        public class DateRange
        {
            public DateTime StartDate { get; set; }
            public DateTime EndDate { get; set; }
        }

        public delegate void SaveResultDelegate(DateRange dateRangeResult);

        public DateRangePickerModalPage(DateRange dateRange, SaveResultDelegate saveResult)
        {
            InitializeComponent();
            _dateRange = dateRange;
            _saveResult = saveResult;
        }

        private void Calendar_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var selectedRange = (SelectionRange) Calendar.SelectedRange;

            // A range picked backwards, such as the 10th then the 3rd, is stored as the 3rd to the
            // 10th.
            if (selectedRange.StartDate <= selectedRange.EndDate)
            {
                _dateRange.StartDate = selectedRange.StartDate;
                _dateRange.EndDate = selectedRange.EndDate;
            }
            else
            {
                _dateRange.StartDate = selectedRange.EndDate;
                _dateRange.EndDate = selectedRange.StartDate;
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            var safeAreaInsets = On<Xamarin.Forms.PlatformConfiguration.iOS>().SafeAreaInsets();
            // Adds the top safe-area inset to the header's height so the header extends below the
            // notch.
            Header.HeightRequest += safeAreaInsets.Top;

            Calendar.SelectedRange = new SelectionRange { StartDate = _dateRange.StartDate, EndDate = _dateRange.EndDate };
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            // Receives the stored range even if the user never changed the selection.
            _saveResult.Invoke(_dateRange);
        }

        private void Handle_Save(object sender, EventArgs e)
        {
            Navigation.PopModalAsync();
        }
    }
}
