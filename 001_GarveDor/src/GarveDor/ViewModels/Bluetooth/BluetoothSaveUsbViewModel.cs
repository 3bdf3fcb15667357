/*
 * Starts a USB save on the device and reports its completion through a callback. SaveData writes
 * the save command, then subscribes to the command characteristic; the device's later reply
 * arrives in UpdateSaveData, which unsubscribes and passes OK or Error to the callback stored by
 * SaveData. CancelSaveData drops the callback and the subscription so no result is reported.
 */
using System.Threading.Tasks;
using Plugin.BLE.Abstractions.Contracts;
using GarveDor.Models;

namespace GarveDor.ViewModels
{
    public class BluetoothSaveUsbViewModel : BaseBluetoothViewModel
    {
        public enum SaveUsbMode
        {
            All = 0,
            New = 1
        };

        private IService _service;
        private ReportBluetoothOpResultDelegate _reportResult;        

        public BluetoothSaveUsbViewModel(ref BluetoothDevice device) : base(ref device)
        {
        }

        /* This is all done asynchronously to allow the save to start and end without locking up the main thread */
        public delegate void ReportBluetoothOpResultDelegate(BluetoothOpResult result);
        /// <summary>
        /// The returned result covers only starting the save; the save's outcome comes later
        /// through reportResult.
        /// </summary>
        public async Task<BluetoothOpResult> SaveData(SaveUsbMode mode, ReportBluetoothOpResultDelegate reportResult)
        {
            BluetoothOpResult result = await GetWritePermission();
            if (result != BluetoothOpResult.OK)
                return result;

            _reportResult = reportResult;
            try
            {
                // Ask device to start USB save
                _service = await GetServiceAsync(_device.Device, _uuids.DeviceCommands_Service_UUID);

                // All sends SaveToUSB and New sends SaveToUSBNew, each followed by NAK.
                byte[] writeBytes = { mode == SaveUsbMode.All ? BluetoothDeviceCommands.SaveToUSB : BluetoothDeviceCommands.SaveToUSBNew, BluetoothDeviceCommands.NAK };
                if (!await WriteToCharacteristicAsync(_service, _uuids.Command_Characteristic_UUID, writeBytes))
                    return BluetoothOpResult.Disconnected;

                await AddSubscription(_service, _uuids.Command_Characteristic_UUID, UpdateSaveData);
            }
            catch
            {
                return BluetoothOpResult.Disconnected;
            }

            return BluetoothOpResult.OK;
        }

        public void CancelSaveData()
        {
            _reportResult = null;
            RemoveSubscription(_service, _uuids.Command_Characteristic_UUID);
        }

        private void UpdateSaveData(byte[] data)
        {
            BluetoothOpResult result = BluetoothOpResult.OK;

            RemoveSubscription(_service, _uuids.Command_Characteristic_UUID);

            // Success needs a two-byte reply whose second byte is ACK; the command byte is not
            // checked.
            if (data.Length != 2 || data[1] != BluetoothDeviceCommands.ACK)
            {
                result = BluetoothOpResult.Error;
            }

            // The callback is cleared after use, so a result is reported at most once.
            if (_reportResult != null)
            {
                _reportResult(result);
                _reportResult = null;
            }
        }
    }
}
