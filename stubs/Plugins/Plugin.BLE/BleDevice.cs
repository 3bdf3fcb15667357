// Stand-in for Plugin.BLE 2.1.x: a device (one simulated logger), its services and characteristics.
// As in 2.1.x: services and characteristics are discovered once per connection and cached (the same
// instances come back; GetServiceAsync/GetCharacteristicAsync return null when absent), a device that
// is not connected has no services, Uuid is the lower-case Guid string, ReadAsync / WriteAsync /
// Start-/StopUpdatesAsync fail when the property is missing, and ValueUpdated is raised after Value
// was set, with that same characteristic. Reads and writes on a lost link fail.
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
    internal sealed class BleDevice : IDevice, ILoggerLink
    {
        private readonly object _lock = new object();
        private readonly BleAdapter _adapter;
        private BleService[] _services;
        private int _generation;
        private bool _connected;
        private SynchronizationContext _connectContext;

        public BleDevice(BleAdapter adapter, SimulatedLogger logger)
        {
            _adapter = adapter;
            Logger = logger;
            Id = LoggerGatt.DeviceId(logger.MacAddress);
        }

        public SimulatedLogger Logger { get; }
        public Guid Id { get; }
        public string Name => Logger.Serial;
        public bool IsConnected => IsLive(null);

        public async Task<IService> GetServiceAsync(Guid id, CancellationToken cancellationToken = default)
        {
            IReadOnlyList<IService> services = await GetServicesAsync(cancellationToken);
            return services.FirstOrDefault(s => s.Id == id);
        }

        public Task<IReadOnlyList<IService>> GetServicesAsync(CancellationToken cancellationToken = default)
        {
            lock (_lock)
            {
                if (_connected && _services == null)
                {
                    int generation = _generation;
                    _services = LoggerGatt.Layout(Logger.HasModem).Select(s => new BleService(this, generation, s.Key, s.Value)).ToArray();
                }
                return Task.FromResult<IReadOnlyList<IService>>(_connected ? _services : new BleService[0]);
            }
        }

        internal void Open(SynchronizationContext connectContext)
        {
            lock (_lock)
            {
                _generation++;
                _connected = true;
                _connectContext = connectContext;
                _services = null;
            }
            Logger.Attach(this);
        }

        // Closes the link; false when it was not open.
        internal bool Close()
        {
            lock (_lock)
            {
                if (!_connected) return false;
                _connected = false;
                _services = null;
            }
            Logger.Detach(this);
            return true;
        }

        // Connected, and (given a generation) still the connection that generation belongs to.
        internal bool IsLive(int? generation)
        {
            lock (_lock)
            {
                return _connected && (generation == null || generation == _generation);
            }
        }

        internal SimulatedLogger LiveLogger(int generation)
        {
            if (!IsLive(generation)) throw new DeviceConnectionException(Id, Name, "The device is not connected.");
            return Logger;
        }

        bool ILoggerLink.IsNotifying(Guid characteristic)
        {
            return Find(characteristic)?.IsNotifying ?? false;
        }

        void ILoggerLink.Notify(Guid characteristic, byte[] value, SynchronizationContext context)
        {
            BleCharacteristic c = Find(characteristic);
            if (c != null && c.IsNotifying) c.Deliver(value, context);
        }

        void ILoggerLink.Drop()
        {
            SynchronizationContext context;
            lock (_lock)
            {
                context = _connectContext;
            }
            if (Close()) _adapter.RaiseDisconnected(this, context, null);
        }

        private BleCharacteristic Find(Guid characteristic)
        {
            BleService[] services;
            lock (_lock)
            {
                services = _services;
            }
            return services?.SelectMany(s => s.Characteristics).FirstOrDefault(c => c.Id == characteristic);
        }
    }

    internal sealed class BleService : IService
    {
        public BleService(BleDevice device, int generation, Guid id, IEnumerable<KeyValuePair<Guid, CharacteristicPropertyType>> characteristics)
        {
            Id = id;
            Characteristics = characteristics.Select(c => new BleCharacteristic(device, generation, c.Key, c.Value)).ToArray();
        }

        public Guid Id { get; }
        public string Name => LoggerGatt.ServiceName(Id);
        internal BleCharacteristic[] Characteristics { get; }

        public Task<ICharacteristic> GetCharacteristicAsync(Guid id)
        {
            return Task.FromResult<ICharacteristic>(Characteristics.FirstOrDefault(c => c.Id == id));
        }

        public Task<IReadOnlyList<ICharacteristic>> GetCharacteristicsAsync()
        {
            return Task.FromResult<IReadOnlyList<ICharacteristic>>(Characteristics);
        }
    }

    internal sealed class BleCharacteristic : ICharacteristic
    {
        private readonly BleDevice _device;
        private readonly int _generation;
        private volatile bool _notifying;
        private volatile SynchronizationContext _updatesContext;
        private volatile byte[] _value;

        public BleCharacteristic(BleDevice device, int generation, Guid id, CharacteristicPropertyType properties)
        {
            _device = device;
            _generation = generation;
            Id = id;
            Properties = properties;
        }

        public event EventHandler<CharacteristicUpdatedEventArgs> ValueUpdated;

        public Guid Id { get; }
        public string Uuid => Id.ToString();
        public string Name => LoggerGatt.CharacteristicName(Id);
        public byte[] Value => _value;
        public CharacteristicPropertyType Properties { get; }
        public bool CanWrite => (Properties & (CharacteristicPropertyType.Write | CharacteristicPropertyType.WriteWithoutResponse)) != 0;
        public bool CanUpdate => (Properties & (CharacteristicPropertyType.Notify | CharacteristicPropertyType.Indicate)) != 0;
        internal bool IsNotifying => _notifying && _device.IsLive(_generation);

        public async Task<byte[]> ReadAsync(CancellationToken cancellationToken = default)
        {
            if ((Properties & CharacteristicPropertyType.Read) == 0) throw new InvalidOperationException("Characteristic does not support read.");
            byte[] data = _device.LiveLogger(_generation).Read(Id);
            _value = data;
            return data;
        }

        public async Task<bool> WriteAsync(byte[] data, CancellationToken cancellationToken = default)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            if (!CanWrite) throw new InvalidOperationException("Characteristic does not support write.");
            SimulatedLogger logger = _device.LiveLogger(_generation);
            _value = (byte[])data.Clone();
            logger.Write(Id, (byte[])data.Clone());
            return true;
        }

        public async Task StartUpdatesAsync()
        {
            if (!CanUpdate) throw new InvalidOperationException("Characteristic does not support update.");
            _device.LiveLogger(_generation);
            _updatesContext = SynchronizationContext.Current;
            _notifying = true;
        }

        public async Task StopUpdatesAsync()
        {
            if (!CanUpdate) throw new InvalidOperationException("Characteristic does not support update.");
            _notifying = false;
        }

        // A notification from the logger, posted to the context of the app call that caused it or,
        // without one, to the context of StartUpdatesAsync. Value is set just before ValueUpdated.
        internal void Deliver(byte[] value, SynchronizationContext context)
        {
            EventPoster.Post(context ?? _updatesContext, () =>
            {
                if (!IsNotifying) return;
                _value = value;
                ValueUpdated?.Invoke(this, new CharacteristicUpdatedEventArgs(this));
            });
        }
    }
}
