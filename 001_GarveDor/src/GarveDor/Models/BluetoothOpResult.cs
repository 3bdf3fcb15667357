/*
 * Reports how a Bluetooth operation ended: OK, permission denied, disconnected, or another error.
 */
namespace GarveDor.Models
{
    public enum BluetoothOpResult
    {
        OK,
        PermissionDenied,
        Disconnected,
        Error
    }
}
