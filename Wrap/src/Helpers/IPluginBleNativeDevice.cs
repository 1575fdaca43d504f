using Plugin.BLE.Abstractions.Contracts;

namespace Wrap.Helpers;

/// <summary>Turns a device found by a Plugin.BLE scan into a chooser row.</summary>
public interface IPluginBleNativeDevice
{
    BtDeviceItem ConvertToBtDeviceItem(IDevice device);
}
