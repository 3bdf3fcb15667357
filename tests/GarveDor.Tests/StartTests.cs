using System.Linq;
using GarveDor.Helpers;
using Xamarin.Forms;
using Xunit;

namespace GarveDor.Tests
{
    // Start, login and the equipment list (issue 3).
    public class StartTests
    {
        [Fact]
        public void StartShowsTheLoginOverTheEquipmentListWithTheManifestVersion()
        {
            using (var phone = new Phone())
            {
                var screen = phone.Do();
                Assert.StartsWith("== LoginPage: Login ==", screen);
                Assert.Contains("Version: Version: 4.5.1, Build: 451", screen);
                // The login sits over the equipment page, which is already the navigation root.
                Assert.IsType<Views.EquipmentPage>(((NavigationPage)Application.Current.MainPage).RootPage);
            }
        }

        [Fact]
        public void LoginListsTheCustomersEquipmentAndRefreshReloadsIt()
        {
            using (var phone = new Phone())
            {
                var screen = phone.LogIn();
                Assert.StartsWith("== EquipmentPage ==", screen);
                Assert.Contains("CustomerName: Acme Farms", screen);
                Assert.Contains("(bell.png)", screen);
                Assert.Contains("#7 North Field Station | sn 30100045 | (battery5.png) | (battery5.png) | (signal3.png) | (OK.png)", screen);
                // This station must not appear for this login.
                Assert.DoesNotContain("Orchard Hill Station", screen);

                // Changing the stored record and then refreshing shows that refresh fetches the
                // list again rather than reusing the first result.
                phone.Store.DeviceBySerial("30100045")["DeviceName"] = "Renamed Station";
                Assert.Contains("#7 Renamed Station | sn 30100045", phone.Do("refresh PullToRefresh"));
            }
        }

        [Fact]
        public void HostBeforeTheEmailSendsTheCallsToThatHost()
        {
            using (var phone = new Phone())
            {
                // A "dev$" prefix picks the host. The blue list background is checked as the
                // visible sign of that host.
                phone.LogIn("dev$grower@example.com");
                Assert.Equal("dev", Settings.Host);
                var list = (Syncfusion.ListView.XForms.SfListView)Application.Current.MainPage.Navigation.NavigationStack[0].FindByName("EquipmentListView");
                Assert.Equal(Color.Blue, list.BackgroundColor);
            }
        }

        [Fact]
        public void BadUserNamesAndPasswordsAreRefused()
        {
            using (var phone = new Phone())
            {
                Assert.Contains("[alert] Login: This is an invalid user name.", phone.LogIn("grower"));
                // The first alert must be answered before the fields can be typed into again.
                Assert.Contains("[alert] Login: Invalid login", phone.Do("answer OK", "type Email grower@example.com", "type Password wrong", "tap Login"));
                Assert.StartsWith("== LoginPage", phone.Do("answer OK"));
                // Both refusals are also checked on the service itself, not just the page.
                // Task.Run keeps the blocking .Result off the test thread.
                Assert.False(System.Threading.Tasks.Task.Run(() => new GarveDor.Services.ApiServices().LoginAsync("grower", "grow123")).Result.Success);
                Assert.False(System.Threading.Tasks.Task.Run(() => new GarveDor.Services.ApiServices().LoginAsync("grower@example.com", "wrong")).Result.Success);
            }
        }

        [Fact]
        public void NewUserOrForgotPasswordShowsTheServersMessage()
        {
            using (var phone = new Phone())
            {
                var screen = phone.Do("type Email viewer@example.com", "tap New User or Forgot Password");
                Assert.Contains("[alert] Forgot Password: A reset link has been sent to viewer@example.com.", screen);
            }
        }

        [Fact]
        public void LogoutAfterConfirmingDropsTheTokenAndShowsTheLogin()
        {
            using (var phone = new Phone())
            {
                phone.LogIn();
                var screen = phone.Do("tap MenuButton", "tap Logout");
                Assert.Contains("[alert] Logout: Are you sure you want to logout?", screen);
                Assert.StartsWith("== LoginPage", phone.Do("answer Yes"));
                Assert.Null(Settings.Token);
            }
        }

        [Fact]
        public void AStoppedServerGivesTheLoginPagesErrorNotACrash()
        {
            using (var phone = new Phone())
            {
                phone.StopServer();
                var screen = phone.LogIn();
                Assert.StartsWith("== LoginPage", screen);
                // Only the alert title is checked, so any error text passes.
                Assert.Contains("[alert] Login: ", screen);
            }
        }
    }
}
