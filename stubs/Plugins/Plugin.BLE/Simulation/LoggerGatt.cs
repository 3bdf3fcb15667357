// Simulated GarveDor data loggers: the GATT table every logger offers (services, characteristics and
// their properties, UUIDs as in GarveDor.Models.BluetoothUuids), the names the real plugin gives to
// known UUIDs, the sensor catalogue the cloud serves (the only codes a loggers file may use), the
// 16-bit checksum of the %HC / $IC / CC texts, and the link between a logger and the BLE device.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Plugin.BLE.Abstractions;

namespace Plugin.BLE.Simulation
{
    /// <summary>What a logger needs from its connection: notify state, notifications, link loss.</summary>
    internal interface ILoggerLink
    {
        bool IsNotifying(Guid characteristic);
        void Notify(Guid characteristic, byte[] value, SynchronizationContext context);
        void Drop();
    }

    internal static class LoggerGatt
    {
        public static readonly Guid DevicePasswordService = Guid.Parse("1bc7f1ca-ec14-402a-8340-8ec827bafa74");
        public static readonly Guid EnterPassword = Guid.Parse("d716465c-a4ea-42b6-9bcf-b0c2398c863b");
        public static readonly Guid ChangePassword = Guid.Parse("39633725-23dc-45ce-806a-f52ff7073944");

        public static readonly Guid CurrentConditionsService = Guid.Parse("96fd0ccd-2d03-44fa-829b-3ab5ba68252d");
        public static readonly Guid CurrentConditions = Guid.Parse("c7a0149b-3a67-4b9f-b4fc-62e34e842c0c");
        public static readonly Guid LastUpload = Guid.Parse("ba2c1f6c-f63e-41da-b91e-90fb3f7cdfa5");
        public static readonly Guid Temperature = Guid.Parse("ba2c1f6c-f63e-41da-b91e-90fb3f7cdfa1");
        public static readonly Guid Rh = Guid.Parse("ba2c1f6c-f63e-41da-b91e-90fb3f7cdfa2");
        public static readonly Guid DailyRainfall = Guid.Parse("ba2c1f6c-f63e-41da-b91e-90fb3f7cdfa3");
        public static readonly Guid ModemSignalStrength = Guid.Parse("ba2c1f6c-f63e-41da-b91e-90fb3f7cdfa4");
        public static readonly Guid BatteryLevel = Guid.Parse("00002a19-0000-1000-8000-00805f9b34fb");

        public static readonly Guid DeviceSettingsService = Guid.Parse("37e0b2a8-e5f4-4cd5-9b0a-1394a2efaba0");
        public static readonly Guid UploadInterval = Guid.Parse("3e47ea64-faab-4144-92bb-71ac7b96814a");
        public static readonly Guid LoggingInterval = Guid.Parse("3e47ea64-faab-4144-92bb-71ac7b96814b");
        public static readonly Guid Latitude = Guid.Parse("3e47ea64-faab-4144-92bb-71ac7b96814c");
        public static readonly Guid Longitude = Guid.Parse("3e47ea64-faab-4144-92bb-71ac7b96814d");
        public static readonly Guid Description = Guid.Parse("3e47ea64-faab-4144-92bb-71ac7b96814e");
        public static readonly Guid Configuration = Guid.Parse("0422cb67-a739-4cfa-a932-7eec70d0ee4b");
        public static readonly Guid ModemSettings = Guid.Parse("c0665296-032c-4475-8807-ec4aa6f995a1");
        public static readonly Guid MacAddress = Guid.Parse("6ecdf313-5ebe-401b-a729-44ac9d457e5c");

        public static readonly Guid DeviceCommandsService = Guid.Parse("f0c89d3e-aef2-49cf-8ce0-4acb34c1305f");
        public static readonly Guid Command = Guid.Parse("35f1935c-d74c-467c-b53d-eac2537a5fc2");
        public static readonly Guid DebugCommand = Guid.Parse("43320abe-8d50-4d20-9640-ed3339a30f57");
        public static readonly Guid DebugOutput = Guid.Parse("52d8d07e-b971-43ed-8fcb-4629464050ea");

        public static readonly Guid CurrentTimeService = Guid.Parse("00001805-0000-1000-8000-00805f9b34fb");
        public static readonly Guid CurrentTime = Guid.Parse("00002a2b-0000-1000-8000-00805f9b34fb");
        public static readonly Guid LocalTimeInfo = Guid.Parse("00002a0f-0000-1000-8000-00805f9b34fb");
        public static readonly Guid TimeZoneCode = Guid.Parse("50d87cc1-6950-4141-8119-b36432bc1f2e");

