/*
 * Tracks one BLE device and its connection state through the shared CrossBluetoothLE adapter.
 * ConnectAsync subscribes to the adapter's disconnect event before connecting, so a later drop
 * sets IsConnected to false. The handler ignores other devices and unsubscribes itself once it
 * fires. DisconnectAsync and a failed connect also unsubscribe. CancelConnect only has an effect
 * while a connect is under way, because the token source exists only between its creation and the
 * finally block.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.ComponentModel;
using Plugin.BLE;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using Plugin.BLE.Abstractions.Exceptions;

using Xamarin.Forms.Xaml;

namespace GarveDor.Models
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public class BluetoothDevice : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public string Name { get; set; }
        public string SerialNumber { get; set; }
        public IDevice Device { get; set; }

        private bool _IsConnected;
        public bool IsConnected
        {
            get => _IsConnected;
            set { _IsConnected = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsConnected))); }
        }

        public BluetoothDevice(IDevice device)
        {
            this.Device = device;
        }

        private CancellationTokenSource _connectCancelTokenSource;

        public async Task<bool> ConnectAsync()
        {
            var adapter = CrossBluetoothLE.Current.Adapter;
            adapter.DeviceDisconnected += Handle_Disconnect;

            // The attempt is cancelled after 30 seconds if it has not finished, or earlier if
            // CancelConnect is called.
            _connectCancelTokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(30));

            try
            {
                await adapter.ConnectToDeviceAsync(this.Device, new ConnectParameters(), _connectCancelTokenSource.Token);
            }
            catch
            {
                // Any failure, including a timeout or a cancel, removes the handler so it is not
                // left subscribed, and false is returned.
                adapter.DeviceDisconnected -= Handle_Disconnect;
                IsConnected = false;
                return false;
            }
            finally
            {
                // Runs on both success and failure. Clearing the field means later CancelConnect
                // calls do nothing.
                if (_connectCancelTokenSource != null)
                {
                    _connectCancelTokenSource.Dispose();
                    _connectCancelTokenSource = null;
                }
            }

            IsConnected = true;
            return true;
        }

        public void CancelConnect()
        {
            if (_connectCancelTokenSource != null)
            {
                _connectCancelTokenSource.Cancel();
            }
        }

        public async Task DisconnectAsync()
        {
            IAdapter adapter = CrossBluetoothLE.Current.Adapter;
            adapter.DeviceDisconnected -= Handle_Disconnect;

            try
            {
                await adapter.DisconnectDeviceAsync(this.Device);
            }
            catch
            {
            }
            // Set even if the disconnect call threw, since any error from the adapter is swallowed
            // above.
            IsConnected = false;
        }

        private void Handle_Disconnect(object sender, DeviceEventArgs e)
        {
            if (e.Device.Id != Device.Id) return;
            this.IsConnected = false;
            CrossBluetoothLE.Current.Adapter.DeviceDisconnected -= Handle_Disconnect;
        }
    }
}
