using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GarveDor.Tests
{
    // Device details, current conditions, favourites and the sensor chart (issue 4).
    public class DeviceTests
    {
        [Fact]
        public void DetailsShowTheConfigStatusAndResetTheBatteryAfterConfirming()
        {
            using (var phone = new Phone())
            {
                phone.LogIn();
                // The details checked here belong to serial 31000123, as the battery check below
                // shows.
                var screen = phone.Do("swipe EquipmentListView#2", "tap ic_details");
                Assert.Contains("Configuration sent ", screen);
                Assert.Contains("Last Upload: ", screen);
                // Reset Battery asks first, and nothing changes until Yes is answered.
                Assert.Contains("[alert] Reset Battery: Have you recently changed the battery in this device?", phone.Do("tap Reset Battery"));
                screen = phone.Do("answer Yes");
                Assert.Contains("[alert] Reset Battery: Battery level reset", screen);
                Assert.Contains("Battery: 100%", screen);
                // The reset reaches the server's record, not only the screen.
                Assert.Equal(100, (int)phone.Store.DeviceBySerial("31000123")["BatteryLevel1"]);

                // Moves the last upload 400 minutes (24,000 seconds) back, so this row's status
                // icon turns to NotOK.png once the list is shown again.
                phone.Store.DeviceBySerial("15000234")["LastUploadTime"] = System.DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 400 * 60;
                // The alert has to be dismissed with OK before navigating. The row is read after
                // returning from the details of row 1.
                Assert.Contains("#1 Main Retriever | sn 15000234 | (battery5.png) | (battery5.png) | (signal4.png) | (NotOK.png)",
                    phone.Do("answer OK", "back", "swipe EquipmentListView#1", "tap ic_details", "back"));
            }
        }

        [Fact]
        public void BatteryReminderAndSetupModeChangeTheServersDataAndAFailedCallRevertsTheBox()
        {
            using (var phone = new Phone())
            {
                phone.LogIn();
                // Toggling the reminder box saves at once, with no confirmation, as the server's
                // IgnoreBatteryLevels shows.
                phone.Do("swipe EquipmentListView#2", "tap ic_details", "toggle BatteryIgnored");
                Assert.True((bool)phone.Store.DeviceBySerial("31000123")["IgnoreBatteryLevels"]);

                // Setup mode asks for confirmation because it raises battery use. ic_wrench_wait
                // then marks it as pending.
                Assert.Contains("[alert] Are you sure?: Setup mode will increase your battery usage. Are you sure?", phone.Do("toggle SetupMode"));
                var screen = phone.Do("answer Yes");
                Assert.Contains("[alert] Setup Mode Enabled: Setup mode will commence after next modem communication utilizing a 5-minute upload interval.", screen);
                Assert.Contains("(ic_wrench_wait)", screen);

                // With the server stopped, unticking the box fails. It has to return to ticked,
                // the state saved above.
                phone.StopServer();
                screen = phone.Do("answer OK", "toggle BatteryIgnored");
                Assert.Contains("[alert] Network Error: There is a network problem preventing this change being saved.", screen);
                Assert.Contains("BatteryIgnored: [x] Ignore battery reminders", screen);
            }
        }

        [Fact]
        public void CurrentConditionsListTheSensorsAndTheStarMarksAFavorite()
        {
            using (var phone = new Phone())
            {
                phone.LogIn();
                var screen = phone.Do("swipe EquipmentListView#7", "tap ic_thermometer");
                Assert.Contains("North Field Station\nWatchDog 2900ET Weather Station\n30100045\nData Time: ", screen);
                Assert.Contains("#1 PAR Light | Current: ", screen);
                Assert.Contains("#3 Relative Humidity | Current: ", screen);

                // Tapping the star stays on Current Conditions, and "show" redraws the page so the
                // new star can be read.
                Assert.Contains("#1 PAR Light | Current: ", phone.Do("tap SensorList#1 notfavorite.png"));
                Assert.Contains("(par.png) | (favorite.png)", phone.Do("show"));
                Assert.Contains("PAR Light", phone.Do("back", "tap MenuButton", "tap Favorites"));
                // Tapping the filled star again removes the favourite.
                Assert.Contains("(par.png) | (notfavorite.png)", phone.Do("back", "swipe EquipmentListView#7", "tap ic_thermometer", "tap SensorList#1 favorite.png"));
            }
        }

        [Fact]
        public void ReadOnlyUsersCannotMarkFavorites()
        {
            using (var phone = new Phone())
            {
                phone.LogIn("viewer@example.com", "view123");
                // For a read-only user neither the star nor the row does anything: the page stays
                // and the star stays empty.
                var screen = phone.Do("swipe EquipmentListView#7", "tap ic_thermometer", "tap SensorList#3 notfavorite.png", "tap SensorList#3");
                Assert.StartsWith("== CurrentConditionsPage", screen);
                Assert.Contains("(rh.png) | (notfavorite.png)", screen);
            }
        }

        [Fact]
        public void TheSensorChartShowsTheSensorsReadingsWithTheUnitOnItsAxis()
        {
            // 24 readings from 50 to 73, so the first and last points and the first axis labels
            // are known.
            var values = new JArray(Enumerable.Range(50, 24));
            using (var phone = new Phone(data => data["Readings"].First(r => (string)r["Serial"] == "30100045" && (int)r["SensorTypeId"] == 24)["Values"] = values))
            {
                phone.LogIn();
                var screen = phone.Do("swipe EquipmentListView#7", "tap ic_thermometer", "tap SensorList#2");
                Assert.Contains("DeviceName: North Field Station (30100045)", screen);
                Assert.Matches(@"LineSeries : 24 points, \S+ \S+ 50 \.\. \S+ \S+ 73", screen);
                Assert.Contains("axis : 50°F, 51°F, 52°F", screen);
            }
        }

        [Fact]
        public void FavoritesAreGroupedByDeviceAndRefresh()
        {
            using (var phone = new Phone())
            {
                phone.LogIn();
                var screen = phone.Do("tap MenuButton", "tap Favorites");
                Assert.Contains("-- North Field Station (30100045) --\n  #1 Air Temp | Current: ", screen);
                Assert.Contains("-- Vineyard Pup 1 (31000123) --\n  #2 Root zone", screen);

                ((JArray)phone.Store.FindUser("grower@example.com")["Favorites"]).RemoveAt(0);
                // The server's first favourite, the Air Temp listed first above, was just removed,
                // and a pull to refresh has to drop it.
                Assert.DoesNotContain("Air Temp", phone.Do("refresh PullToRefresh"));
            }
        }
    }
}
