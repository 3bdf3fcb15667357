using System.Collections.Generic;
using GarveDor.Models;

namespace GarveDor.ViewModels
{
    // A device found by serial number, as name/value rows.
    public class DeviceInfoModel : BaseViewModel
    {
        private List<NameValuePair> _Attributes;

        public Models.DeviceInfo DeviceInfo { get; private set; }
        public List<NameValuePair> Attributes { get => _Attributes; set => SetPropertyValue(ref _Attributes, value); }

        public void LoadDeviceAttributes(Models.DeviceInfo deviceInfo)
        {
            DeviceInfo = deviceInfo;
            Attributes = new List<NameValuePair>
            {
                new NameValuePair { Name = "Name", Value = deviceInfo.EquipmentName },
                new NameValuePair { Name = "Serial Number", Value = deviceInfo.SerialNumber },
                new NameValuePair { Name = "Customer", Value = deviceInfo.CustomerName },
                new NameValuePair { Name = "Model", Value = deviceInfo.ModelDescription },
                new NameValuePair { Name = "Expires", Value = deviceInfo.Expires },
                new NameValuePair { Name = "Last Activity", Value = deviceInfo.LastActivity },
                new NameValuePair { Name = "Offline", Value = deviceInfo.Offline ? "Yes" : "No" },
                new NameValuePair { Name = "Modem Serial Number", Value = deviceInfo.ModemSerialNumber },
                new NameValuePair { Name = "Network", Value = deviceInfo.NetworkName },
                new NameValuePair { Name = "Modem Address", Value = deviceInfo.ModemAddress },
                new NameValuePair { Name = "Modem Type", Value = deviceInfo.ModemType },
                new NameValuePair { Name = "SigFox Id", Value = deviceInfo.SigFoxId },
            };
        }
    }
}
