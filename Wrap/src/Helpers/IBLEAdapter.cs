namespace Wrap.Helpers;

/// <summary>The platform's Bluetooth LE adapter state (scanning goes through Plugin.BLE).</summary>
public interface IBLEAdapter
{
    event EventHandler StateChanged;

    bool IsEnabledBTAdapter { get; }
}
