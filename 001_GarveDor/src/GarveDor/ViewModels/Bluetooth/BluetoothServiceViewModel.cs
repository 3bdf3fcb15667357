/*
 * Lists the GATT services of the wrapped device in an observable collection that a view can bind
 * to. Each call to InitServices replaces the collection's contents with the services freshly
 * returned by the device.
 */
using System;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using GarveDor.Models;
using GarveDor.Services;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace GarveDor.ViewModels
{
    public class BluetoothServiceViewModel
    {
        public BluetoothDevice _btDevice { get; set; }
        public ObservableCollection<BluetoothService> Services { get; set; }

        public BluetoothServiceViewModel(ref BluetoothDevice btDevice)
        {
            _btDevice = btDevice;
            Services = new ObservableCollection<BluetoothService>();
        }

        public async Task<bool> InitServices()
        {
            try
            {
                IReadOnlyList<IService> results = await _btDevice.Device.GetServicesAsync();

                // The list is cleared only after the fetch succeeds, so a failed fetch leaves the
                // previous entries in place.
                Services.Clear();
                foreach (IService service in results)
                {
                    Services.Add(new BluetoothService()
                    {
                        Name = service.Name,
                        Id = service.Id,
                        Service = service
                    });
                }
                return true;
            }
            catch (Exception)
            {
                // Any failure is reported only as false; the exception itself is discarded.
                return false;
            }
        }
    }
}
