namespace Wrap.Helpers;

/// <summary>A serial port offered in the port chooser; PortNo is the number in its name (COM3 → 3).</summary>
public class SerialPortItem
{
    public string Name { get; set; }

    public string Description { get; set; }

    public int PortNo { get; set; }
}
