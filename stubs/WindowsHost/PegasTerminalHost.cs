// Stands in for the POS terminal's host part of the Pegas device: on the terminal the Pegas app hands
// its transport to each Aegas driver; on this machine the host hands it the PegasDevice stand-in.
using System.Linq;
using System.Runtime.CompilerServices;
using Galviren.Devices.Aegas;
using PegasDevice;
using Sarah;

namespace WindowsHost;

public static class PegasTerminalHost
{
    private static readonly ConditionalWeakTable<Aegas, PegasEKasaDevice> Handed = new();
    private static bool installed;

    /// <summary>
    /// Hands a Pegas device to each Aegas driver the core creates (after every load of the output
    /// devices), once per driver. The host's start calls it once.
    /// </summary>
    public static void Install()
    {
        if (installed) return;
        installed = true;
        GlobalSarah.SarahEvents.OutputDevicesReloaded += (sender, e) =>
        {
            foreach (var driver in (GlobalSarah.OutputDevices ?? new()).Select(d => d.Driver).OfType<Aegas>())
                if (!Handed.TryGetValue(driver, out _))
                {
                    var device = new PegasEKasaDevice();
                    Handed.Add(driver, device);
                    driver.SetCommServiceDriver(device);
                }
        };
    }
}
