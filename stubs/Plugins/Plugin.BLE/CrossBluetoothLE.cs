// Stand-in for Plugin.BLE 2.1.x: CrossBluetoothLE.Current, the phone's Bluetooth LE stack. Its radio is
// the simulator (Plugin.BLE.Simulation): IsOn comes from the loggers file, the adapter finds the
// simulated loggers. Also the helper that raises events on the caller's SynchronizationContext.
using System;
using System.Threading;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Simulation;

namespace Plugin.BLE
{
    public static class CrossBluetoothLE
    {
        private static readonly Lazy<IBluetoothLE> _current = new Lazy<IBluetoothLE>(() => new BleHost(), LazyThreadSafetyMode.ExecutionAndPublication);

        public static IBluetoothLE Current => _current.Value;
    }

    internal sealed class BleHost : IBluetoothLE
    {
        private readonly BleAdapter _adapter = new BleAdapter();

        public bool IsOn => SimulatedLoggers.IsBluetoothOn;
        public IAdapter Adapter => _adapter;
    }

    /// <summary>
    /// Raises an event the way the app expects: posted to the SynchronizationContext that was current
    /// when the app made the call that caused it, or run at once on this thread when there was none.
    /// </summary>
    internal static class EventPoster
    {
        public static void Post(SynchronizationContext context, Action action)
        {
            if (context == null)
            {
                action();
            }
            else
            {
                context.Post(_ => action(), null);
            }
        }
    }
}
