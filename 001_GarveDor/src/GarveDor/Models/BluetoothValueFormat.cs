/*
 * Names the two ways a Bluetooth value is formatted: as an ASCII string or as an integer.
 */
namespace GarveDor.Models
{
    public static class BluetoothValueFormat
    {
        public enum Type
        {
            AsciiString,
            Integer
        }
    }
}
