using System.Linq;
using WindowsAzure.Messaging;
using Xunit;

namespace GarveDor.Tests
{
    // Push registration at login and the messages shown (issue 10).
    public class NotificationTests
    {
        [Fact]
        public void LoginRegistersThePhoneUnderTheUserAndAnotherLoginReRegisters()
        {
            using (var phone = new Phone())
            {
                phone.LogIn();
                // The hub list is process-wide, but tests run one at a time, so the last entry
                // belongs to this login.
                var hub = NotificationHub.Registrations.Last();
                Assert.Equal(new[] { "alertuser:grower@example.com" }, hub.Tags);
                var server = phone.Store.Registrations["grower@example.com"];
                Assert.Equal(hub.PNSHandle, (string)server["Token"]);
                Assert.Equal(hub.RegistrationId, (string)server["RegId"]);
                Assert.Equal("Android", (string)server["Platform"]);
                Assert.False(string.IsNullOrEmpty((string)server["DeviceInfo"]));

                phone.Do("tap MenuButton", "tap Logout", "answer Yes");
                phone.LogIn("viewer@example.com", "view123");
                // After logging out and in as another user, the phone's handle has to have exactly
                // one registration, retagged to the new user. Single fails if the old one is left
                // behind.
                var handles = NotificationHub.Registrations.Where(r => r.PNSHandle == hub.PNSHandle);
                Assert.Equal(new[] { "alertuser:viewer@example.com" }, handles.Single().Tags);
                Assert.Equal(handles.Single().RegistrationId, (string)phone.Store.Registrations["viewer@example.com"]["RegId"]);
            }
        }

        [Fact]
        public void APushShowsTheNotificationAndThePopupInTheApp()
        {
            using (var phone = new Phone())
            {
                phone.LogIn();
                var screen = phone.Do("push Frost warning at North Field 2");
                Assert.Contains("[alert] Alert Notification: Frost warning at North Field 2", screen);
                Assert.Contains("[notification] Alert Notification: Frost warning at North Field 2", screen);
            }
        }
    }
}
