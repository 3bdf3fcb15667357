using Plugin.BLE.Abstractions.EventArgs;
using GarveDor.Helpers;
using GarveDor.Models;
using GarveDor.Services;
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Plugin.BLE.Abstractions.Contracts;

namespace GarveDor.ViewModels
{
    /// <summary>
    /// Base class for view models that talk to one BLE device. It routes characteristic
    /// notifications to callbacks keyed by characteristic UUID.
    /// </summary>
    public class BaseBluetoothViewModel : BaseViewModel
    {
        private ApiServices _apiServices;
        protected BluetoothDevice _device;
        protected BluetoothUuids _uuids;
        private Dictionary<Guid, Action<byte[]>> _subscriptions;
        private string _SerialNumber;

        private ApiServices apiServices
        {
            get
            {
                return _apiServices ?? (_apiServices = new ApiServices());
            }
        }

        public BaseBluetoothViewModel(ref BluetoothDevice device) : base()
        {
            _device = device;
            SerialNumber = _device.SerialNumber;
            _uuids = new BluetoothUuids();
            _subscriptions = new Dictionary<Guid, Action<byte[]>>();
        }

        public string SerialNumber { get => _SerialNumber; set => SetPropertyValue(ref _SerialNumber, value); }

        protected async static Task<byte[]> ReadCharacteristicAsync(IService service, Guid guid)
        {
            // Each helper has its own 10-second timeout. The token is passed only to the read, not
            // to GetCharacteristicAsync.
            CancellationTokenSource cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            try
            {
                var characteristic = await service.GetCharacteristicAsync(guid);
                return await characteristic.ReadAsync(cts.Token);
            }
            catch
            {
                // Any failure, including a timeout, becomes null, and callers treat null as a lost
                // connection.
                return null;
            }
            finally
            {
                cts.Dispose();
            }
        }

        protected async static Task<bool> WriteToCharacteristicAsync(IService service, Guid guid, byte[] data)
        {
            CancellationTokenSource cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            try
            {
                var characteristic = await service.GetCharacteristicAsync(guid);
                return await characteristic.WriteAsync(data, cts.Token);
            }
            catch
            {
                // A failure or timeout is reported as false.
                return false;
            }
            finally
            {
                cts.Dispose();
            }
        }

        protected async static Task<IService> GetServiceAsync(Plugin.BLE.Abstractions.Contracts.IDevice device, Guid guid)
        {
            CancellationTokenSource cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            try
            {
                return await device.GetServiceAsync(guid, cts.Token);
            }
            catch
            {

            }
            finally
            {
                cts.Dispose();
            }
            // This line is reached only when the call threw. Null means the service could not be
            // obtained.
            return null;
        }

        public string BluetoothErrorMessage { get; set; }

