namespace Galviren.Devices.ServerService
{
    /// <summary>
    /// Config of a POS client device that sends its jobs to another Sarah server.
    /// </summary>
    public class POSClientConfig
    {
    }
}
