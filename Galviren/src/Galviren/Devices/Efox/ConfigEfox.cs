// The Efox device family: its config as the Sarah editor and wizard set it.
using System.ComponentModel;
using Galviren.Comm.UsbSerialPort;
using Sarah;

namespace Galviren.Devices.Efox
{
    /// <summary>
    /// Values run from 0 to 5 in the order listed, so CommType starts as Serial.
    /// </summary>
    public enum ElfpConnType
    {
        Serial,
        Rs232,
        Usb,
        LAN,
        TCP_IP,
        External_Modem,
    }

    /// <summary>
    /// The ElfpConnType names an Android device offers.
    /// </summary>
    public enum ElfpConnTypeAndroid
    {
        /// <summary>
        /// Usb and LAN are 0 and 1 here but 2 and 3 in ElfpConnType. Converting by cast would turn
        /// Usb into Serial, so values must be mapped by name.
        /// </summary>
        Usb,
        LAN,
    }

    /// <summary>
    /// Settings of the device (the editor reads their labels).
    /// </summary>
    public class ConfigFPElcom : IConfigDevice
    {
        /// <summary>
        /// No initializer, so the value starts at Serial.
        /// </summary>
        [DisplayName("Comm type")]
        [Description("Comm type")]
        public ElfpConnType CommType { get; set; }
        [DisplayName("Usb snvalid")]
        [Description("Usb snvalid")]
        public bool UsbSNValid { get; set; }
        [DisplayName("Usb sn")]
        [Description("Usb sn")]
        public string UsbSN { get; set; }
        /// <summary>
        /// IpAddress is a plain string with no format check and starts null. TcpPort defaults to 0.
        /// </summary>
        [DisplayName("Ip address")]
        [Description("Ip address")]
        public string IpAddress { get; set; }
        [DisplayName("Tcp port")]
        [Description("Tcp port")]
        public int TcpPort { get; set; }
        /// <summary>
        /// Both bitmap ids default to 0, and this class gives 0 no special meaning.
        /// </summary>
        [DisplayName("Header bitmap id")]
        [Description("Header bitmap id")]
        public int HeaderBitmapId { get; set; }
        [DisplayName("Trailer bitmap id")]
        [Description("Trailer bitmap id")]
        public int TrailerBitmapId { get; set; }
        /// <summary>
        /// The banner and foot texts start null and are stored as given.
        /// </summary>
        [DisplayName("Non fiscal document banner")]
        [Description("Non fiscal document banner")]
        public string NonFiscalDocumentBanner { get; set; }
        [DisplayName("Non fiscal document foot")]
        [Description("Non fiscal document foot")]
        public string NonFiscalDocumentFoot { get; set; }
        [DisplayName("Auto export journla to sdmemory")]
        [Description("Auto export journla to sdmemory")]
        public bool AutoExportJournlaToSDMemory { get; set; }
        /// <summary>
        /// SaleMode is declared elsewhere, so the value starts at that type's zero value.
        /// </summary>
        [DisplayName("Sale mode")]
        [Description("Sale mode")]
        public SaleMode SaleMode { get; set; }
        [DisplayName("Extern display codes")]
        [Description("Extern display codes")]
        public string ExternDisplayCodes { get; set; }
        /// <summary>
        /// DrawerNo defaults to 0, and the setter accepts any int.
        /// </summary>
        [DisplayName("Drawer no")]
        [Description("Drawer no")]
        public int DrawerNo { get; set; }
        /// <summary>
        /// Port defaults to 0. The serial settings below carry their own initializers.
        /// </summary>
        [DisplayName("Port")]
        [Description("Port")]
        public int Port { get; set; }
        /// <summary>
        /// Speed, DataBits and StopBits start at 9600, 8 and StopBits.One. Parity starts at its
        /// type's zero value.
        /// </summary>
        [DisplayName("Speed")]
        [Description("Speed")]
        public int Speed { get; set; } = 9600;
        [DisplayName("Data bits")]
        [Description("Data bits")]
        public int DataBits { get; set; } = 8;
        [DisplayName("Stop bits")]
        [Description("Stop bits")]
        public StopBits StopBits { get; set; } = StopBits.One;
        [DisplayName("Parity")]
        [Description("Parity")]
        public Parity Parity { get; set; }
        /// <summary>
        /// Starts at 5000. The unit is not stated in this class.
        /// </summary>
        [DisplayName("Read timeout")]
        [Description("Read timeout")]
        public int ReadTimeout { get; set; } = 5000;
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
            // Each call adds a further subscription. Later runs of the handler find ConfigDevice
            // already set and do nothing.
            GlobalGalviren.GalvirenEvents.InitializeDeviceConfig += GalvirenEvents_InitializeDeviceConfig;
        }

        internal static void GalvirenEvents_InitializeDeviceConfig(object sender, GalvirenGlobalEvents.InitializeDeviceConfigArgs e)
        {
            // The args are filled only for EcrDevice and only when ConfigDevice is still null, so
            // a config set by an earlier handler is kept.
            if (e.ConfigDevice == null && (e.DeviceType == DeviceType.EcrDevice))
                e.ConfigDevice = new ConfigFPElcom();
        }
    }
}
