using GarveDor.Helpers;
using GarveDor.Models;
using System.Text;
using System.Threading.Tasks;

namespace GarveDor.ViewModels
{
    // A Wi-Fi logger keeps "ssid;password" (escaped like the modem settings) where a modem keeps its settings.
    public class BluetoothWifiSettingsViewModel : BaseBluetoothViewModel
    {
        #region " Attributes "
        private string _WifiSsid;
        private string _WifiPassword;
        private string _MacAddress;
        #endregion

        #region " Properties "
        public string WifiSsid
        {
            get { return _WifiSsid; }
            set { SetPropertyValue(ref _WifiSsid, value); }
        }

        public string WifiPassword
        {
            get { return _WifiPassword; }
            set { SetPropertyValue(ref _WifiPassword, value); }
        }

        public string MacAddress
        {
            get { return _MacAddress; }
            set { SetPropertyValue(ref _MacAddress, value); }
        }
        #endregion

        public BluetoothWifiSettingsViewModel(ref BluetoothDevice device) : base(ref device)
        {
        }

        public async Task<BluetoothOpResult> LoadData()
        {
            try
            {
                var service = await GetServiceAsync(_device.Device, _uuids.DeviceSettings_Service_UUID);

                byte[] b = await ReadCharacteristicAsync(service, _uuids.Modem_Settings_UUID);
                if (b == null) return BluetoothOpResult.Disconnected;

                var data = Utility.ParseDelimitedString(Encoding.UTF8.GetString(b, 0, b.Length), ';');
                if (data.Count != 2) return BluetoothOpResult.Error;

                WifiSsid = data[0];
                WifiPassword = data[1];

                b = await ReadCharacteristicAsync(service, _uuids.MAC_Address_UUID);
                if (b == null) return BluetoothOpResult.Disconnected;

                MacAddress = Encoding.UTF8.GetString(b, 0, b.Length);
            }
            catch
            {
                return BluetoothOpResult.Disconnected;
            }

            return BluetoothOpResult.OK;
        }

        public async Task<BluetoothOpResult> SaveSettings()
        {
            try
            {
                var result = await GetWritePermission();
                if (result != BluetoothOpResult.OK)
                    return result;

                var service = await GetServiceAsync(_device.Device, _uuids.DeviceSettings_Service_UUID);

                StringBuilder sb = new StringBuilder();
                sb.AppendFormat("{0};{1}", WifiSsid.Replace(@"\", @"\\").Replace(";", @"\;"), WifiPassword.Replace(@"\", @"\\").Replace(";", @"\;"));
                byte[] b = Encoding.UTF8.GetBytes(sb.ToString());

                if (!await WriteToCharacteristicAsync(service, _uuids.Modem_Settings_UUID, b)) return BluetoothOpResult.Disconnected;
            }
            catch
            {
                return BluetoothOpResult.Disconnected;
            }

            return BluetoothOpResult.OK;
        }
    }
}
