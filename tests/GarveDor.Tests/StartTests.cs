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
                Assert.Contains("Version: 4.5.1, Build: 451", screen);
                Assert.IsType<Xamarin.Forms.NavigationPage>(Xamarin.Forms.Application.Current.MainPage);
            }
        }

        [Fact]
        public void LoginListsTheCustomersEquipment()
        {
            using (var phone = new Phone())
            {
                var screen = phone.LogIn();
                Assert.StartsWith("== EquipmentPage ==", screen);
                Assert.Contains("CustomerName: Acme Farms", screen);
                Assert.Contains("#7 North Field Station | sn 30100045", screen);
                Assert.DoesNotContain("Orchard Hill Station", screen);
            }
        }
    }
}
