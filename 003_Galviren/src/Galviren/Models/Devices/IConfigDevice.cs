namespace Galviren.Models.Devices
{
    /// <summary>
    /// The driver's own part of a device config (ConfigDevice.ConfigDeviceInternal).
    /// </summary>
    public interface IConfigDevice
    {
        bool IsPossible(Operation operation);
    }
}
