/*
 * Scans for Bluetooth devices and collects them for a picker. StartScanning attaches
 * HandleDeviceDiscovered, starts the adapter scan and arms a one-shot ten-second timer. When the
 * timer fires, or when starting fails, StopScanning detaches the handler and halts the scan, then
 * the caller's callback is told whether the stop was forced. Discovered devices are added to
 * Devices once per name.
 */
using Plugin.BLE;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using GarveDor.Models;
using GarveDor.Services;
using System;
using System.Collections.ObjectModel;
using System.Threading;
using Xamarin.Forms;

namespace GarveDor.ViewModels
{
    public class BluetoothPickerViewModel
    {
        private ObservableCollection<BluetoothDevice> _devices;
        private BluetoothUuids __uuids;
        private IAdapter _adapter;
        private Timer _scanTimer;
        public ObservableCollection<BluetoothDevice> Devices
        {
            get { return _devices ?? (_devices = new ObservableCollection<BluetoothDevice>()); }
        }
        private BluetoothUuids _uuids { get { return __uuids ?? (__uuids = new BluetoothUuids()); } }

        public BluetoothPickerViewModel()
        {
            _adapter = CrossBluetoothLE.Current.Adapter;

            /* Refresh Info feed version so it's ready when user wants to upload via cloud */
            var apiServices = new ApiServices();
            apiServices.GetInfoVersion();
        }

        public delegate void ScanStoppedDelegate(bool force);
        public void StartScanning(ScanStoppedDelegate scanStopped)
        {
            _adapter.DeviceDiscovered += HandleDeviceDiscovered;

            try
            {
                // On Android below API level 28 the scan is unfiltered; Android 28 and up and
                // every other platform filter by the current-conditions service UUID.
                if (Device.RuntimePlatform == Device.Android)
                {
                    int sdk = DependencyService.Get<IAppInfo>().GetSdkVersion();
                    if (sdk >= 28)
                    {
                        // We can specify a UUID for Android v9.0.0 peripherals and it should work
                        _adapter.StartScanningForDevicesAsync(new Guid[] { _uuids.CurrentConditions_Service_UUID });
                    }
                    else
                    {
                        _adapter.StartScanningForDevicesAsync();
                    }

                }
                else
                {
                    _adapter.StartScanningForDevicesAsync(new Guid[] { _uuids.CurrentConditions_Service_UUID });
                }

                // A due time of ten seconds with a period of -1 milliseconds makes the timer fire
                // once; the callback runs on a thread-pool thread, so scanStopped is called off
                // the UI thread.
                _scanTimer = new Timer(new TimerCallback((o) => {

                    _scanTimer.Dispose();
                    _scanTimer = null;
                    StopScanning();
                    scanStopped(false);

                }), null, TimeSpan.FromSeconds(10), TimeSpan.FromMilliseconds(-1));
            }
            catch
            {
                /* Fail silently and let user determine what to do */
                StopScanning();
                // true tells the caller the scan ended because starting it threw, not because the
                // timer ran out.
                scanStopped(true);
            }
        }

        /// <summary>
        /// Exceptions are swallowed, so it can be called when no scan is running or more than once.
        /// </summary>
        public void StopScanning()
        {
            try
            {
                if (_scanTimer != null)
                {
                    _scanTimer.Dispose();
                }
                _adapter.DeviceDiscovered -= HandleDeviceDiscovered;
                if (_adapter.IsScanning)
                {
                    _adapter.StopScanningForDevicesAsync();
                }
            }
            catch
            {
                /* We don't really care if this fails */ 
            }
        }

        private void HandleDeviceDiscovered(object sender, DeviceEventArgs args)
        {
            IDevice device = args.Device;

            // Devices are keyed by advertised name: a device without a name, or whose name already
            // matches a listed serial number, is ignored, so repeated advertisements add no
            // duplicates.
            if (device.Name == null) return;
            foreach (BluetoothDevice btDevice in Devices)
            {
                if (btDevice.SerialNumber == device.Name)
                {
                    return;
                }
            }
            BluetoothDevice newBluetoothDevice = new BluetoothDevice(device) {
                Name = device.Name,
                SerialNumber = device.Name
            };
            Devices.Add(newBluetoothDevice);
        }
    } 
}
