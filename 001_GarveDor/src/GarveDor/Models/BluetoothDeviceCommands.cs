/*
 * Names single-byte Bluetooth device command codes, plus the ACK and NAK bytes.
 */
namespace GarveDor.Models
{
    public static class BluetoothDeviceCommands
    {
        public const byte DeleteFlashRecords = 0x00;
        public const byte ForceUpload = 0x01;
        public const byte SaveToUSB = 0x02;
        public const byte RebootDevice = 0x03;
        public const byte SetNorth = 0x04;
        public const byte SetDigiAddress = 0x05;
        public const byte SaveToUSBNew = 0x06;
        public const byte DisableSerial = 0x07;
        public const byte EnableSerial3K = 0x08;
        public const byte EnableSerial2K = 0x09;
        /// <summary>
        /// ACK has the same value as SaveToUSBNew, so the two cannot both be cases in one switch.
        /// </summary>
        public const byte ACK = 0x06;
        public const byte NAK = 0x15;
    }
}
