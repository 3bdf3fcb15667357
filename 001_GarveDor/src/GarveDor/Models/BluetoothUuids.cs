/*
 * Supplies the Guids of the device's BLE services and characteristics as read-only properties.
 * Every property follows the same lazy pattern: a private nullable Guid starts as null, the first
 * read parses the literal and stores it in that field, and later reads return the stored value
 * without parsing again. Each property must name its own backing field in all three places, or it
 * would parse into or return another entry's id. The instance holds nothing but this cache, so
 * separate instances parse separately.
 */
using System;
namespace GarveDor.Models
{
    public class BluetoothUuids
    {
        private Guid? _DevicePassword_Service_UUID;
        /// <summary>
        /// The assignment inside the parentheses yields the Guid? just stored, and the cast turns
        /// it into a Guid. The cast in the other branch cannot throw, since that branch runs only
        /// when the field already has a value.
        /// </summary>
        public Guid DevicePassword_Service_UUID => _DevicePassword_Service_UUID == null ? (Guid)(_DevicePassword_Service_UUID = Guid.Parse("1bc7f1ca-ec14-402a-8340-8ec827bafa74")) : (Guid)_DevicePassword_Service_UUID;

        private Guid? _Enter_Password_UUID;
        /// <summary>
        /// Sits after the password service only by its order in this class. Nothing here ties a
        /// characteristic to its service.
        /// </summary>
        public Guid Enter_Password_UUID => _Enter_Password_UUID == null ? (Guid)(_Enter_Password_UUID = Guid.Parse("d716465c-a4ea-42b6-9bcf-b0c2398c863b")) : (Guid)_Enter_Password_UUID;

        private Guid? _Change_Password_UUID;
        /// <summary>
        /// Third id of the password group. Like the two before it, it is parsed from its literal
        /// only on the first read.
        /// </summary>
        public Guid Change_Password_UUID => _Change_Password_UUID == null ? (Guid)(_Change_Password_UUID = Guid.Parse("39633725-23dc-45ce-806a-f52ff7073944")) : (Guid)_Change_Password_UUID;

        private Guid? _CurrentConditions_Service_UUID;
        /// <summary>
        /// The characteristics that follow, up to DeviceSettings, carry ids for individual
        /// readings.
        /// </summary>
        public Guid CurrentConditions_Service_UUID => _CurrentConditions_Service_UUID == null ? (Guid)(_CurrentConditions_Service_UUID = Guid.Parse("96fd0ccd-2d03-44fa-829b-3ab5ba68252d")) : (Guid)_CurrentConditions_Service_UUID;

        private Guid? _Temperature_Characteristic_UUID;
        /// <summary>
        /// This id, the next three and LastUpload differ only in their final hex digit, a1 through
        /// a5. A mistyped last digit would therefore silently point at a sibling.
        /// </summary>
        public Guid Temperature_Characteristic_UUID => _Temperature_Characteristic_UUID == null ? (Guid)(_Temperature_Characteristic_UUID = Guid.Parse("ba2c1f6c-f63e-41da-b91e-90fb3f7cdfa1")) : (Guid)_Temperature_Characteristic_UUID;

        private Guid? _Rh_Characteristic_UUID;
        public Guid Rh_Characteristic_UUID => _Rh_Characteristic_UUID == null ? (Guid)(_Rh_Characteristic_UUID = Guid.Parse("ba2c1f6c-f63e-41da-b91e-90fb3f7cdfa2")) : (Guid)_Rh_Characteristic_UUID;

        private Guid? _DailyRainfall_Characteristic_UUID;
        public Guid DailyRainfall_Characteristic_UUID => _DailyRainfall_Characteristic_UUID == null ? (Guid)(_DailyRainfall_Characteristic_UUID = Guid.Parse("ba2c1f6c-f63e-41da-b91e-90fb3f7cdfa3")) : (Guid)_DailyRainfall_Characteristic_UUID;

        private Guid? _ModemSignalStrength_Characteristic_UUID;
        public Guid ModemSignalStrength_Characteristic_UUID => _ModemSignalStrength_Characteristic_UUID == null ? (Guid)(_ModemSignalStrength_Characteristic_UUID = Guid.Parse("ba2c1f6c-f63e-41da-b91e-90fb3f7cdfa4")) : (Guid)_ModemSignalStrength_Characteristic_UUID;

