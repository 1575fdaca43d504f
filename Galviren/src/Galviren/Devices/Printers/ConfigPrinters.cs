// The Printers device family: its config as the Sarah editor and wizard set it.
using System.ComponentModel;
using Galviren.Comm.UsbSerialPort;
using Sarah;

namespace Galviren.Devices.Printers
{
    /// <summary>
    /// There are twelve members, 0 to 11. CommType starts as Expernal.
    /// </summary>
    public enum CashPrinterCommType
    {
        Expernal,
        Windows,
        File,
        Usb,
        Tcp,
        BT,
        BTLE,
        Android,
        AndroidServices,
        LAN,
        Service_communication_type,
        Ethernet_communication_type,
    }

    /// <summary>
    /// The CashPrinterCommType names an Android device offers.
    /// </summary>
    public enum CashPrinterCommTypeAndroid
    {
        /// <summary>
        /// Usb through Android are 0 to 4 here but 3 to 7 in CashPrinterCommType. A cast would turn
        /// Usb into Expernal, so values must be mapped by name.
        /// </summary>
        Usb,
        Tcp,
        BT,
        BTLE,
        Android,
    }

    /// <summary>
    /// There are eight members, 0 to 7. CommService starts as SarahDevicesAndroidService.
    /// </summary>
    public enum CashPrinterCommTypeAndroidServices
    {
        SarahDevicesAndroidService,
        SunmiToolService,
        SunmiCashBoxService,
        HW_WiebetechWebCashBoxDriverService,
        HW_EthernetTcpClientService,
        HW_NetumPrinter_v2,
        P_Portos_Printer,
        HW_WiebetechWebCashBoxNewDriverService,
    }

