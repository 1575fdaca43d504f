namespace Wrap.Helpers;

/// <summary>A USB device offered in the USB chooser.</summary>
public class UsbDeviceItem
{
    public string Name { get; set; }

    public string Description { get; set; }
}
