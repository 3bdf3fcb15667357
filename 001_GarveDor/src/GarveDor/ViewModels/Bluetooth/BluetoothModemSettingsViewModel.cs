/*
 * Reads and writes the device's modem APN, user ID and password, which travel together as one
 * semicolon-delimited UTF-8 string on a single characteristic of the device settings service.
 * LoadData splits that string and assigns the three bound properties. SaveSettings first obtains
 * write permission, then escapes and joins the current property values and writes them back.
 */
using GarveDor.Helpers;
using GarveDor.Models;
using System;
using System.Text;
using System.Threading.Tasks;

namespace GarveDor.ViewModels
{
    public class BluetoothModemSettingsViewModel : BaseBluetoothViewModel
    {
        #region " Attributes "
        private string _ModemApn;
        private string _ModemUserId;
        private string _ModemPassword;
        #endregion

        #region " Properties "
        public string ModemApn
        {
            get { return _ModemApn; }
            set { SetPropertyValue(ref _ModemApn, value); }
        }

        public string ModemUserId
        {
            get { return _ModemUserId; }
            set { SetPropertyValue(ref _ModemUserId, value); }
        }

        public string ModemPassword
        {
            get { return _ModemPassword; }
            set { SetPropertyValue(ref _ModemPassword, value); }
        }
        #endregion

        #region " Private Methods "
        public BluetoothModemSettingsViewModel(ref BluetoothDevice device) : base(ref device)
        {
        }

        public async Task<BluetoothOpResult> LoadData()
        {
            // Modem Settings
            try
            {
                var service = await GetServiceAsync(_device.Device, _uuids.DeviceSettings_Service_UUID);

                byte[] b = await ReadCharacteristicAsync(service, _uuids.Modem_Settings_UUID);
                // A null read is treated as a lost connection rather than bad data.
                if (b == null) return BluetoothOpResult.Disconnected;

                var data = Utility.ParseDelimitedString(Encoding.UTF8.GetString(b, 0, b.Length), ';');
                // Exactly three fields are required, such as "apn;user;pass". Any other count
                // returns Error and leaves the properties unchanged.
                if (data.Count != 3) return BluetoothOpResult.Error;

                ModemApn = data[0];
                ModemUserId = data[1];
                ModemPassword = data[2];
            }
            catch
            {
                // Any exception during service lookup, read or parsing is reported as
                // Disconnected, not Error.
                return BluetoothOpResult.Disconnected;
            }

            return BluetoothOpResult.OK;
        }

        public async Task<BluetoothOpResult> SaveSettings()
        {
            try
            {
                // Save modem settings
                var result = await GetWritePermission();
                // A non-OK permission result is passed back unchanged, and nothing is written.
                if (result != BluetoothOpResult.OK)
                    return result;

                var service = await GetServiceAsync(_device.Device, _uuids.DeviceSettings_Service_UUID);

                StringBuilder sb = new StringBuilder();
                // Backslashes are doubled before semicolons are escaped, so the new escape
                // backslashes are not doubled again. For example, a;b\c becomes a\;b\\c. A null
                // property would throw here, and the catch reports that as Disconnected.
                sb.AppendFormat("{0};{1};{2}", ModemApn.Replace(@"\", @"\\").Replace(";", @"\;"), ModemUserId.Replace(@"\", @"\\").Replace(";", @"\;"), ModemPassword.Replace(@"\", @"\\").Replace(";", @"\;"));
                byte[] b = Encoding.UTF8.GetBytes(sb.ToString());

                // A failed write reports Disconnected. Success is not confirmed by reading the
                // value back.
                if (!await WriteToCharacteristicAsync(service, _uuids.Modem_Settings_UUID, b)) return BluetoothOpResult.Disconnected;
            }
            catch
            {
                return BluetoothOpResult.Disconnected;
            }

            return BluetoothOpResult.OK;
        }
        #endregion
    }
}
