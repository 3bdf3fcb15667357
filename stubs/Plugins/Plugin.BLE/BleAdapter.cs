// Stand-in for Plugin.BLE 2.1.x: the adapter. A scan finds every simulated logger of the loggers file
// (re-read at each scan start when it changed) and raises DeviceDiscovered once per logger per scan;
// connect/disconnect open and close the simulated link. Behaviour copied from 2.1.x: a scan that is
// already running is not restarted, it ends after 10 s or on Stop (IsScanning drops synchronously
// here, for determinism), ConnectToDeviceAsync returns at once when connected and honours its token,
// DisconnectDeviceAsync raises DeviceDisconnected. Deliberate deviation: a simulated link loss also
// raises DeviceDisconnected (2.x raises only DeviceConnectionLost, which the app does not handle).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using Plugin.BLE.Abstractions.Exceptions;
using Plugin.BLE.Simulation;

namespace Plugin.BLE
{
    internal sealed class BleAdapter : IAdapter
    {
        private const int ScanTimeoutMilliseconds = 10000;

        private readonly object _lock = new object();
        private readonly Dictionary<SimulatedLogger, BleDevice> _devices = new Dictionary<SimulatedLogger, BleDevice>();
        private CancellationTokenSource _scan;
        private volatile bool _isScanning;

        public event EventHandler<DeviceEventArgs> DeviceDiscovered;
        public event EventHandler<DeviceEventArgs> DeviceDisconnected;

        public bool IsScanning => _isScanning;

        public Task StartScanningForDevicesAsync(ScanFilterOptions scanFilterOptions = null, Func<IDevice, bool> deviceFilter = null,
            bool allowDuplicatesKey = false, CancellationToken cancellationToken = default)
        {
            return ScanAsync(scanFilterOptions?.ServiceUuids, deviceFilter, cancellationToken);
        }

        public Task StartScanningForDevicesAsync(Guid[] serviceUuids, Func<IDevice, bool> deviceFilter = null,
            bool allowDuplicatesKey = false, CancellationToken cancellationToken = default)
        {
            return ScanAsync(serviceUuids, deviceFilter, cancellationToken);
        }

        public Task StopScanningForDevicesAsync()
        {
            lock (_lock)
            {
                _scan?.Cancel();
                _scan = null;
                _isScanning = false;
            }
            return Task.CompletedTask;
        }

        public async Task ConnectToDeviceAsync(IDevice device, ConnectParameters connectParameters = default, CancellationToken cancellationToken = default)
        {
            if (device == null) throw new ArgumentNullException(nameof(device));
            BleDevice bleDevice = device as BleDevice;
            if (bleDevice == null) throw new DeviceConnectionException(Guid.Empty, device.Name, "The device was not found by this adapter.");
            if (cancellationToken.IsCancellationRequested) throw new TaskCanceledException();
            if (bleDevice.IsConnected) return;
            if (!SimulatedLoggers.IsBluetoothOn) throw new DeviceConnectionException(bleDevice.Id, bleDevice.Name, "Bluetooth is off.");

            SynchronizationContext context = SynchronizationContext.Current;
            if (bleDevice.Logger.ConnectDelayMilliseconds > 0)
            {
                await Task.Delay(bleDevice.Logger.ConnectDelayMilliseconds, cancellationToken);
            }
            bleDevice.Open(context);
        }

        public Task DisconnectDeviceAsync(IDevice device)
        {
            BleDevice bleDevice = device as BleDevice;
            if (bleDevice == null || !bleDevice.Close()) return Task.CompletedTask;
            var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            RaiseDisconnected(bleDevice, SynchronizationContext.Current, done);
            return done.Task;
        }

        internal void RaiseDisconnected(BleDevice device, SynchronizationContext context, TaskCompletionSource<bool> done)
        {
            EventPoster.Post(context, () =>
            {
                try
                {
                    DeviceDisconnected?.Invoke(this, new DeviceEventArgs { Device = device });
                }
                finally
                {
                    done?.TrySetResult(true);
                }
            });
        }

        private async Task ScanAsync(Guid[] serviceUuids, Func<IDevice, bool> deviceFilter, CancellationToken cancellationToken)
        {
            SynchronizationContext context = SynchronizationContext.Current;
            var scan = new CancellationTokenSource();
            List<BleDevice> found;
            lock (_lock)
            {
                if (_isScanning) return;    // 2.1.x: "Adapter: Already scanning!"
                _scan = scan;
                _isScanning = true;
                found = FindDevices(serviceUuids);
            }

            var discovered = new HashSet<BleDevice>();
            foreach (BleDevice device in found)
            {
                EventPoster.Post(context, () =>
                {
                    if (scan.IsCancellationRequested || (deviceFilter != null && !deviceFilter(device)) || !discovered.Add(device))
                    {
                        return;
                    }
                    DeviceDiscovered?.Invoke(this, new DeviceEventArgs { Device = device });
                });
            }

            try
            {
                using (var linked = CancellationTokenSource.CreateLinkedTokenSource(scan.Token, cancellationToken))
                {
                    await Task.Delay(ScanTimeoutMilliseconds, linked.Token).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
                // Stopped or cancelled: 2.1.x ends the scan quietly.
            }
            finally
            {
                lock (_lock)
                {
                    if (_scan == scan)
                    {
                        _scan = null;
                        _isScanning = false;
                    }
                }
            }
        }

        // The loggers advertising now: those of the (re-read) loggers file, all with the
        // CurrentConditions service in their advertisement. Called under _lock.
        private List<BleDevice> FindDevices(Guid[] serviceUuids)
        {
            IReadOnlyList<SimulatedLogger> loggers = SimulatedLoggers.Refresh();
            foreach (SimulatedLogger gone in _devices.Keys.Where(l => !loggers.Contains(l) && !_devices[l].IsConnected).ToList())
            {
                _devices.Remove(gone);
            }
            var found = new List<BleDevice>();
            if (!SimulatedLoggers.IsBluetoothOn) return found;
            bool advertised = serviceUuids == null || serviceUuids.Length == 0 || serviceUuids.Contains(LoggerGatt.CurrentConditionsService);
            foreach (SimulatedLogger logger in loggers)
            {
                if (!_devices.TryGetValue(logger, out BleDevice device))
                {
                    device = new BleDevice(this, logger);
                    _devices.Add(logger, device);
                }
                if (advertised) found.Add(device);
            }
            return found;
        }
    }
}
