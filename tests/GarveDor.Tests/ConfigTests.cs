using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GarveDor.Tests
{
    // Cloud configuration of WatchDog, Pup, Retriever and Repeater devices (issue 7).
    public class ConfigTests
    {
        /// <summary>
        /// This reads the saved configuration straight from the store, so the checks do not go
        /// through the app's own display.
        /// </summary>
        static JObject Configuration(Phone phone, string serial) => (JObject)phone.Store.DeviceBySerial(serial)["Configuration"];

        [Fact]
        public void WatchDogSettingsAndPortsAreSavedAndTheListShowsTheNewName()
        {
            // Ports E and F empty, so a two-port sensor can take them.
            using (var phone = new Phone(data => ((JObject)data["Devices"].First(d => (string)d["SerialNumber"] == "30100045")["Configuration"]["WatchDog"]).Remove("PortESensorType_ID")))
            {
                phone.LogIn();
                // EquipmentListView#7 is device 30100045, as the list check after the save
                // confirms.
                phone.Do("swipe EquipmentListView#7", "tap ic_settings", "tap Edit", "type DeviceName East Ridge", "tap tick");
                phone.Do("pick LoggingInterval 30", "pick TimeZone (UTC-05:00) Eastern Time (US & Canada)", "toggle Dst");
                var screen = phone.Do("tap Ports", "swipe PortList#5", "tap Edit", "pick Sensor Wind Speed & Direction", "type Nickname Mast", "tap tick");
                Assert.Contains("#5 Port E | Sensor: Wind Speed & Direction | Mast", screen);
                // Choosing a two-port sensor for Port E also fills Port F with its paired sensor,
                // which is why both ports had to be empty.
                Assert.Contains("#6 Port F | Sensor: Wind Direction", screen);

                screen = phone.Do("tap Save", "refresh EquipmentListView");
                Assert.Matches(@"#\d East Ridge \| sn 30100045", screen);
                var watchDog = Configuration(phone, "30100045")["WatchDog"];
                Assert.Equal(30, (int)watchDog["Interval"]);
                // The picked display name is saved as the time zone ID "Eastern Standard Time".
                Assert.Equal("Eastern Standard Time", (string)watchDog["TimeZone"]);
                // Toggling Dst turned it off, so it was on before the edit.
                Assert.False((bool)watchDog["DstEnabled"]);
                Assert.Equal(33, (int)watchDog["PortESensorType_ID"]);
                // Port E keeps the chosen sensor, and Port F gets the paired one.
                Assert.Equal(34, (int)watchDog["PortFSensorType_ID"]);
                Assert.Equal("Mast", (string)watchDog["PortENickName"]);
            }
        }

        [Fact]
        public void WatchDogSoilTypeIsSavedForTheModelsSoilPorts()
        {
            using (var phone = new Phone())
            {
                phone.LogIn();
                Assert.Contains("#4 Port D | Sensor: Soil Moisture | Soil Type: Loam", phone.Do("swipe EquipmentListView#8", "tap ic_settings", "tap Ports"));
                Assert.Contains("#3 Port C | Sensor: Soil Moisture | Soil Type: Clay", phone.Do("swipe PortList#3", "tap Edit", "pick SoilType Clay", "tap tick.png"));
                phone.Do("tap Save");
                var soilTypes = Configuration(phone, "30100046")["WatchDog"]["SensorSoilTypes"];
                // Soil types are saved per port in port order. Port C now has Clay, and D keeps
                // its Loam.
                Assert.Equal(new[] { "C:3", "D:2" }, soilTypes.Select(s => s["Port"] + ":" + s["SoilTypeId"]));
            }
        }

        [Fact]
        public void PupPortsAreSavedAndTheChannelLimitIsKept()
        {
            // The limit for model 3320 is lowered to 3 so that adding a Temp/RH Probe goes over
            // it.
            using (var phone = new Phone(data => data["Models"].First(m => (string)m["ModelNum"] == "3320")["MaxChannels"] = 3))
            {
                phone.LogIn();
                var screen = phone.Do("swipe EquipmentListView#2", "tap ic_settings", "pick LoggingInterval 60", "pick Battery Lithium D", "tap Ports", "swipe PortList#3", "tap Edit",
                    "pick Sensor Temp/RH Probe", "tap tick");
                Assert.Contains("#3 Port C | Sensor: Temp/RH Probe", screen);
                Assert.Contains("[alert] Channel Limit Exceeded: This configuration would exceed the channel limit of 3.", phone.Do("tap Save"));

                // Removing the sensor from Port A brings the total back under the limit, so the
                // save goes through.
                screen = phone.Do("answer OK", "swipe PortList#1", "tap Edit", "pick Sensor No Sensor", "tap tick", "tap Save");
                Assert.StartsWith("== EquipmentPage", screen);
                var pup = Configuration(phone, "31000123")["Pup"];
                Assert.Equal(60, (int)pup["ReportingInterval"]);
                // Port 1 now has no sensor and is left out of the saved ports.
                Assert.Equal(new[] { 2, 3 }, pup["CfgPupPorts"].Select(p => (int)p["PortNumber"]).OrderBy(n => n));
                // The Temp/RH Probe is saved as two sensor entries on the one port.
                Assert.Equal(new[] { 24, 25 }, pup["CfgPupPorts"].First(p => (int)p["PortNumber"] == 3)["CfgPupPortsSensors"].Select(s => (int)s["SensorType_ID"]));
            }
        }

        [Fact]
        public void RetrieverAndRepeaterFieldsAreSaved()
        {
            using (var phone = new Phone())
            {
                phone.LogIn();
                phone.Do("swipe EquipmentListView#1", "tap ic_settings", "pick UploadInterval 60", "pick RetrieverBattery Alkaline AA", "pick TimeZone (UTC) Coordinated Universal Time", "tap Save");
                var retriever = Configuration(phone, "15000234")["Retriever"];
                // The Retriever upload interval is saved as a string, not a number.
                Assert.Equal("60", (string)retriever["UploadInterval"]);
                Assert.Equal("UTC", (string)retriever["TimeZone"]);

                phone.Do("swipe EquipmentListView#3", "tap ic_settings", "tap Edit", "type DeviceName Relay 2", "tap tick", "pick Battery Lithium D", "tap Save");
                // The repeater's settings are kept under the "Pup" key.
                var repeater = Configuration(phone, "3A000789")["Pup"];
                Assert.Equal("Relay 2", (string)repeater["Name"]);
            }
        }

        [Fact]
        public void LocateMovesThePinToThePhonesPositionAndFetchesTheAltitude()
        {
            using (var phone = new Phone(position: "41.5,-88.1"))
            {
                phone.LogIn();
                var culture = System.Globalization.CultureInfo.CurrentCulture;
                System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");   // a phone that writes 41,5
                var screen = phone.Do("swipe EquipmentListView#3", "tap ic_settings", "tap Locate");
                System.Globalization.CultureInfo.CurrentCulture = culture;
                // Coordinates are shown with a dot and six decimals even though the phone's
                // culture uses a comma.
                Assert.Contains("pin My location: 41.500000, -88.100000", screen);
                Assert.Contains("pin WatchDog Pup Repeater 3340: 41.737000, -88.232100", screen);
                screen = phone.Do("tap Move device to my location");
                Assert.Contains("pin My location: 41.500000, -88.100000", screen);
                screen = phone.Do("tap tick");
                Assert.Contains("Latitude: 41.500000\nLongitude: -88.100000\nAltitude: ", screen);
                // After the move, the altitude shown must not be 208.
                Assert.DoesNotContain("Altitude: 208", screen);
            }
            using (var phone = new Phone())
            {
                phone.LogIn();
                // With no phone position available, Locate stays disabled, showing that it is
                // still finding the location.
                Assert.Contains("LocateButton [Finding location...] (disabled)", phone.Do("swipe EquipmentListView#3", "tap ic_settings", "tap Locate"));
            }
        }

        [Fact]
        public void ReadOnlyUsersCannotSaveAndCancellingChangesAsksFirst()
        {
            using (var phone = new Phone())
            {
                phone.LogIn("viewer@example.com", "view123");
                var screen = phone.Do("swipe EquipmentListView#2", "tap ic_settings", "pick LoggingInterval 60", "tap Save");
                Assert.Contains("[alert] Permission Denied: Read-only users cannot save device configurations", screen);
                screen = phone.Do("answer OK", "tap Cancel");
                Assert.Contains("[alert] Are you sure?: You have unsaved changes.  Are you sure?", screen);
                Assert.StartsWith("== EquipmentPage", phone.Do("answer Yes"));
                // Neither the refused save nor the cancel changes the stored interval of 15.
                Assert.Equal(15, (int)Configuration(phone, "31000123")["Pup"]["ReportingInterval"]);
            }
        }
    }
}
