using System;
using Galviren;

namespace Sarah
{
    /// <summary>
    /// Events through which the device and comm plug-ins (Factory.Init) supply configs, drivers and servers.
    /// </summary>
    public partial class SarahGlobalEvents
    {
        public class InitDeviceArgs : EventArgs
        {
            public ConfigDevice ConfigDevice { get; set; }
            public DeviceType DeviceType { get; set; }
            public IOutputDriver OutputDriver { get; set; }
        }

        public class InitializeDeviceConfigArgs : EventArgs
        {
            public IConfigDevice ConfigDevice { get; set; }
            public DeviceType DeviceType { get; set; }
        }

        public class InitServerArgs : EventArgs
        {
            public CommClientType ServerType { get; set; }
            public ICommServer Server { get; set; }
        }

        public event EventHandler<InitDeviceArgs> InitDevice;
        public event EventHandler<InitializeDeviceConfigArgs> InitializeDeviceConfig;
        public event EventHandler<InitServerArgs> InitServer;
        public event DeviceState4.ChangeStateHandler OutputDeviceChangeState;

        /// <summary>
        /// Asks the plug-ins for the driver of the device.
        /// </summary>
        public IOutputDriver OnInitDevice(ConfigDevice configDevice)
        {
            var args = new InitDeviceArgs { ConfigDevice = configDevice, DeviceType = configDevice.DeviceType };
            InitDevice?.Invoke(this, args);
            return args.OutputDriver;
        }

        /// <summary>
        /// Asks the plug-ins for a new config of the device type.
        /// </summary>
        public IConfigDevice OnInitializeDeviceConfig(DeviceType deviceType)
        {
            var args = new InitializeDeviceConfigArgs { DeviceType = deviceType };
            InitializeDeviceConfig?.Invoke(this, args);
            return args.ConfigDevice;
        }

        /// <summary>
        /// Asks the plug-ins for the comm server of the type.
        /// </summary>
        public ICommServer OnInitServer(CommClientType serverType)
        {
            var args = new InitServerArgs { ServerType = serverType };
            InitServer?.Invoke(this, args);
            return args.Server;
        }

        public void ServerStateChange(IOutputDevice sender, DeviceState4 state)
        {
            OutputDeviceChangeState?.Invoke(sender, state);
        }
    }
}
