/*
 * Validates a user-entered debug key against the device serial number and, only when valid, stores
 * it in settings under that serial.
 */
using GarveDor.Helpers;
using GarveDor.Models;

namespace GarveDor.ViewModels
{
    public class BluetoothEditDebugKeyViewModel : BaseBluetoothViewModel
    {
        public string DebugKey { get; set; }

        public BluetoothEditDebugKeyViewModel(ref BluetoothDevice device) : base(ref device)
        {
        }

        public bool SaveDebugKey()
        {
            // Returns false without saving, so settings keep whatever key was stored before.
            if (!Helpers.DebugKey.Validate(SerialNumber, DebugKey))
                return false;

            /* Save new password to settings */
            Settings.SetDebugKeyBySn(SerialNumber, DebugKey);
            return true;
        }
    }
}
