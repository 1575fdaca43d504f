namespace Galviren
{
    /// <summary>
    /// The driver's own part of a device config (ConfigDevice.ConfigDeviceInternal).
    /// </summary>
    public interface IConfigDevice
    {
        bool IsPossible(Operation operation);
    }
}

namespace Galviren.Models.Devices
{
    /// <summary>
    /// Galviren.IConfigDevice under its Models.Devices name.
    /// </summary>
    public interface IConfigDevice : Galviren.IConfigDevice
    {
    }
}
