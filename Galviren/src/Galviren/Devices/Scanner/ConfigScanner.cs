// The Scanner device family: its config as the Sarah editor and wizard set it.
using System.ComponentModel;
using Galviren.Comm.UsbSerialPort;
using Sarah;

namespace Galviren.Devices.Scanner
{
    /// <summary>
    /// BASIC is 0, so a new ConfigScanner's ScannerType is BASIC.
    /// </summary>
    public enum ScannerType
    {
        BASIC,
        Classic,
    }

    /// <summary>
    /// The members run from SerialPort 0 to USB_serial_port 8, and a new config's CommType is
    /// SerialPort.
    /// </summary>
    public enum ScannerCommType
    {
        SerialPort,
        Extern,
        Bluetooth,
        BlueLE,
        Usb,
        INTERBASE,
        FiskalPro,
        AndroidDevice,
        USB_serial_port,
    }

    /// <summary>
    /// The ScannerCommType names an Android device offers.
    /// </summary>
    public enum ScannerCommTypeAndroid
    {
        /// <summary>
        /// The names match ScannerCommType but the numbers differ. Bluetooth is 0 here and 2 there,
        /// and Usb is 2 here and 4 there, so convert by name, not by cast.
        /// </summary>
        Bluetooth,
        BlueLE,
        Usb,
        AndroidDevice,
    }

    public enum ScannerCommServiceAndroid
    {
        /// <summary>
        /// NotDefined is 0, the value CommService holds until it is set.
        /// </summary>
        NotDefined,
        SarahDevicesAndroidService,
        ApplicatiSunmi,
        ApplicatiIMIN,
    }

    public enum ScannerDataSendType
    {
        /// <summary>
        /// No_ending_sign is 0, so a new config's ScannerDataSendType is No_ending_sign.
        /// </summary>
        No_ending_sign,
        Enter,
    }

    /// <summary>
    /// Settings of the device (the editor reads their labels).
    /// </summary>
    public class ConfigScanner : IConfigDevice
    {
        /// <summary>
        /// DisplayName and Description repeat one text on every property, so the editor's label and
        /// help line match.
        /// </summary>
        [DisplayName("Scanner type")]
        [Description("Scanner type")]
        public ScannerType ScannerType { get; set; }
        [DisplayName("Comm type")]
        [Description("Comm type")]
        public ScannerCommType CommType { get; set; }
        [DisplayName("Extern scanner codes")]
        [Description("Extern scanner codes")]
        public string ExternScannerCodes { get; set; }
        [DisplayName("Bt name")]
        [Description("Bt name")]
        public string BtName { get; set; }
        [DisplayName("Bt address")]
        [Description("Bt address")]
        public string BtAddress { get; set; }
        /// <summary>
        /// BLEAutoConnect starts false. The BLE, Bluetooth and extern-code strings start as null,
        /// and nothing in this class checks their format.
        /// </summary>
        [DisplayName("Bleauto connect")]
        [Description("Bleauto connect")]
        public bool BLEAutoConnect { get; set; }
        [DisplayName("Bleguid")]
        [Description("Bleguid")]
        public string BLEGuid { get; set; }
        [DisplayName("Bleservice")]
        [Description("Bleservice")]
        public string BLEService { get; set; }
        [DisplayName("Blenotify")]
        [Description("Blenotify")]
        public string BLENotify { get; set; }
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
        /// The serial defaults are 9600, 8 data bits, StopBits.One and ReadTimeout 5000. Parity,
        /// Port and the USB numbers start at zero.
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
        /// This is typed by the Android service enum, while CommType uses the full ScannerCommType
        /// list.
        /// </summary>
        [DisplayName("Comm service")]
        [Description("Comm service")]
        public ScannerCommServiceAndroid CommService { get; set; }
        [DisplayName("Scanner data send type")]
        [Description("Scanner data send type")]
        public ScannerDataSendType ScannerDataSendType { get; set; }
        /// <summary>
        /// Every operation is reported as not possible for this config.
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
            // Calling Init twice subscribes twice, and the second run of the handler finds
            // ConfigDevice set and does nothing.
            GlobalGalviren.GalvirenEvents.InitializeDeviceConfig += GalvirenEvents_InitializeDeviceConfig;
        }

        internal static void GalvirenEvents_InitializeDeviceConfig(object sender, GalvirenGlobalEvents.InitializeDeviceConfigArgs e)
        {
            // A config already set by an earlier handler is kept, and only DeviceType.Scanner gets
            // a ConfigScanner.
            if (e.ConfigDevice == null && (e.DeviceType == DeviceType.Scanner))
                e.ConfigDevice = new ConfigScanner();
        }
    }
}