    /// <summary>
    /// Settings of the device (the editor reads their labels).
    /// </summary>
    public class CashPrinterConfig : IConfigDevice
    {
        /// <summary>
        /// The class holds settings for every communication type at once. Nothing here clears the
        /// settings that the chosen CommType does not use.
        /// </summary>
        [DisplayName("Comm type")]
        [Description("Comm type")]
        public CashPrinterCommType CommType { get; set; }
        /// <summary>
        /// Starts false and is only stored here.
        /// </summary>
        [DisplayName("Control printer state")]
        [Description("Control printer state")]
        public bool ControlPrinterState { get; set; }
        /// <summary>
        /// PrinterName and FileDirectory start null. FileEscOutput starts false.
        /// </summary>
        [DisplayName("Printer name")]
        [Description("Printer name")]
        public string PrinterName { get; set; }
        [DisplayName("File directory")]
        [Description("File directory")]
        public string FileDirectory { get; set; }
        [DisplayName("File esc output")]
        [Description("File esc output")]
        public bool FileEscOutput { get; set; }
        /// <summary>
        /// UsbDriverType is declared elsewhere, so the value starts at that type's zero value.
        /// </summary>
        [DisplayName("Usb driver type")]
        [Description("Usb driver type")]
        public UsbDriverType UsbDriverType { get; set; }
        /// <summary>
        /// UsbVID, UsbPID and UsbPort default to 0, and their setters apply no range check.
        /// </summary>
        [DisplayName("Usb vid")]
        [Description("Usb vid")]
        public int UsbVID { get; set; }
        [DisplayName("Usb pid")]
        [Description("Usb pid")]
        public int UsbPID { get; set; }
        [DisplayName("Usb port")]
        [Description("Usb port")]
        public int UsbPort { get; set; }
        /// <summary>
        /// UsbSNValid and UsbSN are independent auto-properties.
        /// </summary>
        [DisplayName("Usb snvalid")]
        [Description("Usb snvalid")]
        public bool UsbSNValid { get; set; }
        [DisplayName("Usb sn")]
        [Description("Usb sn")]
        public string UsbSN { get; set; }
        /// <summary>
        /// Port defaults to 0.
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
        /// Starts at 5000. The unit is not stated here.
        /// </summary>
        [DisplayName("Read timeout")]
        [Description("Read timeout")]
        public int ReadTimeout { get; set; } = 5000;
        /// <summary>
        /// IpAddress is an unchecked string that starts null.
        /// </summary>
        [DisplayName("Ip address")]
        [Description("Ip address")]
        public string IpAddress { get; set; }
        /// <summary>
        /// Unlike the TcpPort of the other configs, which starts at 0, this one defaults to 9100.
        /// </summary>
        [DisplayName("Tcp port")]
        [Description("Tcp port")]
        public int TcpPort { get; set; } = 9100;
        /// <summary>
        /// BtName and BtAddress are stored as plain strings with no format check.
        /// </summary>
        [DisplayName("Bt name")]
        [Description("Bt name")]
        public string BtName { get; set; }
        [DisplayName("Bt address")]
        [Description("Bt address")]
        public string BtAddress { get; set; }
        /// <summary>
        /// Both BLE flags start false.
        /// </summary>
        [DisplayName("Bleauto connect")]
        [Description("Bleauto connect")]
        public bool BLEAutoConnect { get; set; }
        [DisplayName("Blewrite wait response")]
        [Description("Blewrite wait response")]
        public bool BLEWriteWaitResponse { get; set; }
        /// <summary>
        /// BLEGuid, BLEService and BLEWrite are strings that this class neither parses nor
        /// validates.
        /// </summary>
        [DisplayName("Bleguid")]
        [Description("Bleguid")]
        public string BLEGuid { get; set; }
        [DisplayName("Bleservice")]
        [Description("Bleservice")]
        public string BLEService { get; set; }
        [DisplayName("Blewrite")]
        [Description("Blewrite")]
        public string BLEWrite { get; set; }
        /// <summary>
        /// Uses the Android services enum, so the value starts at SarahDevicesAndroidService.
        /// </summary>
        [DisplayName("Comm service")]
        [Description("Comm service")]
        public CashPrinterCommTypeAndroidServices CommService { get; set; }
        /// <summary>
        /// CashPrinterType is declared elsewhere, so the value starts at that type's zero value.
        /// </summary>
        [DisplayName("Cash printer type")]
        [Description("Cash printer type")]
        public CashPrinterType CashPrinterType { get; set; }
        /// <summary>
        /// This is a stored flag only. The class applies no defaults when it is true.
        /// </summary>
        [DisplayName("Set config defaults")]
        [Description("Set config defaults")]
        public bool SetConfigDefaults { get; set; }
        /// <summary>
        /// PrinterProtocol and TextConvertType both start at their types' zero values.
        /// </summary>
        [DisplayName("Printer protocol")]
        [Description("Printer protocol")]
        public PrinterProtocol PrinterProtocol { get; set; }
        [DisplayName("Text convert type")]
        [Description("Text convert type")]
        public TextConvertType TextConvertType { get; set; }
        /// <summary>
        /// FontALineLength defaults to 42 and FontBLineLength to 56, matching the PC3000 config.
        /// </summary>
        [DisplayName("Font aline length")]
        [Description("Font aline length")]
        public int FontALineLength { get; set; } = 42;
        [DisplayName("Font bline length")]
        [Description("Font bline length")]
        public int FontBLineLength { get; set; } = 56;
        /// <summary>
        /// DisableFormating and BarCodePrint start false.
        /// </summary>
        [DisplayName("Disable formating")]
        [Description("Disable formating")]
        public bool DisableFormating { get; set; }
        [DisplayName("Bar code print")]
        [Description("Bar code print")]
        public bool BarCodePrint { get; set; }
        /// <summary>
        /// Starts at 0 and accepts any int, negative values included.
        /// </summary>
        [DisplayName("Footer enter count")]
        [Description("Footer enter count")]
        public int FooterEnterCount { get; set; }
        /// <summary>
        /// CutSequence starts null and is stored as given.
        /// </summary>
        [DisplayName("Cut sequence")]
        [Description("Cut sequence")]
        public string CutSequence { get; set; }
        /// <summary>
        /// OpenDrawerAfterPrint is not tied to DrawerConnectorType or to the drawer code strings in
        /// this class.
        /// </summary>
        [DisplayName("Open drawer after print")]
        [Description("Open drawer after print")]
        public bool OpenDrawerAfterPrint { get; set; }
        [DisplayName("Drawer connector type")]
        [Description("Drawer connector type")]
        public DrawerConnectorType DrawerConnectorType { get; set; }
        [DisplayName("External drawer codes")]
        [Description("External drawer codes")]
        public string ExternalDrawerCodes { get; set; }
        [DisplayName("Open drawer sequence")]
        [Description("Open drawer sequence")]
        public string OpenDrawerSequence { get; set; }
        /// <summary>
        /// LogoPosition is declared elsewhere, so Logo starts at that type's zero value.
        /// LogoSequence starts null.
        /// </summary>
        [DisplayName("Logo")]
        [Description("Logo")]
        public LogoPosition Logo { get; set; }
        [DisplayName("Logo sequence")]
        [Description("Logo sequence")]
        public string LogoSequence { get; set; }
        /// <summary>
        /// SendDeviceInit, PrintItemsHeader and the discount flags all start false.
        /// </summary>
        [DisplayName("Send device init")]
        [Description("Send device init")]
        public bool SendDeviceInit { get; set; }
        [DisplayName("Print items header")]
        [Description("Print items header")]
        public bool PrintItemsHeader { get; set; }
        [DisplayName("Send discount item")]
        [Description("Send discount item")]
        public bool SendDiscountItem { get; set; }
        [DisplayName("Discount show percentage")]
        [Description("Discount show percentage")]
        public bool DiscountShowPercentage { get; set; }
        /// <summary>
        /// The banner, foot and display-code texts start null.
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
        /// ExternalDevices is a plain string. ExternalDevicesCopy starts at 0 and is not
        /// range-checked.
        /// </summary>
        [DisplayName("External devices")]
        [Description("External devices")]
        public string ExternalDevices { get; set; }
        [DisplayName("External devices copy")]
        [Description("External devices copy")]
        public int ExternalDevicesCopy { get; set; }
        /// <summary>
        /// Returns false for every Operation.
        /// </summary>
        public bool IsPossible(Operation operation) => false;
    }

    /// <summary>
    /// This is one of several Factory classes with the same name in different device namespaces.
    /// </summary>
    public class Factory
    {
        /// <summary>
        /// Answers InitializeDeviceConfig for its device types; the family has no driver here.
        /// </summary>
        public static void Init()
        {
            // Each call adds one more subscription. The null check in the handler makes repeated
            // runs harmless.
            GlobalGalviren.GalvirenEvents.InitializeDeviceConfig += GalvirenEvents_InitializeDeviceConfig;
        }

        internal static void GalvirenEvents_InitializeDeviceConfig(object sender, GalvirenGlobalEvents.InitializeDeviceConfigArgs e)
        {
            // The args are filled only for CashPrinter requests that no earlier handler has
            // filled. Handlers run in the order they subscribed.
            if (e.ConfigDevice == null && (e.DeviceType == DeviceType.CashPrinter))
                e.ConfigDevice = new CashPrinterConfig();
        }
    }
}
