/*
 * Drives a picker for a report that spans several devices. LoadData fetches the equipment once,
 * filters it, and fills the device lookup and the unselected lists. After that, SelectDevice and
 * UnselectDevice move devices between the selected and unselected collections. UpdateSensors
 * records each device's chosen sensors by serial number in SelectedSensors, and IsRunReady turns
 * true once any selected device has a sensor. LoadReportData turns those choices into selector
 * strings through SensorSelectors and requests the series for the StartDate to EndDate range into
 * SeriesData. LoadData must succeed before the selection methods are called, because they use the
 * collections it creates.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using GarveDor.Models;
using GarveDor.Services;

namespace GarveDor.ViewModels
{
    public class MultiReportPickerViewModel : BaseViewModel
    {
        /// <summary>
        /// Keyed by device serial number. An unselected device keeps an entry holding an empty
        /// list, so having an entry does not mean sensors are chosen.
        /// </summary>
        public Dictionary<string, List<PortSensorInfo>> SelectedSensors;
        public MultiSensorSeriesData SeriesData;

        private bool _DevicesVisible = false;
        private bool _IsRunReady = false;
        private bool _IsLoadingDevices = false;
        private bool _IsLoadingReport = false;

        ObservableCollection<SelectedDeviceData> _SelectedDevices;
        ObservableCollection<SelectedDeviceData> _UnselectedDevices;
        ObservableCollection<string> _UnselectedDeviceNames;

        public System.DateTime StartDate { get; set; }
        public System.DateTime EndDate { get; set; }
        /// <summary>
        /// Keyed by the display name from DeviceDisplayName, which is the same string listed in
        /// UnselectedDeviceNames.
        /// </summary>
        public Dictionary<string, SelectedDeviceData> Devices { get; set; }

        public bool DevicesVisible { 
            get => _DevicesVisible;
            set => SetPropertyValue( ref _DevicesVisible, value);
        }

        public bool IsRunReady
        {
            get => _IsRunReady;
            set => SetPropertyValue(ref _IsRunReady, value);
        }
        public bool IsLoadingDevices
        {
            get => _IsLoadingDevices;
            set => SetPropertyValue(ref _IsLoadingDevices, value);
        }
        public bool IsLoadingReport
        {
            get => _IsLoadingReport;
            set => SetPropertyValue(ref _IsLoadingReport, value);
        }

        public ObservableCollection<SelectedDeviceData> SelectedDevices
        {
            get => _SelectedDevices;
            set => SetPropertyValue(ref _SelectedDevices, value);
        }
        public ObservableCollection<SelectedDeviceData> UnselectedDevices
        {
            get => _UnselectedDevices;
            set => SetPropertyValue(ref _UnselectedDevices, value);
        }
        public ObservableCollection<string> UnselectedDeviceNames
        {
            get => _UnselectedDeviceNames;
            set => SetPropertyValue(ref _UnselectedDeviceNames, value);
        }

        readonly ApiServices _apiServices = new ApiServices();
        public MultiReportPickerViewModel()
        {
            EndDate = System.DateTime.Now;
            // The default range runs six whole days back from now, at the same time of day; for
            // example, an end at 10:00 on the 8th gives a start at 10:00 on the 2nd.
            StartDate = EndDate.AddDays(-6);
            SelectedSensors = new Dictionary<string, List<PortSensorInfo>>();
        }

        public void UpdateSensors(SelectedDeviceData device, List<PortSensorInfo> portSensorInfos)
        {
            // Replaces any earlier list for this serial number rather than merging, so callers
            // pass the device's full selection.
            SelectedSensors[device.SerialNumber] = portSensorInfos;
            device.NumberOfSensors = portSensorInfos.Count;
            // Readiness looks only at devices in SelectedDevices; for example, one selected device
            // with 0 sensors and another with 2 makes IsRunReady true.
            IsRunReady = SelectedDevices.FirstOrDefault(d => d.NumberOfSensors > 0) != null;
        }

        public async Task<bool> LoadReportData()
        {
            // The loading flag brackets the request so the view can show progress, and a null
            // result from the service is reported as false.
            IsLoadingReport = true;
            SeriesData = await _apiServices.GetMultiStationReportAsync(SensorSelectors(), StartDate, EndDate);
            IsLoadingReport = false;
            if (SeriesData == null) { return false; }
            return true;
        }

        public async Task<bool> LoadData()
        {
            // Equipment is fetched only once. A non-null UnselectedDevices means an earlier call
            // succeeded, so later calls return true without refreshing.
            if (UnselectedDevices != null) return true;

            IsLoadingDevices = true;
            var items = await _apiServices.GetEquipmentAsync();
            IsLoadingDevices = false;
            // On a null response none of the collections are created, so the next call tries
            // again.
            if (items == null) return false;

            Devices = new Dictionary<string, SelectedDeviceData>();
            UnselectedDevices = new ObservableCollection<SelectedDeviceData>();
            UnselectedDeviceNames = new ObservableCollection<string>();
            
            foreach (var item in items)
            {
                // skip devices that are not supported
                if (item.FamilyType != "WatchDog" ||
                    item.DeviceType == "PupRepeater" ||
                    item.ModelNum == "3220") continue;

                // create a SelectedDeviceData object to record the relevant information about the device
                var device = new SelectedDeviceData
                {
                    DeviceName = item.DeviceName,
                    SerialNumber = item.SerialNumber,
                    DeviceId = item.Id,
                    NumberOfSensors = 0,
                };
                // The display name serves as both the lookup key and the visible entry, so
                // SelectDevice can map a chosen name back to its device.
                string name = DeviceDisplayName(device);
                Devices[name] = device;
                UnselectedDevices.Add(Devices[name]);
                UnselectedDeviceNames.Add(name);
            }
            // Created only after the loop, so SelectedDevices stays null until a load succeeds.
            SelectedDevices = new ObservableCollection<SelectedDeviceData>();
            return true;
        }
        public void SelectDevice(string deviceName)
        {
            // Throws KeyNotFoundException for any name that LoadData did not register.
            var device = Devices[deviceName];
            SelectedDevices.Add(device);
            DevicesVisible = true;
            UnselectedDevices.Remove(device);
            UnselectedDeviceNames.Remove(deviceName);
        }

        public void UnselectDevice(SelectedDeviceData device)
        {
            // Clearing the sensors first sets the device's count to zero and stores an empty list.
            // It also recomputes IsRunReady while the device is still selected, and the zero count
            // keeps this device from holding the flag true.
            UpdateSensors(device, new List<PortSensorInfo>());
            UnselectedDevices.Add(device);
            SelectedDevices.Remove(device);
            DevicesVisible = SelectedDevices.Count > 0;
            // The name is rebuilt from the device, so it matches the one removed in SelectDevice;
            // it is appended at the end rather than put back at its earlier position.
            UnselectedDeviceNames.Add(DeviceDisplayName(device));
        }

        public string DeviceSerialNumber(string deviceName)
        {
            return Devices[deviceName].SerialNumber;
        }

        /// <summary>
        /// Each selector has the form "DeviceId.PortSensorKey.NickName", with an empty nickname
        /// when none is set; for example, device id 42 with key K and no nickname gives "42.K.".
        /// </summary>
        public List<string> SensorSelectors()
        {
            var sensorSelectors = new List<string>();
            foreach (var device in SelectedDevices)
            {
                // Only selected devices contribute, so entries left behind by unselected devices,
                // which hold empty lists, are skipped.
                if (SelectedSensors.ContainsKey(device.SerialNumber))
                {
                    foreach (var sensor in SelectedSensors[device.SerialNumber])
                    {
                        sensorSelectors.Add(device.DeviceId.ToString() + "." + sensor.PortSensorKey + "." + ((sensor.NickName == null) ? "" : sensor.NickName));
                    }
                }
            }
            return sensorSelectors;
        }
        /// <summary>
        /// Gathers the distinct default unit ids of sensors chosen on every other device; for
        /// example, lists with units [u1, u1] and [u2] give [u1, u2].
        /// </summary>
        public List<string> LockedSensorUnits(string excludedSerialNumber)
        {
            List<string> sensorUnits = new List<string>();
            foreach (var kv in SelectedSensors)
            {
                if (kv.Key == excludedSerialNumber) continue;
                foreach (var unitId in kv.Value.GroupBy(s => s.SensorDefaultUnitId).Select(g => g.Key))
                {
                    if (!sensorUnits.Contains(unitId)) sensorUnits.Add(unitId);
                }
            }
            return sensorUnits;
        }

        private string DeviceDisplayName(SelectedDeviceData device)
        {
            // Only the device name is trimmed, and the serial number goes in parentheses as it is;
            // for example, " Tank " with 123 gives "Tank (123)".
            return device.DeviceName.Trim() + " (" + device.SerialNumber + ")";
        }
    }
}
