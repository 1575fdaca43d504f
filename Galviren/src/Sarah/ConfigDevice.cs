using System.Collections.Generic;
using Galviren;
using Newtonsoft.Json;

namespace Sarah
{
    /// <summary>
    /// One device of the config: its type, the codes jobs name it by, and the driver's own config.
    /// </summary>
    public partial class ConfigDevice
    {
        public DeviceType DeviceType { get; set; }

        public List<string> Codes { get; set; } = new List<string>();

        [JsonProperty(TypeNameHandling = TypeNameHandling.Auto)]
        public IConfigDevice ConfigDeviceInternal { get; set; }
    }

    /// <summary>
    /// A device created from its config, with the driver the plug-in gave it.
    /// </summary>
    public partial class OutputDevice : IOutputDevice
    {
        public OutputDevice(ConfigDevice configDevice, Galviren.IOutputDriver driver)
        {
            ConfigDevice = configDevice;
            Driver = driver;
        }

        public ConfigDevice ConfigDevice { get; }

        public Galviren.IOutputDriver Driver { get; }
    }
}
