using CommunityToolkit.Mvvm.ComponentModel;

namespace Wrap.Helpers;

/// <summary>A Bluetooth (classic or LE) device offered in the device choosers: one row per Guid; a device
/// seen again only updates its signal strength.</summary>
public class BtDeviceItem : ObservableObject
{
    private int rssi;

    public string Name { get; set; }

    public string Description { get; set; }

    public Guid Guid { get; set; }

    public int Rssi
    {
        get => rssi;
        set => SetProperty(ref rssi, value);
    }
}
