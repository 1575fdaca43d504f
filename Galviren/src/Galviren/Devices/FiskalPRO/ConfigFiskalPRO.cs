// The FiskalPRO device family: its config as the Sarah editor and wizard set it.
using System.ComponentModel;
using Galviren.Comm.UsbSerialPort;
using Sarah;

namespace Galviren.Devices.FiskalPRO
{
    /// <summary>
    /// Values run from 0 to 2, so the property of the same name starts as SerialPort.
    /// </summary>
    public enum CommunicationType
    {
        SerialPort,
        WiFi,
        TCP_Connection,
    }

    /// <summary>
    /// There are nine members, 0 to 8, in the order listed. AppMode starts as Terminal.
    /// </summary>
    public enum FiskalPROMode
    {
        Terminal,
        CashRegister,
        Suspend,
        Connect,
        Tcp,
        Communication,
        FiskalPROServerMode,
        FiskalPROES,
        Demo,
    }

    /// <summary>
    /// Version2 is 0, so AppProtocol starts at Version2.
    /// </summary>
    public enum FiskalPROProtocol
    {
        Version2,
        ETC100K,
        ETC100P,
    }

    /// <summary>
    /// Settings of the device (the editor reads their labels).
    /// </summary>
    public class ConfigFiskalPRO : IConfigDevice
    {
        /// <summary>
        /// The property shares its name with the enum type it holds. Attribute-reading editors
        /// label it from DisplayName.
        /// </summary>
        [DisplayName("Communication type")]
        [Description("Communication type")]
        public CommunicationType CommunicationType { get; set; }
        [DisplayName("App mode")]
        [Description("App mode")]
        public FiskalPROMode AppMode { get; set; }
        [DisplayName("App protocol")]
        [Description("App protocol")]
        public FiskalPROProtocol AppProtocol { get; set; }
        /// <summary>
        /// IpAddress has no format check and starts null. TcpPort starts at 0.
        /// </summary>
        [DisplayName("Ip address")]
        [Description("Ip address")]
        public string IpAddress { get; set; }
        [DisplayName("Tcp port")]
        [Description("Tcp port")]
        public int TcpPort { get; set; }
        /// <summary>
        /// UsePayTerminal is a stored flag only; nothing in this class acts on it.
        /// </summary>
        [DisplayName("Use pay terminal")]
        [Description("Use pay terminal")]
        public bool UsePayTerminal { get; set; }
        [DisplayName("Non fiscal document banner")]
        [Description("Non fiscal document banner")]
        public string NonFiscalDocumentBanner { get; set; }
        [DisplayName("Non fiscal document foot")]
        [Description("Non fiscal document foot")]
        public string NonFiscalDocumentFoot { get; set; }
        /// <summary>
        /// ExternalDislay and ExternDisplayCodes are independent, so setting one does not fill or
        /// clear the other.
        /// </summary>
        [DisplayName("External dislay")]
        [Description("External dislay")]
        public bool ExternalDislay { get; set; }
        [DisplayName("Extern display codes")]
        [Description("Extern display codes")]
        public string ExternDisplayCodes { get; set; }
        /// <summary>
        /// OpenDrawerAfterPrint is not tied to DrawerConnectionType here. The flag can be true
        /// while the connection type is still NotConnected.
        /// </summary>
        [DisplayName("Open drawer after print")]
        [Description("Open drawer after print")]
        public bool OpenDrawerAfterPrint { get; set; }
        /// <summary>
        /// Uses the nested enum, so the value starts at NotConnected.
        /// </summary>
        [DisplayName("Drawer connection type")]
        [Description("Drawer connection type")]
        public FiskalPRODrawerConnectionType DrawerConnectionType { get; set; }
        [DisplayName("External drawer codes")]
        [Description("External drawer codes")]
        public string ExternalDrawerCodes { get; set; }
        [DisplayName("Scanner use front camera")]
        [Description("Scanner use front camera")]
        public bool ScannerUseFrontCamera { get; set; }
        /// <summary>
        /// Starts false, like the other bool settings.
        /// </summary>
        [DisplayName("No ekasa needed")]
        [Description("No ekasa needed")]
        public bool NoEKasaNeeded { get; set; }
        /// <summary>
        /// Uses the nested FiskalPROPayType, so the value starts at Cash.
        /// </summary>
        [DisplayName("Medium payment default")]
        [Description("Medium payment default")]
        public FiskalPROPayType MediumPaymentDefault { get; set; }
        /// <summary>
        /// MaxWaitTransact starts at 0 and accepts any int. The unit is not stated here.
        /// </summary>
        [DisplayName("Max wait transact")]
        [Description("Max wait transact")]
        public int MaxWaitTransact { get; set; }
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
        [DisplayName("Read timeout")]
        [Description("Read timeout")]
        public int ReadTimeout { get; set; } = 5000;
        /// <summary>
        /// This enum is nested in ConfigFiskalPRO, so code outside the class refers to it as
        /// ConfigFiskalPRO.FiskalPRODrawerConnectionType.
        /// </summary>
        public enum FiskalPRODrawerConnectionType
        {
            NotConnected,
            External,
            BLEConnection,
        }

        /// <summary>
        /// Cash is 0 and Card is 1. The enum is nested in ConfigFiskalPRO like the one above.
        /// </summary>
        public enum FiskalPROPayType
        {
            Cash,
            Card,
        }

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
            // A repeated call subscribes again, but the null check in the handler makes later runs
            // do nothing.
            GlobalGalviren.GalvirenEvents.InitializeDeviceConfig += GalvirenEvents_InitializeDeviceConfig;
        }

        internal static void GalvirenEvents_InitializeDeviceConfig(object sender, GalvirenGlobalEvents.InitializeDeviceConfigArgs e)
        {
            // FiskalPRO and FiskalProPay both receive a plain ConfigFiskalPRO. The class has no
            // device-type property, so the object does not record which of the two was requested.
            if (e.ConfigDevice == null && (e.DeviceType == DeviceType.FiskalPRO || e.DeviceType == DeviceType.FiskalProPay))
                e.ConfigDevice = new ConfigFiskalPRO();
        }
    }
}
