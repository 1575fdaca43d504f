// The PC3000 device family: its config as the Sarah editor and wizard set it.
using System.ComponentModel;
using Galviren.Comm.UsbSerialPort;
using Sarah;

namespace Galviren.Devices.PC3000
{
    /// <summary>
    /// This type is separate from the PtcCommType in the PayTerm namespace, even though the names
    /// match. TCP is 0, so it is the default.
    /// </summary>
    public enum PtcCommType
    {
        TCP,
        WiFi,
        TCP_Connection,
    }

    /// <summary>
    /// Version1 is 0, so Protocol starts at Version1 until set.
    /// </summary>
    public enum PtcCommProtocol
    {
        Version1,
        Custom,
    }

    /// <summary>
    /// Settings of the device (the editor reads their labels).
    /// </summary>
    public class ConfigPC3000EKasa : IConfigDevice
    {
        /// <summary>
        /// No initializer, so the value starts at TCP, the enum's zero value.
        /// </summary>
        [DisplayName("Communication type")]
        [Description("Communication type")]
        public PtcCommType CommunicationType { get; set; }
        [DisplayName("Protocol")]
        [Description("Protocol")]
        public PtcCommProtocol Protocol { get; set; }
        /// <summary>
        /// IpAddress is unchecked and starts null. TcpPort starts at 0.
        /// </summary>
        [DisplayName("Ip address")]
        [Description("Ip address")]
        public string IpAddress { get; set; }
        [DisplayName("Tcp port")]
        [Description("Tcp port")]
        public int TcpPort { get; set; }
        /// <summary>
        /// Starts at 5000. The unit is not stated in this class.
        /// </summary>
        [DisplayName("Read timeout")]
        [Description("Read timeout")]
        public int ReadTimeout { get; set; } = 5000;
        /// <summary>
        /// Starts at 0 and accepts any int.
        /// </summary>
        [DisplayName("Print char size int")]
        [Description("Print char size int")]
        public int PrintCharSizeInt { get; set; }
        /// <summary>
        /// FontALineLength defaults to 42 and FontBLineLength to 56. Neither setter checks the
        /// range.
        /// </summary>
        [DisplayName("Font aline length")]
        [Description("Font aline length")]
        public int FontALineLength { get; set; } = 42;
        [DisplayName("Font bline length")]
        [Description("Font bline length")]
        public int FontBLineLength { get; set; } = 56;
        /// <summary>
        /// DisableFormating starts false and is only stored here.
        /// </summary>
        [DisplayName("Disable formating")]
        [Description("Disable formating")]
        public bool DisableFormating { get; set; }
        [DisplayName("Open drawer after print")]
        [Description("Open drawer after print")]
        public bool OpenDrawerAfterPrint { get; set; }
        /// <summary>
        /// ExternalDrawerCodes is not tied to OpenDrawerAfterPrint in this class.
        /// </summary>
        [DisplayName("External drawer codes")]
        [Description("External drawer codes")]
        public string ExternalDrawerCodes { get; set; }
        /// <summary>
        /// The banner and foot texts start null.
        /// </summary>
        [DisplayName("Document banner")]
        [Description("Document banner")]
        public string DocumentBanner { get; set; }
        [DisplayName("Document foot")]
        [Description("Document foot")]
        public string DocumentFoot { get; set; }
        [DisplayName("Extern display codes")]
        [Description("Extern display codes")]
        public string ExternDisplayCodes { get; set; }
        /// <summary>
        /// NoEKasaNeeded and IsDebug both start false.
        /// </summary>
        [DisplayName("No ekasa needed")]
        [Description("No ekasa needed")]
        public bool NoEKasaNeeded { get; set; }
        [DisplayName("Is debug")]
        [Description("Is debug")]
        public bool IsDebug { get; set; }
        /// <summary>
        /// Returns false for every Operation.
        /// </summary>
        public bool IsPossible(Operation operation) => false;
    }

    public class Factory
    {
        /// <summary>
        /// Answers InitializeDeviceConfig for its device types; the family has no driver here.
        /// </summary>
        public static void Init()
        {
            // Each call subscribes once more. The null check in the handler keeps repeats from
            // replacing a config.
            GlobalGalviren.GalvirenEvents.InitializeDeviceConfig += GalvirenEvents_InitializeDeviceConfig;
        }

        internal static void GalvirenEvents_InitializeDeviceConfig(object sender, GalvirenGlobalEvents.InitializeDeviceConfigArgs e)
        {
            // A config is set only for PC3000 requests that no earlier handler has filled.
            if (e.ConfigDevice == null && (e.DeviceType == DeviceType.PC3000))
                e.ConfigDevice = new ConfigPC3000EKasa();
        }
    }
}
