namespace Wrap.Helpers;

/// <summary>The platform's classic Bluetooth adapter: its state and its paired devices.</summary>
public interface IBtAdapter
{
    event EventHandler StateChanged;

    bool IsEnabledBTAdapter { get; }

    List<BtDeviceItem> GetBtDeviceItems();
}
