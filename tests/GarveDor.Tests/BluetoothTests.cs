using System.Threading;
using Xunit;

namespace GarveDor.Tests
{
    // Finding and connecting to loggers, live readings, unit preferences and the GATT explorer (issue 8).
    public class BluetoothTests
    {
        [Fact]
        public void TheLoginPageFindsAndConnectsLoggersAndGoesBackToLogin()
        {
            using (var phone = new Phone())
            {
                var screen = phone.Do("tap Bluetooth", "tap ScanToggle");
                // Later tests connect by list position, so this order matters: #2 is 30100045 and
                // #3 is 30200077.
                Assert.Contains("#1 31000123\n  #2 30100045\n  #3 30200077", screen);
                phone.Do("tap BtDevices#2");
                Assert.True(Phone.Logger("30100045").IsConnected);

                // Going back to the login page must also drop the connection.
                Assert.StartsWith("== LoginPage", phone.Do("tap BackButton"));
                Assert.False(Phone.Logger("30100045").IsConnected);
            }
        }

        [Fact]
        public void CancellingWhileConnectingLeavesTheLoggerUnconnected()
        {
            // Index 1 is the second logger, the one tapped as BtDevices#2; the 5000 ms connect
            // delay keeps it connecting long enough for Cancel to be tapped.
            using (var phone = new Phone(loggers: loggers => loggers["loggers"][1]["connectDelayMs"] = 5000))
            {
                Assert.Contains("Connecting...", phone.Do("tap Bluetooth", "tap ScanToggle", "tap BtDevices#2"));
                Assert.DoesNotContain("Connecting...", phone.Do("tap Cancel"));
                // This waits past the 5000 ms delay, so a connect that went on after Cancel would
                // have finished by now and shown up as connected.
                Thread.Sleep(5500);
                phone.Do("show");
                Assert.False(Phone.Logger("30100045").IsConnected);
            }
        }

        [Fact]
        public void LiveReadingsUpdateAndForceUploadIsAcknowledgedExceptOnAPup()
        {
            using (var phone = new Phone())
            {
                phone.LogIn();
                phone.Do("tap MenuButton", "tap Bluetooth");
                var first = phone.Connect(2, "ic_thermometer");
                Assert.Contains("East Field Station\n30100045\nUploadButton [upload.png]", first);
                Assert.Contains("Time Since Last Upload: 22 minute(s)", first);
                Assert.Contains("#1 Modem Signal Strength | -71\n  #2 Battery Level | 93 %\n  #3 Wind Speed | 3.4 mph", first);
                Assert.Contains("#6 Temperature | 18.6 °F", first);

                // The readings refresh on their own, so this waits for the page to change without
                // any tap.
                var next = phone.Until(shown => shown != first);
                Assert.StartsWith("== BluetoothCurrentConditionsPage", next);
                Assert.NotEqual(first, next);

                // A forced upload resets the time since last upload to zero, both on screen and on
                // the logger.
                Assert.Contains("Time Since Last Upload: 0 minute(s)", phone.Do("tap UploadButton"));
                Assert.Equal(0, Phone.Logger("30100045").LastUploadMinutes);

                phone.Do("back");
                // Logger #1 is the Pup, and its page has no upload button.
                var pup = phone.Do("tap BtDevices#1", "swipe BtDevices#1", "tap ic_thermometer");
                Assert.Contains("North Greenhouse Pup", pup);
                Assert.DoesNotContain("UploadButton", pup);
            }
        }

        [Fact]
        public void UnitPreferencesShowInLiveReadingsAndGoToTheServerOnlyWhenLoggedIn()
        {
            using (var phone = new Phone())
            {
                var screen = phone.Do("tap Bluetooth", "tap Preferences", "pick Temperature °C", "back");
                Assert.StartsWith("== BluetoothPickerPage", screen);
                var culture = System.Globalization.CultureInfo.CurrentCulture;
                System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");   // the logger still writes 18.6
                screen = phone.Connect(2, "ic_thermometer");
                System.Globalization.CultureInfo.CurrentCulture = culture;
                // The logger reports 18.6 °F, and (18.6 − 32) × 5 / 9 ≈ −7.4 °C, written with a
                // comma under de-DE. The culture was restored above, before any assertion could
                // fail.
                Assert.Contains("#6 Temperature | -7,4 °C", screen);
                // With no one logged in, the preference stays on the phone and the stored value
                // remains 0.
                Assert.Equal(0, phone.Store.UnitPref(phone.Store.FindUser("grower@example.com"), 1));
            }
            using (var phone = new Phone())
            {
                phone.LogIn();
                phone.Do("tap MenuButton", "tap Bluetooth", "tap Preferences", "pick Temperature °C", "back");
                Assert.Equal(2, phone.Store.UnitPref(phone.Store.FindUser("grower@example.com"), 1));
            }
        }

        [Fact]
        public void TheGattExplorerWritesTextThatIsReadBack()
        {
            using (var phone = new Phone())
            {
                phone.Do("tap Bluetooth");
                Assert.Contains("#5 Current Time Service | 00001805-0000-1000-8000-00805f9b34fb", phone.Connect(2, "GATT"));
                var screen = phone.Do("tap BtServices#3");
                Assert.Contains("#7 Unknown characteristic | c0665296-032c-4475-8807-ec4aa6f995a1 | Read | Write | Value: internet.example;user;pass", screen);
                Assert.Contains("#8 Unknown characteristic | 6ecdf313-5ebe-401b-a729-44ac9d457e5c | Read | Value: D4:3A:2C:30:00:45", screen);

                // "a;b;c" is the bytes 61 3b 62 3b 63.
                Assert.Contains("Hex: [613b623b63]", phone.Do("tap BtCharacteristics#7", "type Text a;b;c", "tap Hex"));
                screen = phone.Do("tap Write", "back", "tap BtServices#3");
                Assert.Contains("| Read | Write | Value: a;b;c", screen);
                // Characteristic #7 holds the modem settings, so the text written here replaces
                // them on the logger.
                Assert.Equal("a;b;c", Phone.Logger("30100045").ModemSettings);
            }
        }

        [Fact]
        public void ADroppedLinkGivesTheNotConnectedMessage()
        {
            using (var phone = new Phone())
            {
                phone.Do("tap Bluetooth");
                phone.Connect(2, "ic_thermometer");
                // After the link is dropped, the next action must report that the logger is not
                // connected.
                Assert.True(Phone.Logger("30100045").DropLink());
                Assert.Contains("[alert] Error: Not Connected", phone.Do("tap UploadButton"));
            }
        }
    }
}
