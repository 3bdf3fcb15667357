// Stand-in for Plugin.BLE 2.1.x: the plain types of Plugin.BLE.Abstractions (connect parameters, scan
// filter, characteristic properties), its EventArgs and Exceptions namespaces. Inside these namespaces
// System.EventArgs is written in full, because the namespace Abstractions.EventArgs hides the type.
using System;
using Plugin.BLE.Abstractions.Contracts;

namespace Plugin.BLE.Abstractions
{
    /// <summary>Connection options (ignored by the simulated radio).</summary>
    public struct ConnectParameters
    {
        public ConnectParameters(bool autoConnect = false, bool forceBleTransport = false)
        {
            AutoConnect = autoConnect;
            ForceBleTransport = forceBleTransport;
        }

        public bool AutoConnect { get; }
        public bool ForceBleTransport { get; }
    }

    /// <summary>Scan filter of the 2.1.x overload StartScanningForDevicesAsync(ScanFilterOptions, ...).</summary>
    public class ScanFilterOptions
    {
        public Guid[] ServiceUuids { get; set; }
    }

    /// <summary>GATT characteristic properties, with the values of the real plugin.</summary>
    [Flags]
    public enum CharacteristicPropertyType
    {
        Broadcast = 1,
        Read = 2,
        WriteWithoutResponse = 4,
        Write = 8,
        Notify = 16,
        Indicate = 32,
        AuthenticatedSignedWrites = 64,
        ExtendedProperties = 128,
        NotifyEncryptionRequired = 256,
        IndicateEncryptionRequired = 512
    }
}

namespace Plugin.BLE.Abstractions.EventArgs
{
    /// <summary>Arguments of DeviceDiscovered / DeviceDisconnected. Device is a public field, as in 2.x.</summary>
    public class DeviceEventArgs : System.EventArgs
    {
        public IDevice Device;
    }

    /// <summary>Arguments of ValueUpdated: the characteristic whose Value was just set.</summary>
    public class CharacteristicUpdatedEventArgs : System.EventArgs
    {
        public CharacteristicUpdatedEventArgs(ICharacteristic characteristic)
        {
            Characteristic = characteristic;
        }

        public ICharacteristic Characteristic { get; set; }
    }
}

namespace Plugin.BLE.Abstractions.Exceptions
{
    /// <summary>Thrown when a device cannot be connected or its link is gone.</summary>
    public class DeviceConnectionException : Exception
    {
        public DeviceConnectionException(Guid deviceId, string deviceName, string message) : base(message)
        {
            DeviceId = deviceId;
            DeviceName = deviceName;
        }

        public Guid DeviceId { get; }
        public string DeviceName { get; }
    }
}
