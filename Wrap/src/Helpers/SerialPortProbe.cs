/*
 * Lists the machine's serial ports as chooser items, sorted, each with the number parsed from the
 * end of its name. A failure reading the names is logged and yields an empty list.
 */
using System.IO.Ports;
using Microsoft.Extensions.Logging;
using System.Text.RegularExpressions;

namespace Wrap.Helpers;

/// <summary>The serial ports of this machine.</summary>
public static class SerialPortProbe
{
    /// <summary>
    /// As an iterator, this reads the ports only when enumeration starts, not at the call.
    /// </summary>
    public static IEnumerable<SerialPortItem> GetPorts()
    {
        string[] names;
        try
        {
            names = SerialPort.GetPortNames();
        }
        catch (Exception ex)
        {
            LogTools.Log?.LogError(ex, "Serial ports");
            yield break;
        }

        // Sorting by length first keeps COM2 before COM10, which a plain text sort would reverse.
        // Distinct drops repeated names.
        foreach (var name in names.Distinct().OrderBy(n => n.Length).ThenBy(n => n, StringComparer.OrdinalIgnoreCase))
        {
            // A name without trailing digits gets PortNo 0.
            var number = Regex.Match(name, @"\d+$");
            yield return new SerialPortItem
            {
                Name = name,
                Description = name,
                PortNo = number.Success ? int.Parse(number.Value) : 0,
            };
        }
    }
}
