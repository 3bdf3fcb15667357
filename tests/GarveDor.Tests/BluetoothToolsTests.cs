using System.Reflection;
using System.Threading;
using GarveDor.Models;
using GarveDor.Views;
using Newtonsoft.Json.Linq;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xunit;

namespace GarveDor.Tests
{
    // Configuring a connected logger and its tools (issue 9).
    public class BluetoothToolsTests
    {
        [Fact]
        public void TheConfigurationIsShownSavedAndReadBack()
        {
            using (var phone = new Phone())
            {
                phone.Do("tap Bluetooth");
                var screen = phone.Connect(2, "ic_settings");
                Assert.Contains("East Field Station\n[Edit Name]\nUploadInterval: 30", screen);
                Assert.Contains("TimeZone: (UTC) Coordinated Universal Time", screen);
                Assert.Contains("Latitude: 41.878100\nLongitude: -87.629800", screen);
                Assert.Contains("#4 Port D | Sensor: Temperature", phone.Do("tap Ports"));

                phone.Do("tap Settings", "tap Edit Name", "type DeviceName West Mast", "tap tick", "pick LoggingInterval 30",
                    "tap Ports", "swipe PortList#4", "tap Edit", "pick Sensor Relative Humidity", "tap tick");
                Assert.StartsWith("== BluetoothPickerPage", phone.Do("tap Save"));
                // Only the start of the text is checked, and it must carry the new name. Both
                // tabs' edits go out in a single Save.
                Assert.StartsWith("%HC;3010;West Mast;41.878100;-87.629800;0;30;30;UTC;5;", Phone.Logger("30100045").ConfigurationText);

                screen = phone.Do("swipe BtDevices#2", "tap ic_settings");
                // Reopening the page reads the configuration back from the logger, so the new name
                // and port sensor show that the save reached the device.
                Assert.Contains("West Mast\n[Edit Name]\nUploadInterval: 30  (choices: 5 | 10 | 15 | 30 | 45 | 60)\nLoggingInterval: 30", screen);
                Assert.Contains("#4 Port D | Sensor: Relative Humidity", phone.Do("tap Ports"));
            }
        }

        [Fact]
        public void APupPastEighteenChannelsIsRefused()
        {
            // Ten ports of two channels each.
            using (var phone = new Phone(loggers: loggers =>
            {
                var ports = new JArray();
                for (var i = 0; i < 10; i++)
                {
                    ports.Add(JObject.Parse("{'technology': 1, 'interval': 60, 'sensors': ['18:1', '19:1']}"));
                }
                // Replacing the whole list leaves this logger as the only one, which is why it is
                // reached with Connect(1).
                loggers["loggers"] = new JArray(new JObject { ["serial"] = "31000999", ["model"] = "3100", ["ports"] = ports });
            }))
            {
                phone.Do("tap Bluetooth");
                var before = Phone.Logger("31000999").ConfigurationText;
                Assert.Contains("DigiAddress: F", phone.Connect(1, "ic_settings"));
                // Ten ports of two channels make 20, which is more than the limit of 18, so the
                // save is refused.
                Assert.Contains("[alert] Error: The configuration could not be saved: This configuration would exceed the channel limit of 18.", phone.Do("tap Save"));
                // A refused save must leave the logger's configuration exactly as it was.
                Assert.Equal(before, Phone.Logger("31000999").ConfigurationText);
            }
        }

        [Fact]
        public void SetNorthIsAcknowledged()
        {
            using (var phone = new Phone())
            {
                phone.Do("tap Bluetooth");
                phone.Connect(2, "ic_settings");
                Assert.Contains("[alert] Success: North Set", phone.Do("tap Tools", "tap Set North", "answer Yes"));
            }
        }

        [Fact]
        public void TheDevicePasswordIsChangedOnTheDeviceAndAWrongStoredOneIsRefused()
        {
            using (var phone = new Phone())
            {
                phone.Do("tap Bluetooth");
                phone.Connect(3, "ic_settings");
                // This changes the key on the device itself, from blue42 to green7.
                phone.Do("tap Edit Password", "type Current Device Key blue42", "type New Device Key green7", "tap tick");
                Assert.Equal("green7", Phone.Logger("30200077").Password);

                // The key the app stores is still the old blue42, so the device refuses the Wi-Fi
                // save.
                var screen = phone.Do("tap Save Password", "type Current Device Key blue42", "tap tick", "tap Tools", "tap Wi-Fi Settings", "tap Save");
                Assert.Contains("[alert] Error: The settings could not be saved: Permission denied.", screen);

                phone.Do("answer OK", "tap Cancel", "tap Settings", "tap Save Password", "type Current Device Key green7", "tap tick", "tap Tools", "tap Wi-Fi Settings", "type SSID Barn", "tap Save");
                // Only the SSID was typed, so the saved text keeps the existing Wi-Fi password
                // after the separator.
                Assert.Equal("Barn;harvest2024", Phone.Logger("30200077").ModemSettings);
            }
        }

