using GarveDor.Models;
using GarveDor.Views;
using Xamarin.Forms;
using Xunit;

namespace GarveDor.Tests
{
    // The modal editors every configuration page opens, loaded from their XAML (issue 2).
    public class PagesTests
    {
        [Fact]
        public void DeviceNameComesBackTrimmedAndAnEmptyNameIsRefused()
        {
            using (var phone = new Phone())
            {
                string result = null;
                phone.Do();
                var page = new DeviceNameModalPage("North", 30);
                page.SaveResult += (s, e) => result = e.Result;
                Application.Current.MainPage.Navigation.PushModalAsync(page);

                // A name of spaces only trims to empty, so it is refused with an alert and
                // SaveResult is not raised.
                var screen = phone.Do("type DeviceName    ", "tap tick");
                Assert.Contains("[alert] Error: Please specific a device name.", screen);
                Assert.Null(result);

                // Leading and trailing spaces are trimmed, inner ones are kept, and the modal
                // closes on save.
                screen = phone.Do("answer OK", "type DeviceName   Orchard Hill  ", "tap tick");
                Assert.Equal("Orchard Hill", result);
                Assert.DoesNotContain("DeviceNameModalPage", screen);
            }
        }

        [Fact]
        public void DateRangeChosenOnTheCalendarComesBackThroughTheDelegate()
        {
            using (var phone = new Phone())
            {
                phone.Do();
                DateRangePickerModalPage.DateRange result = null;
                var range = new DateRangePickerModalPage.DateRange { StartDate = new System.DateTime(2026, 1, 1), EndDate = new System.DateTime(2026, 1, 7) };
                Application.Current.MainPage.Navigation.PushModalAsync(new DateRangePickerModalPage(range, r => result = r));

                // The calendar opens on the range passed in.
                Assert.Contains("Calendar: 2026-01-01 .. 2026-01-07", phone.Do());
                // The end is picked before the start, yet the returned range still has to start on
                // the earlier day.
                phone.Do("pick Calendar 2026-03-09 2026-03-02", "tap tick");
                Assert.Equal(new System.DateTime(2026, 3, 2), result.StartDate);
                Assert.Equal(new System.DateTime(2026, 3, 9), result.EndDate);
            }
        }
    }
}
