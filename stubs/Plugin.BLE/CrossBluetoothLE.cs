// Stands in for Plugin.BLE: Bluetooth LE is a device this machine does not have. The adapter
// scans for its timeout, finds nothing and reports the end of the scan, as a radio with no
// device in range does.
using System;
using System.Threading;
using System.Threading.Tasks;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;

namespace Plugin.BLE
{
    /// <summary>
    /// Current hands out one shared instance whose State is fixed at On, so IsOn is always true and
    /// StateChanged is never raised, unlike Plugin.BLE, which reports the radio's actual state and
    /// raises StateChanged when it changes.
    /// </summary>
    public static class CrossBluetoothLE
    {
        private static readonly Lazy<IBluetoothLE> _current = new(() => new BluetoothLE());

        public static IBluetoothLE Current => _current.Value;

        private sealed class BluetoothLE : IBluetoothLE
        {
            public IAdapter Adapter { get; } = new Adapter();
            public BluetoothState State => BluetoothState.On;
            public bool IsOn => State == BluetoothState.On;
#pragma warning disable CS0067 // the radio's state never changes here
            public event EventHandler<BluetoothStateChangedArgs>? StateChanged;
#pragma warning restore CS0067
        }

        private sealed class Adapter : IAdapter
        {
            private CancellationTokenSource? _scan;

            public event EventHandler<DeviceEventArgs>? DeviceDiscovered;
            public event EventHandler? ScanTimeoutElapsed;

            public int ScanTimeout { get; set; } = 10000;
            public bool IsScanning => _scan != null;

            public async Task StartScanningForDevicesAsync(CancellationToken cancellationToken = default)
            {
                if (_scan != null) return;
                var scan = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                _scan = scan;
                try
                {
                    await Task.Delay(ScanTimeout, scan.Token);
                    _scan = null;
                    ScanTimeoutElapsed?.Invoke(this, EventArgs.Empty);
                }
                catch (OperationCanceledException)
                {
                }
                finally
                {
                    if (_scan == scan) _scan = null;
                    scan.Dispose();
                }
            }

            public Task StopScanningForDevicesAsync()
            {
                _scan?.Cancel();
                return Task.CompletedTask;
            }
        }
    }
}

namespace Plugin.BLE.Abstractions.Contracts
{
    using Plugin.BLE.Abstractions.EventArgs;

    public interface IBluetoothLE
    {
        IAdapter Adapter { get; }
        BluetoothState State { get; }
        bool IsOn { get; }
        event EventHandler<BluetoothStateChangedArgs> StateChanged;
    }

    public enum BluetoothState { Unknown, Unavailable, Unauthorized, TurningOn, On, TurningOff, Off }

    public interface IAdapter
    {
        event EventHandler<DeviceEventArgs> DeviceDiscovered;
        event EventHandler ScanTimeoutElapsed;
        int ScanTimeout { get; set; }
        bool IsScanning { get; }
        Task StartScanningForDevicesAsync(CancellationToken cancellationToken = default);
        Task StopScanningForDevicesAsync();
    }

    public interface IDevice
    {
        Guid Id { get; }
        string Name { get; }
        int Rssi { get; }
    }
}

namespace Plugin.BLE.Abstractions.EventArgs
{
    public class DeviceEventArgs : System.EventArgs
    {
        public IDevice Device { get; set; } = null!;
    }

    public class BluetoothStateChangedArgs : System.EventArgs
    {
        public Contracts.BluetoothState OldState { get; set; }
        public Contracts.BluetoothState NewState { get; set; }
    }
}