        /// <summary>
        /// Unlocks the device in two steps. It first tries the password stored for this serial
        /// number. If the device does not read back "Unlocked", it sends the generated hash, but
        /// only when WriteOKAsync allows it. Returns OK once the device reads back "Unlocked".
        /// </summary>
        protected async Task<BluetoothOpResult> GetWritePermission()
        {
            byte[] passwordBytes = Encoding.UTF8.GetBytes(global::GarveDor.Helpers.Settings.GetPasswordBySn(_device.SerialNumber));

            try
            {
                //Try default password.

                var service = await GetServiceAsync(_device.Device, _uuids.DevicePassword_Service_UUID);

                if (service == null)
                {
                    return BluetoothOpResult.Disconnected;
                }


                bool ok2 = await WriteToCharacteristicAsync(service, _uuids.Enter_Password_UUID, passwordBytes);
                if (!ok2)
                {
                    return BluetoothOpResult.Disconnected;
                }


                // The device reports its lock state by reading back the same characteristic. Only
                // the exact, case-sensitive text "Unlocked" counts as success.
                var data = await ReadCharacteristicAsync(service, _uuids.Enter_Password_UUID);
                if (data == null)
                {
                    return BluetoothOpResult.Disconnected;
                }

                string password = Encoding.UTF8.GetString(data);
                if (password != "Unlocked")
                {
                    if (await WriteOKAsync())
                    {
                        //Try remote hashed password.

                        passwordBytes = MasterHash.Generate(_device.SerialNumber);

                        bool ok1 = await WriteToCharacteristicAsync(service, _uuids.Enter_Password_UUID, passwordBytes);
                        if (!ok1)
                        {
                            return BluetoothOpResult.Disconnected;
                        }

                        data = await ReadCharacteristicAsync(service, _uuids.Enter_Password_UUID);
                        if (data == null)
                        {
                            // After the second write, a failed read counts as PermissionDenied
                            // rather than Disconnected.
                            return BluetoothOpResult.PermissionDenied;
                        }

                        password = Encoding.UTF8.GetString(data);
                        if (password != "Unlocked")
                        {
                            return BluetoothOpResult.PermissionDenied;
                        }
                    }
                    else
                    {
                        return BluetoothOpResult.PermissionDenied;
                    }
                }
            }
            catch
            {
                return BluetoothOpResult.Disconnected;
            }

            return BluetoothOpResult.OK;
        }

        protected async Task AddSubscription(IService service, Guid guid, Action<byte[]> callback)
        {
            try
            {
                var characteristic = await service.GetCharacteristicAsync(guid);
                if (characteristic.CanUpdate)
                {
                    // The callback is registered before updates start, so the first notification
                    // already finds it.
                    _subscriptions[guid] = callback;
                    characteristic.ValueUpdated += HandleValueUpdated;
                    await characteristic.StartUpdatesAsync();
                }
            }
            catch
            {
                _subscriptions.Remove(guid);
                throw;   // the caller learns that no updates will come
            }
        }

        /// <summary>
        /// This is async void, so callers cannot await it. The entry is removed first, so later
        /// notifications for this UUID are ignored even if stopping the updates fails.
        /// </summary>
        protected async void RemoveSubscription(IService service, Guid guid)
        {
            if (_subscriptions.ContainsKey(guid))
            {
                _subscriptions.Remove(guid);
                if (service != null)
                {
                    try
                    {
                        var characteristic = await service.GetCharacteristicAsync(guid);
                        characteristic.ValueUpdated -= HandleValueUpdated;
                        await characteristic.StopUpdatesAsync();
                    }
                    catch
                    {
                        return;
                    }
                }
            }
        }

        private async Task<bool> WriteOKAsync()
        {
            // Without a token, no remote check is made and the generated hash is never sent.
            if (Settings.Token == null) return false;

            // We don't want to send remote password for a device that hasn't been connected
            // to remotely. This prevents an attacker from setting a random serial in the app
            // and communicating with a nearby unconfigured unit which could have the master key.
            if (Settings.GetDeviceKey(_device.SerialNumber) == false)
            {
                // The remote check runs once per serial number. After it succeeds, SetDeviceKey
                // records it and later calls skip the server.
                CommandWithAuth COWA = new CommandWithAuth(null, RemoteWriterCheck, false);
                bool success = await COWA.ExecuteAsync();
                if (success)
                {
                    Settings.SetDeviceKey(_device.SerialNumber);
                }
                return success;
            }

            return true;
        }

        public async Task<bool> RemoteWriterCheck()
        {
            bool success = await apiServices.CheckDeviceWritePerm(_device.SerialNumber);

            return success;
        }

        private void HandleValueUpdated(object s, CharacteristicUpdatedEventArgs args)
        {
            // Notifications for UUIDs with no registered callback are dropped.
            Guid guid = Guid.Parse(args.Characteristic.Uuid);
            if (_subscriptions.ContainsKey(guid))
            {
                _subscriptions[guid].Invoke(args.Characteristic.Value);
            }
        }
    }
}