        [Fact]
        public void TheCommandConsoleRefusesAWrongKeyAndStreamsOutputWhenOpened()
        {
            using (var phone = new Phone())
            {
                phone.Do("tap Bluetooth");
                phone.Connect(2, "ic_settings");
                // A wrong key is refused, and the console does not open.
                var screen = phone.Do("tap Tools", "tap Command Interface", "type Command Interface Key AAAAAAAAAAAA", "tap tick");
                Assert.Contains("[alert] Error: This key is not valid.", screen);

                phone.Do("answer OK", "tap close.png");
                var navigation = Application.Current.MainPage.Navigation;
                // The console is opened directly, past the key check, with the device held in the
                // picker page's private _connectedDevice field. Renaming that field breaks this
                // test.
                var device = (BluetoothDevice)typeof(BluetoothPickerPage).GetField("_connectedDevice", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(navigation.NavigationStack[0]);
                var console = new BluetoothCmdModalPage(ref device);
                navigation.PushModalAsync(console);
                Assert.Contains("Serial: 30100045 | Clock: ", phone.Do("type Cmd status", "tap ic_play"));

                phone.Do("type Cmd stream", "tap ic_pause");
                Assert.Contains("Streaming readings", phone.Until(" bat 93% sig -71 "));
                var paused = phone.Do("tap ic_pause");
                Assert.Contains("[ic_play]", paused);
                // Nothing must change on screen for 1.5 s while paused, which shows the output
                // really stopped.
                Thread.Sleep(1500);
                Assert.Equal(paused, phone.Do("show"));

                var resumed = phone.Do("tap ic_play");
                Assert.NotEqual(paused, resumed);
                phone.Do("tap ic_copy.png");
                // Copy puts the console output on the clipboard, and its first line must be on
                // screen.
                Assert.Contains(Clipboard.GetTextAsync().Result.Split('\n')[0], resumed);
                Assert.DoesNotContain("Streaming readings", phone.Do("tap ic_trash.png"));
                Assert.StartsWith("== BluetoothConfigPage", phone.Do("back"));
                Assert.False(((GarveDor.ViewModels.BluetoothCmdViewModel)console.BindingContext).Playing);   // the back button stops the output too
            }
        }

        [Fact]
        public void ModemSettingsWithSeparatorsAreSavedAndReadBack()
        {
            using (var phone = new Phone())
            {
                phone.Do("tap Bluetooth");
                phone.Connect(2, "ic_settings");
                Assert.Contains("APN: [internet.example]\nUser: [user]\nPassword: [pass]", phone.Do("tap Tools", "tap Modem Settings"));
                phone.Do("type APN apn;x", @"type User us\er", @"type Password p;w\", "tap Save", "answer Yes");
                // Semicolons and backslashes are escaped with a backslash: "apn;x" becomes apn\;x,
                // us\er becomes us\\er, and p;w\ becomes p\;w\\, all joined with plain semicolons.
                Assert.Equal(@"apn\;x;us\\er;p\;w\\", Phone.Logger("30100045").ModemSettings);
                // Read back, the escapes are removed and the typed values return unchanged.
                Assert.Contains(@"APN: [apn;x]" + "\n" + @"User: [us\er]" + "\n" + @"Password: [p;w\]", phone.Do("tap Modem Settings"));
            }
        }

        [Fact]
        public void WifiSettingsAreSavedAndReadBackAndTheMacIsCopied()
        {
            // Index 2 is the third logger, 30200077. Its password is emptied here, and the save
            // below succeeds without a device key being entered first.
            using (var phone = new Phone(loggers: loggers => loggers["loggers"][2]["password"] = ""))
            {
                phone.Do("tap Bluetooth");
                phone.Connect(3, "ic_settings");
                var screen = phone.Do("tap Tools", "tap Wi-Fi Settings");
                Assert.Contains("SSID: [OrchardNet]\nPassword: [harvest2024]\nD4:3A:2C:30:00:77", screen);
                phone.Do("type SSID Barn;5G", @"type Password x\y", "tap Save");
                Assert.Contains(@"SSID: [Barn;5G]" + "\n" + @"Password: [x\y]", phone.Do("tap Wi-Fi Settings"));

                Assert.Contains("MAC address copied to clipboard", phone.Do("tap Copy"));
                Assert.Equal("D4:3A:2C:30:00:77", Clipboard.GetTextAsync().Result);
            }
        }

        [Fact]
        public void SavingToUsbShowsProgressAndTheResult()
        {
            using (var phone = new Phone())
            {
                phone.Do("tap Bluetooth");
                Assert.Contains("SaveAllBtn [Save all data]", phone.Connect(2, "ic_flashdrive"));
                phone.Do("tap SaveNewBtn");
                Assert.Contains("ProgressIndicator: 100%\nProgress: Done", phone.Until("Progress: Done"));
                phone.Do("back", "swipe BtDevices#2", "tap ic_flashdrive", "tap SaveAllBtn");
                Assert.Contains("ProgressIndicator: 100%\nProgress: Done", phone.Until("Progress: Done"));

                // Saving from logger #1 must end in Error, not Done.
                phone.Do("back", "tap BtDevices#1", "swipe BtDevices#1", "tap ic_flashdrive", "tap SaveNewBtn");
                Assert.Contains("Progress: Error", phone.Until("Progress: Error"));
            }
        }
    }
}