        private Guid? _BatteryLevel_Characteristic_UUID;
        /// <summary>
        /// Unlike the custom 128-bit ids around it, this is a 16-bit number placed in the standard
        /// Bluetooth base UUID 0000xxxx-0000-1000-8000-00805f9b34fb.
        /// </summary>
        public Guid BatteryLevel_Characteristic_UUID => _BatteryLevel_Characteristic_UUID == null ? (Guid)(_BatteryLevel_Characteristic_UUID = Guid.Parse("00002a19-0000-1000-8000-00805f9b34fb")) : (Guid)_BatteryLevel_Characteristic_UUID;

        private Guid? _LastUpload_Characteristic_UUID;
        /// <summary>
        /// Ends in a5 and continues the Temperature family, even though BatteryLevel sits between
        /// them in this class.
        /// </summary>
        public Guid LastUpload_Characteristic_UUID => _LastUpload_Characteristic_UUID == null ? (Guid)(_LastUpload_Characteristic_UUID = Guid.Parse("ba2c1f6c-f63e-41da-b91e-90fb3f7cdfa5")) : (Guid)_LastUpload_Characteristic_UUID;

        private Guid? _Current_Analog_Sensor_UUID;
        /// <summary>
        /// Shares no prefix with the ids on either side of it.
        /// </summary>
        public Guid Current_Analog_Sensor_UUID => _Current_Analog_Sensor_UUID == null ? (Guid)(_Current_Analog_Sensor_UUID = Guid.Parse("aefe97b9-5905-406c-8a65-8d4fb613443f")) : (Guid)_Current_Analog_Sensor_UUID;

        private Guid? _CurrentConditions_Characteristic_UUID;
        public Guid CurrentConditions_Characteristic_UUID => _CurrentConditions_Characteristic_UUID == null ? (Guid)(_CurrentConditions_Characteristic_UUID = Guid.Parse("c7a0149b-3a67-4b9f-b4fc-62e34e842c0c")) : (Guid)_CurrentConditions_Characteristic_UUID;

        private Guid? _DeviceSettings_Service_UUID;
        /// <summary>
        /// Opens the settings group. The five ids after it share one prefix and end in 4a through
        /// 4e.
        /// </summary>
        public Guid DeviceSettings_Service_UUID => _DeviceSettings_Service_UUID == null ? (Guid)(_DeviceSettings_Service_UUID = Guid.Parse("37e0b2a8-e5f4-4cd5-9b0a-1394a2efaba0")) : (Guid)_DeviceSettings_Service_UUID;
        private Guid? _UploadInterval_Characteristic_UUID;
        public Guid UploadInterval_Characteristic_UUID => _UploadInterval_Characteristic_UUID == null ? (Guid)(_UploadInterval_Characteristic_UUID = Guid.Parse("3e47ea64-faab-4144-92bb-71ac7b96814a")) : (Guid)_UploadInterval_Characteristic_UUID;

        private Guid? _LoggingInterval_Characteristic_UUID;
        public Guid LoggingInterval_Characteristic_UUID => _LoggingInterval_Characteristic_UUID == null ? (Guid)(_LoggingInterval_Characteristic_UUID = Guid.Parse("3e47ea64-faab-4144-92bb-71ac7b96814b")) : (Guid)_LoggingInterval_Characteristic_UUID;

        private Guid? _Latitude_Characteristic_UUID;
        public Guid Latitude_Characteristic_UUID => _Latitude_Characteristic_UUID == null ? (Guid)(_Latitude_Characteristic_UUID = Guid.Parse("3e47ea64-faab-4144-92bb-71ac7b96814c")) : (Guid)_Latitude_Characteristic_UUID;

        private Guid? _Longitude_Characteristic_UUID;
        public Guid Longitude_Characteristic_UUID => _Longitude_Characteristic_UUID == null ? (Guid)(_Longitude_Characteristic_UUID = Guid.Parse("3e47ea64-faab-4144-92bb-71ac7b96814d")) : (Guid)_Longitude_Characteristic_UUID;

        private Guid? _Description_Characteristic_UUID;
        public Guid Description_Characteristic_UUID => _Description_Characteristic_UUID == null ? (Guid)(_Description_Characteristic_UUID = Guid.Parse("3e47ea64-faab-4144-92bb-71ac7b96814e")) : (Guid)_Description_Characteristic_UUID;

