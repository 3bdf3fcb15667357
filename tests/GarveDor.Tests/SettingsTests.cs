using System.Linq;
using GarveDor.ThemeResources;
using Xamarin.Forms;
using Xunit;

namespace GarveDor.Tests
{
    // Alerts, settings, serial-number lookup, help and about (issue 6).
    public class SettingsTests
    {
        [Fact]
        public void AlertsShowActiveOnesFirstAndAllOnTheOtherTab()
        {
            using (var phone = new Phone())
            {
                phone.LogIn();
                var screen = phone.Do("tap MenuButton", "tap Alerts");
                // The first tab leaves out the Frost alert, which only All lists.
                Assert.Contains("#1 North Field Station | Humidity > 20 % !", screen);
                Assert.DoesNotContain("Frost", screen);
                screen = phone.Do("tap All");
                Assert.Contains("South Orchard Station | Frost < 20 °F", screen);
                Assert.Contains("Barn CatM1 | No alerts set", screen);

                // A threshold changed on the server shows after a pull to refresh.
                phone.Store.Alerts.OfType<Newtonsoft.Json.Linq.JObject>().First(a => (int)a["Id"] == 10)["Threshold"] = 25;
                Assert.Contains("South Orchard Station | Frost < 25 °F", phone.Do("refresh PullToRefresh"));
            }
        }

        [Fact]
        public void EquipmentOrderChosenInSettingsSortsTheListOnReturn()
        {
            using (var phone = new Phone())
            {
                phone.LogIn();
                // Serials sort as text: 3A000789 comes before 31000123 because 'A' sorts after
                // '1', and 15000234 ends the eight rows.
                var screen = phone.Do("tap MenuButton", "tap Settings", "pick EquipmentOrder Serial Number, Descending", "back");
                Assert.Contains("#1 Vineyard Repeater | sn 3A000789", screen);
                Assert.Contains("#8 Main Retriever | sn 15000234", screen);
            }
        }

        [Fact]
        public void ASecondAccountSwitchesTheCustomerAndItsEquipment()
        {
            using (var phone = new Phone())
            {
                phone.LogIn();
                // Switching customer reloads the list with that customer's equipment only.
                var screen = phone.Do("tap MenuButton", "tap Settings", "pick Customer Beta Orchards", "back");
                Assert.Contains("CustomerName: Beta Orchards", screen);
                Assert.Contains("#2 Orchard Hill Station | sn 30200077", screen);
                Assert.DoesNotContain("North Field Station", screen);
            }
        }

        [Fact]
        public void DisplayModeSwapsTheThemeAndItsColors()
        {
            using (var phone = new Phone())
            {
                phone.LogIn();
                // The same label is checked before and after, so the theme change has to update
                // existing views, not only new ones.
                var equipmentPage = ((NavigationPage)Application.Current.MainPage).RootPage;
                var title = ((StackLayout)equipmentPage.FindByName("Header")).Children.OfType<Label>().First();
                Assert.Equal(Color.Black, title.TextColor);

                phone.Do("tap MenuButton", "tap Settings", "pick DisplayMode Dark/Night Mode");
                // The dark theme replaces the merged dictionary rather than adding to it.
                Assert.IsType<DarkTheme>(Application.Current.Resources.MergedDictionaries.Single());
                Assert.Equal(OSAppTheme.Dark, Application.Current.UserAppTheme);
                Assert.Equal(Color.White, title.TextColor);
            }
        }

        [Fact]
        public void AUnitPreferenceIsSavedOnLeavingAndShowsInCurrentConditions()
        {
            using (var phone = new Phone())
            {
                phone.LogIn();
                // The preference is saved when Settings is left.
                phone.Do("tap MenuButton", "tap Settings", "pick Temperature °C", "back");
                Assert.Equal(2, phone.Store.UnitPref(phone.Store.FindUser("grower@example.com"), 1));
                var screen = phone.Do("swipe EquipmentListView#7", "tap ic_thermometer");
                // Current values may be negative or decimal.
                Assert.Matches(@"#2 Air Temp \| Current: [-\d.]+ °C", screen);
            }
        }

        [Fact]
        public void AdminsLookUpASerialNumberAndChangeToItsCustomer()
        {
            using (var phone = new Phone())
            {
                phone.LogIn("admin@example.com", "admin123");
                // Typing the serial runs the lookup, with no button tapped.
                var screen = phone.Do("tap MenuButton", "tap Lookup S/N", "type SerialNumber 99999999");
                Assert.Contains("Status: No equipment found with that serial number", screen);
                screen = phone.Do("type SerialNumber 30200077");
                Assert.Contains("Customer: Beta Orchards", screen);
                Assert.Contains("Name: Orchard Hill Station", screen);
                // Change Customer switches to the found customer and shows its equipment list.
                screen = phone.Do("tap Change Customer");
                Assert.Contains("CustomerName: Beta Orchards", screen);
                Assert.Contains("Orchard Hill Station | sn 30200077", screen);
            }
        }

        [Fact]
        public void OnlyAdminsHaveTheLookupEntry()
        {
            using (var phone = new Phone())
            {
                phone.LogIn();
                // Accounts that are not admins do not get the entry.
                Assert.DoesNotContain("Lookup S/N", phone.Do("tap MenuButton"));
            }
        }

        [Fact]
        public void HelpListsTheIconsAndAboutShowsTheAppInfo()
        {
            using (var phone = new Phone())
            {
                phone.LogIn();
                var screen = phone.Do("tap MenuButton", "tap Help");
                Assert.Contains("#3 (OK.png) | Device is reporting regularly", screen);
                Assert.Contains("#21 (ic_flashdrive) | Save data to a USB flash device", screen);
                screen = phone.Do("back", "tap MenuButton", "tap About");
                Assert.Contains("GarveDor\nCopyright © GarveDor\nVersion: 4.5.1\nBuild: 451", screen);
            }
        }
    }
}
