/*
 * Gives sensor kinds fixed integer ids. Because the values are explicit, reordering the members
 * does not change any id.
 */
namespace GarveDor.Models
{
    public static class SensorTypes
    {
        public enum Id
        {
            SoilTemperature = 3,
            Temperature = 24,
            WaterScoutTemperature = 27,
            ModemBatteryLevel = 29,
            Wind = 33,
            TimeSinceLastUpload = 37,
            SignalStrength = 38,
        }
    }
}