        private Guid? _Configuration_Characteristic_UUID;
        /// <summary>
        /// Configuration, Modem_Settings and MAC_Address come after the settings family but each
        /// uses an unrelated id of its own.
        /// </summary>
        public Guid Configuration_Characteristic_UUID => _Configuration_Characteristic_UUID == null ? (Guid)(_Configuration_Characteristic_UUID = Guid.Parse("0422cb67-a739-4cfa-a932-7eec70d0ee4b")) : (Guid)_Configuration_Characteristic_UUID;

        private Guid? _Modem_Settings_UUID;
        public Guid Modem_Settings_UUID => _Modem_Settings_UUID == null ? (Guid)(_Modem_Settings_UUID = Guid.Parse("c0665296-032c-4475-8807-ec4aa6f995a1")) : (Guid)_Modem_Settings_UUID;

        private Guid? _MAC_Address_UUID;
        public Guid MAC_Address_UUID => _MAC_Address_UUID == null ? (Guid)(_MAC_Address_UUID = Guid.Parse("6ecdf313-5ebe-401b-a729-44ac9d457e5c")) : (Guid)_MAC_Address_UUID;

        private Guid? _DeviceCommands_Service_UUID;
        /// <summary>
        /// The command, debug command and debug output ids after this service are each independent
        /// 128-bit values.
        /// </summary>
        public Guid DeviceCommands_Service_UUID => _DeviceCommands_Service_UUID == null ? (Guid)(_DeviceCommands_Service_UUID = Guid.Parse("f0c89d3e-aef2-49cf-8ce0-4acb34c1305f")) : (Guid)_DeviceCommands_Service_UUID;

        private Guid? _Command_Characteristic_UUID;
        public Guid Command_Characteristic_UUID => _Command_Characteristic_UUID == null ? (Guid)(_Command_Characteristic_UUID = Guid.Parse("35f1935c-d74c-467c-b53d-eac2537a5fc2")) : (Guid)_Command_Characteristic_UUID;

        private Guid? _DebugCommand_Characteristic_UUID;
        public Guid DebugCommand_Characteristic_UUID => _DebugCommand_Characteristic_UUID == null ? (Guid)(_DebugCommand_Characteristic_UUID = Guid.Parse("43320abe-8d50-4d20-9640-ed3339a30f57")) : (Guid)_DebugCommand_Characteristic_UUID;

        private Guid? _DebugOutput_Characteristic_UUID;
        public Guid DebugOutput_Characteristic_UUID => _DebugOutput_Characteristic_UUID == null ? (Guid)(_DebugOutput_Characteristic_UUID = Guid.Parse("52d8d07e-b971-43ed-8fcb-4629464050ea")) : (Guid)_DebugOutput_Characteristic_UUID;

        private Guid? _CurrentTime_Service_UUID;
        /// <summary>
        /// This service id and the next two characteristics use the standard base UUID form, like
        /// BatteryLevel.
        /// </summary>
        public Guid CurrentTime_Service_UUID => _CurrentTime_Service_UUID == null ? (Guid)(_CurrentTime_Service_UUID = Guid.Parse("00001805-0000-1000-8000-00805f9b34fb")) : (Guid)_CurrentTime_Service_UUID;

        private Guid? _CurrentTime_Characteristic_UUID;
        public Guid CurrentTime_Characteristic_UUID => _CurrentTime_Characteristic_UUID == null ? (Guid)(_CurrentTime_Characteristic_UUID = Guid.Parse("00002a2b-0000-1000-8000-00805f9b34fb")) : (Guid)_CurrentTime_Characteristic_UUID;

        private Guid? _LocalTimeInfo_Characteristic_UUID;
        public Guid LocalTimeInfo_Characteristic_UUID => _LocalTimeInfo_Characteristic_UUID == null ? (Guid)(_LocalTimeInfo_Characteristic_UUID = Guid.Parse("00002a0f-0000-1000-8000-00805f9b34fb")) : (Guid)_LocalTimeInfo_Characteristic_UUID;

        private Guid? _TimeZoneCode_Characteristic_UUID;
        /// <summary>
        /// The only custom id in the time group. The three standard ids above it share the base
        /// UUID suffix.
        /// </summary>
        public Guid TimeZoneCode_Characteristic_UUID => _TimeZoneCode_Characteristic_UUID == null ? (Guid)(_TimeZoneCode_Characteristic_UUID = Guid.Parse("50d87cc1-6950-4141-8119-b36432bc1f2e")) : (Guid)_TimeZoneCode_Characteristic_UUID;
    }
}
