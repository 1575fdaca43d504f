// The Drawer device family: its config as the Sarah editor and wizard set it.
using System.ComponentModel;
using Galviren.Comm.UsbSerialPort;
using Sarah;

namespace Galviren.Devices.Drawer
{
    /// <summary>
    /// Members take implicit values 0 to 5 in the order listed, so a new ConfigCashDrawer starts
    /// with DrawerType set to USBSP. Inserting or reordering members changes which name each number
    /// stands for.
    /// </summary>
    public enum DrawerType
    {
        USBSP,
        USBSHV,
        GPIO,
        Standard,
        imin_guglielmo_cashdrawer,
        sunmi_cashdrawer,
    }

    /// <summary>
    /// Values run from 0 to 4 in the order listed, so CommType starts as ANDROID until something
    /// sets it.
    /// </summary>
    public enum DrawerCommType
    {
        ANDROID,
        USB_SERIAL_PORT,
        USB,
        USB_to_COM_port,
        Android_service_communication,
    }

    /// <summary>
    /// The DrawerCommType names an Android device offers.
    /// </summary>
    public enum DrawerCommTypeAndroid
    {
        ANDROID,
        /// <summary>
        /// USB is 1 here but 2 in DrawerCommType, while ANDROID is 0 in both. A value moved between
        /// the two types must be mapped by name, because a cast would turn this USB into
        /// DrawerCommType.USB_SERIAL_PORT.
        /// </summary>
        USB,
    }

    /// <summary>
    /// Imin is 0, so CommService reads Imin until set. Nothing in this class ties it to CommType.
    /// </summary>
    public enum DrawerCommServiceAndroid
    {
        Imin,
        Sunmi,
    }

    /// <summary>
    /// Settings of the device (the editor reads their labels).
    /// </summary>
    public class ConfigCashDrawer : IConfigDevice
    {
        /// <summary>
        /// There is no initializer, so the value starts at the enum's zero value. DisplayName
        /// supplies the label and Description the help text that attribute-reading editors show.
        /// </summary>
        [DisplayName("Drawer type")]
        [Description("Drawer type")]
        public DrawerType DrawerType { get; set; }
        [DisplayName("Comm type")]
        [Description("Comm type")]
        public DrawerCommType CommType { get; set; }
        [DisplayName("Comm service")]
        [Description("Comm service")]
        public DrawerCommServiceAndroid CommService { get; set; }
        /// <summary>
        /// The type is declared elsewhere, so the starting value is that type's zero value.
        /// </summary>
        [DisplayName("Drawer connector type")]
        [Description("Drawer connector type")]
        public DrawerConnectorType DrawerConnectorType { get; set; }
        /// <summary>
        /// Starts null. This class neither checks nor parses the text.
        /// </summary>
        [DisplayName("Open drawer sequence")]
        [Description("Open drawer sequence")]
        public string OpenDrawerSequence { get; set; }
        [DisplayName("Usb driver type")]
        [Description("Usb driver type")]
        public UsbDriverType UsbDriverType { get; set; }
        /// <summary>
        /// UsbVID and UsbPID default to 0, and their setters apply no range check.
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
        /// UsbSNValid and UsbSN are independent auto-properties; nothing here makes one follow the
        /// other.
        /// </summary>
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
        /// Speed, DataBits and StopBits start at 9600, 8 and StopBits.One. Parity has no
        /// initializer, so it starts at its type's zero value.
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
        /// Returns false for every Operation, whatever the other properties hold.
        /// </summary>
        public bool IsPossible(Operation operation) => false;
    }

    /// <summary>
    /// A class named Factory sits in each device namespace, so code outside one must qualify it,
    /// for example Galviren.Devices.Drawer.Factory.
    /// </summary>
    public class Factory
    {
        /// <summary>
        /// Answers InitializeDeviceConfig for its device types; the family has no driver here.
        /// </summary>
        public static void Init()
        {
            // Each call adds one more subscription. A repeated call does no harm in effect,
            // because the second run of the handler finds ConfigDevice already set and leaves it
            // alone.
            GlobalGalviren.GalvirenEvents.InitializeDeviceConfig += GalvirenEvents_InitializeDeviceConfig;
        }

        internal static void GalvirenEvents_InitializeDeviceConfig(object sender, GalvirenGlobalEvents.InitializeDeviceConfigArgs e)
        {
            // The args are filled only when no earlier handler has set ConfigDevice and the
            // request is for CashDrawer; otherwise they are left untouched. Handlers run in the
            // order they subscribed, so the first matching one wins.
            if (e.ConfigDevice == null && (e.DeviceType == DeviceType.CashDrawer))
                e.ConfigDevice = new ConfigCashDrawer();
        }
    }
}
