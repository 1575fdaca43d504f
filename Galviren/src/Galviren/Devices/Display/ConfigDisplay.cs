// The Display device family: its config as the Sarah editor and wizard set it.
using System.ComponentModel;
using Galviren.Comm.UsbSerialPort;
using Sarah;

namespace Galviren.Devices.Display
{
    /// <summary>
    /// Default numbering from zero, so a config that never sets CommType has COMPort.
    /// </summary>
    public enum DisplayCommType
    {
        COMPort,
        USBPort,
        Android,
        WebSocketAndroid,
        WebSocketIOS,
        Network,
        AndroidServices,
        ExternDisplayService,
        Disable_communication,
        Android_service_communication,
        Android_OSD_communication,
    }

    /// <summary>
    /// The DisplayCommType names an Android device offers.
    /// </summary>
    public enum DisplayCommTypeAndroid
    {
        /// <summary>
        /// Shares names with DisplayCommType but not values: USBPort is 0 here and 1 there, and
        /// Network is 3 here and 5 there, so converting between the two must go by name.
        /// </summary>
        USBPort,
        Android,
        WebSocketAndroid,
        Network,
    }

    /// <summary>
    /// DisplayType has no initializer, so a new config starts as Overlay.
    /// </summary>
    public enum DisplayType
    {
        Overlay,
        M0_Matrix_2Linestack,
        SwanSecDisplay,
        Protected,
        Android_OSD,
    }

    public enum DisplayCommServiceAndroid
    {
        Service,
        SunmiCashBoxService,
        D1_VFD,
    }

    public enum DisplayFontColorAndroid
    {
        White,
        Black,
        Green,
        Yellow,
    }

    public enum DisplayLayoutMode
    {
        Standard,
        Fullscreen,
    }

    /// <summary>
    /// Settings of the device (the editor reads their labels).
    /// </summary>
    public class ConfigDisplay : IConfigDevice
    {
        /// <summary>
        /// DisplayName and Description come from System.ComponentModel; property editors show the
        /// first as the label and the second as help text.
        /// </summary>
        [DisplayName("Display type")]
        [Description("Display type")]
        public DisplayType DisplayType { get; set; }
        /// <summary>
        /// No initializer, so COMPort is the default.
        /// </summary>
        [DisplayName("Comm type")]
        [Description("Comm type")]
        public DisplayCommType CommType { get; set; }
        [DisplayName("Usb driver type")]
        [Description("Usb driver type")]
        public UsbDriverType UsbDriverType { get; set; }
        [DisplayName("Usb vid")]
        [Description("Usb vid")]
        public int UsbVID { get; set; }
        [DisplayName("Usb pid")]
        [Description("Usb pid")]
        public int UsbPID { get; set; }
        [DisplayName("Usb port")]
        [Description("Usb port")]
        public int UsbPort { get; set; }
        [DisplayName("Usb snvalid")]
        [Description("Usb snvalid")]
        public bool UsbSNValid { get; set; }
        [DisplayName("Usb sn")]
        [Description("Usb sn")]
        public string UsbSN { get; set; }
        [DisplayName("Port")]
        [Description("Port")]
        public int Port { get; set; }
        /// <summary>
        /// Serial settings start at 9600, 8 data bits and StopBits.One; Parity has no initializer
        /// and takes its enum's zero value.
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
        /// Starts at 5000 when the config does not set it.
        /// </summary>
        [DisplayName("Read timeout")]
        [Description("Read timeout")]
        public int ReadTimeout { get; set; } = 5000;
        [DisplayName("Comm service")]
        [Description("Comm service")]
        public DisplayCommServiceAndroid CommService { get; set; }
        /// <summary>
        /// Both text lines start at size 24; FontColor defaults to White, the first member.
        /// </summary>
        [DisplayName("Font size line1")]
        [Description("Font size line1")]
        public int FontSizeLine1 { get; set; } = 24;
        [DisplayName("Font size line2")]
        [Description("Font size line2")]
        public int FontSizeLine2 { get; set; } = 24;
        [DisplayName("Font color")]
        [Description("Font color")]
        public DisplayFontColorAndroid FontColor { get; set; }
        [DisplayName("Display layout mode")]
        [Description("Display layout mode")]
        public DisplayLayoutMode DisplayLayoutMode { get; set; }
        /// <summary>
        /// The string settings have no initializer and stay null until set.
        /// </summary>
        [DisplayName("Display language")]
        [Description("Display language")]
        public string DisplayLanguage { get; set; }
        /// <summary>
        /// No initializer, so it starts at 0.
        /// </summary>
        [DisplayName("Cssbody font size")]
        [Description("Cssbody font size")]
        public int CSSBodyFontSize { get; set; }
        [DisplayName("Cssbg color")]
        [Description("Cssbg color")]
        public string CSSBgColor { get; set; }
        [DisplayName("Csstext color")]
        [Description("Csstext color")]
        public string CSSTextColor { get; set; }
        [DisplayName("Csspanel bg color")]
        [Description("Csspanel bg color")]
        public string CSSPanelBgColor { get; set; }
        [DisplayName("Csspanel text color")]
        [Description("Csspanel text color")]
        public string CSSPanelTextColor { get; set; }
        [DisplayName("Cssbody bg image")]
        [Description("Cssbody bg image")]
        public string CSSBodyBgImage { get; set; }
        [DisplayName("Display demo url")]
        [Description("Display demo url")]
        public string DisplayDemoURL { get; set; }
        [DisplayName("Demo text1")]
        [Description("Demo text1")]
        public string DemoText1 { get; set; }
        [DisplayName("Demo text2")]
        [Description("Demo text2")]
        public string DemoText2 { get; set; }
        /// <summary>
        /// Returns false for every Operation value, whatever the settings.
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
            GlobalGalviren.GalvirenEvents.InitializeDeviceConfig += GalvirenEvents_InitializeDeviceConfig;
        }

        internal static void GalvirenEvents_InitializeDeviceConfig(object sender, GalvirenGlobalEvents.InitializeDeviceConfigArgs e)
        {
            // Only the CPayMessages device type gets a ConfigDisplay, and only when no other
            // handler has set a config yet.
            if (e.ConfigDevice == null && (e.DeviceType == DeviceType.CPayMessages))
                e.ConfigDevice = new ConfigDisplay();
        }
    }
}