        private const CharacteristicPropertyType Read = CharacteristicPropertyType.Read;
        private const CharacteristicPropertyType Write = CharacteristicPropertyType.Write;
        private const CharacteristicPropertyType Notify = CharacteristicPropertyType.Notify;

        /// <summary>
        /// Sensor catalogue of the cloud server: header code → default reading. Type ids: "03" soil
        /// temperature (3; 24 / 27 when a port has 2 / 3 "03" sensors), "18" temperature (24), "19"
        /// relative humidity (25), "1B" WaterScout temperature (27), "21" wind speed (33), "22" wind
        /// direction (34), "28" PAR (40), "29" rainfall (41), "2A" soil moisture (42), "2B" pressure (43).
        /// </summary>
        public static readonly IReadOnlyDictionary<string, string> SensorDefaults = new Dictionary<string, string>
        {
            { "03", "18.5" }, { "18", "21.4" }, { "19", "55.0" }, { "1B", "12.3" }, { "21", "3.4" },
            { "22", "180" }, { "28", "850" }, { "29", "0.00" }, { "2A", "27.5" }, { "2B", "1013.2" }
        };

        public const string WindSpeedCode = "21";

        /// <summary>The services in discovery order; Modem_Settings only for a logger with a modem.</summary>
        public static IEnumerable<KeyValuePair<Guid, KeyValuePair<Guid, CharacteristicPropertyType>[]>> Layout(bool hasModem)
        {
            yield return Service(DevicePasswordService, EnterPassword, Read | Write, ChangePassword, Read | Write);
            yield return Service(CurrentConditionsService, CurrentConditions, Read | Notify, LastUpload, Read | Notify,
                Temperature, Read, Rh, Read, DailyRainfall, Read, ModemSignalStrength, Read, BatteryLevel, Read);
            var settings = new List<object> { UploadInterval, Read, LoggingInterval, Read, Latitude, Read, Longitude, Read,
                Description, Read, Configuration, Read | Write };
            if (hasModem)
            {
                settings.AddRange(new object[] { ModemSettings, Read | Write });
            }
            settings.AddRange(new object[] { MacAddress, Read });
            yield return Service(DeviceSettingsService, settings.ToArray());
            yield return Service(DeviceCommandsService, Command, Read | Write | Notify, DebugCommand, Write, DebugOutput, Notify);
            yield return Service(CurrentTimeService, CurrentTime, Write, LocalTimeInfo, Write, TimeZoneCode, Write);
        }

        public static string ServiceName(Guid id)
        {
            return id == CurrentTimeService ? "Current Time Service" : "Unknown Service";
        }

        public static string CharacteristicName(Guid id)
        {
            if (id == BatteryLevel)
            {
                return "Battery Level";
            }
            if (id == CurrentTime)
            {
                return "Current Time";
            }
            return id == LocalTimeInfo ? "Local Time Information" : "Unknown characteristic";
        }

        /// <summary>Device id as on Android: the MAC address in the last 6 bytes.</summary>
        public static Guid DeviceId(string mac)
        {
            string hex = new string((mac ?? "").Where(Uri.IsHexDigit).ToArray()).PadLeft(12, '0');
            return Guid.Parse("00000000-0000-0000-0000-" + hex.Substring(hex.Length - 12));
        }

        /// <summary>Sum of the UTF-16 code units, mod 65536, as 4 upper-case hex digits.</summary>
        public static string Checksum(string text)
        {
            uint sum = 0;
            foreach (char c in text)
            {
                sum += c;
            }
            return (sum % 65536).ToString("X4", CultureInfo.InvariantCulture);
        }

        private static KeyValuePair<Guid, KeyValuePair<Guid, CharacteristicPropertyType>[]> Service(Guid id, params object[] pairs)
        {
            var list = new List<KeyValuePair<Guid, CharacteristicPropertyType>>();
            for (int i = 0; i < pairs.Length; i += 2)
            {
                list.Add(new KeyValuePair<Guid, CharacteristicPropertyType>((Guid)pairs[i], (CharacteristicPropertyType)pairs[i + 1]));
            }
            return new KeyValuePair<Guid, KeyValuePair<Guid, CharacteristicPropertyType>[]>(id, list.ToArray());
        }
    }
}
