using System;
using Plugin.BLE;
using Plugin.BLE.Abstractions.Contracts;
using Wrap.Helpers;

namespace Wrap.Platforms.Windows.Services
{
    /// <summary>
    /// Windows implementacia IBLEAdapter a IPluginBleNativeDevice nad Plugin.BLE: stav BLE radia
    /// a zariadenie najdene skenom ako riadok vyberu.
    /// </summary>
    public class WindowsBLEAdapter : IBLEAdapter, IPluginBleNativeDevice
    {
        public event EventHandler StateChanged;

        public WindowsBLEAdapter()
        {
            CrossBluetoothLE.Current.StateChanged += (s, e) => StateChanged?.Invoke(this, EventArgs.Empty);
        }

        public bool IsEnabledBTAdapter => CrossBluetoothLE.Current.IsOn;

        public BtDeviceItem ConvertToBtDeviceItem(IDevice device) => new BtDeviceItem
        {
            Name = device.Name,
            Description = device.Id.ToString(),
            Guid = device.Id,
            Rssi = device.Rssi,
        };
    }
}
