// The PayTerm device family: its config as the Sarah editor and wizard set it.
using System.ComponentModel;
using Galviren.Comm.UsbSerialPort;
using Sarah;

namespace Galviren.Devices.PayTerm
{
    /// <summary>
    /// Values run from 0 to 3, so CommunicationType starts as Ethernet.
    /// </summary>
    public enum PtcCommType
    {
        Ethernet,
        NetworkTcp,
        WiFi,
        LAN,
    }

    /// <summary>
    /// The PtcCommType names the P3 Pay terminal offers.
    /// </summary>
    public enum PtcCommTypeP3PayAndroid
    {
        /// <summary>
        /// WiFi is 0 here but 2 in PtcCommType. A cast would turn it into Ethernet, so values must
        /// be mapped by name.
        /// </summary>
        WiFi,
        /// <summary>
        /// LAN is 1 here and 3 in PtcCommType, so this value also needs mapping by name.
        /// </summary>
        LAN,
    }

    public enum PtcCommProtocol
    {
        Version1,
        HTTP,
    }

    /// <summary>
    /// This enum repeats PtcCommProtocol in the same order, so Version1 is 0 and HTTP is 1 in both.
    /// It is still a separate type and needs a cast to convert.
    /// </summary>
    public enum PtcCommProtocolP3PayAndroid
    {
        Version1,
        HTTP,
    }

    /// <summary>
    /// There are nine members, 0 to 8. BankCommType starts as Besteron.
    /// </summary>
    public enum PtcBankCommType
    {
        Besteron,
        NFCReader,
        SarahLAN,
        Basic_KB,
        Basic_Powercard,
        Standard,
        Sk_Newland_4G,
        NexoSk,
        NexoCz,
    }

    /// <summary>
    /// This type is distinct from PtcPrintCustomer in the PayOnepos namespace. None is 0.
    /// </summary>
    public enum PtcPrintCustomer
    {
        None,
        Device,
        Send,
    }

    /// <summary>
    /// Settings of the device (the editor reads their labels).
    /// </summary>
    public class ConfigPayTermEcr : IConfigDevice
    {
        /// <summary>
        /// The properties of this base class are inherited by ConfigPayTermEcrv2 and
        /// ConfigPayTermNexo, so all three configs carry the connection settings.
        /// </summary>
        [DisplayName("Ip address")]
        [Description("Ip address")]
        public string IpAddress { get; set; }
        [DisplayName("Tcp port")]
        [Description("Tcp port")]
        public int TcpPort { get; set; }
        /// <summary>
        /// Starts at 5000, and both subclasses inherit this default.
        /// </summary>
        [DisplayName("Read timeout")]
        [Description("Read timeout")]
        public int ReadTimeout { get; set; } = 5000;
        [DisplayName("Communication type")]
        [Description("Communication type")]
        public PtcCommType CommunicationType { get; set; }
        [DisplayName("Protocol")]
        [Description("Protocol")]
        public PtcCommProtocol Protocol { get; set; }
        /// <summary>
        /// No initializer, so the value starts at Besteron.
        /// </summary>
        [DisplayName("Bank comm type")]
        [Description("Bank comm type")]
        public PtcBankCommType BankCommType { get; set; }
        [DisplayName("Read customer text")]
        [Description("Read customer text")]
        public bool ReadCustomerText { get; set; }
        /// <summary>
        /// The subclasses shown do not redeclare this method, so they also answer false for every
        /// Operation.
        /// </summary>
        public bool IsPossible(Operation operation) => false;
    }

    /// <summary>
    /// Settings of the device (the editor reads their labels).
    /// </summary>
    public class ConfigPayTermEcrv2 : ConfigPayTermEcr
    {
        /// <summary>
        /// TerminalID through AskForTip belong to this subclass only. ConfigPayTermNexo declares
        /// its own properties of the same names, so code holding a ConfigPayTermEcr must cast to
        /// the right subclass to reach them.
        /// </summary>
        [DisplayName("Terminal id")]
        [Description("Terminal id")]
        public string TerminalID { get; set; }
        [DisplayName("Check line")]
        [Description("Check line")]
        public int CheckLine { get; set; }
        /// <summary>
        /// Starts at 0 and accepts any int.
        /// </summary>
        [DisplayName("Max wait transact")]
        [Description("Max wait transact")]
        public int MaxWaitTransact { get; set; }
        [DisplayName("Print merchant")]
        [Description("Print merchant")]
        public bool PrintMerchant { get; set; }
        [DisplayName("Print merchant codes")]
        [Description("Print merchant codes")]
        public string PrintMerchantCodes { get; set; }
        /// <summary>
        /// No initializer, so the value starts at None.
        /// </summary>
        [DisplayName("Print customer")]
        [Description("Print customer")]
        public PtcPrintCustomer PrintCustomer { get; set; }
        [DisplayName("Print customer codes")]
        [Description("Print customer codes")]
        public string PrintCustomerCodes { get; set; }
        [DisplayName("Device id")]
        [Description("Device id")]
        public string DeviceID { get; set; }
        [DisplayName("Ask for tip")]
        [Description("Ask for tip")]
        public bool AskForTip { get; set; }
    }

    /// <summary>
    /// Settings of the device (the editor reads their labels).
    /// </summary>
    public class ConfigPayTermNexo : ConfigPayTermEcr
    {
        /// <summary>
        /// With this constructor, DeviceType stays at the zero value of its type.
        /// </summary>
        public ConfigPayTermNexo()
        {
        }

        /// <summary>
        /// The factory uses this constructor and passes the requested type, so the object records
        /// whether it was made for P3Pay or for MPosPay.
        /// </summary>
        public ConfigPayTermNexo(DeviceType deviceType)
        {
            DeviceType = deviceType;
        }

        /// <summary>
        /// The device type the terminal is set up for.
        /// </summary>
        public DeviceType DeviceType { get; set; }

        /// <summary>
        /// These properties are separate from those of ConfigPayTermEcrv2. Changing one class's
        /// members does not affect the other.
        /// </summary>
        [DisplayName("Terminal id")]
        [Description("Terminal id")]
        public string TerminalID { get; set; }
        [DisplayName("Check line")]
        [Description("Check line")]
        public int CheckLine { get; set; }
        [DisplayName("Max wait transact")]
        [Description("Max wait transact")]
        public int MaxWaitTransact { get; set; }
        [DisplayName("Print merchant")]
        [Description("Print merchant")]
        public bool PrintMerchant { get; set; }
        [DisplayName("Print merchant codes")]
        [Description("Print merchant codes")]
        public string PrintMerchantCodes { get; set; }
        [DisplayName("Print customer")]
        [Description("Print customer")]
        public PtcPrintCustomer PrintCustomer { get; set; }
        [DisplayName("Print customer codes")]
        [Description("Print customer codes")]
        public string PrintCustomerCodes { get; set; }
        /// <summary>
        /// Starts null and is not validated here.
        /// </summary>
        [DisplayName("Currency code")]
        [Description("Currency code")]
        public string CurrencyCode { get; set; }
        /// <summary>
        /// Starts at 32, the same default ConfigPayOnepos uses.
        /// </summary>
        [DisplayName("Normal line length")]
        [Description("Normal line length")]
        public int NormalLineLength { get; set; } = 32;
    }

    public class Factory
    {
        /// <summary>
        /// Answers InitializeDeviceConfig for the payment terminals; the family has no driver here.
        /// </summary>
        public static void Init()
        {
            // Each call adds one more subscription. The early return in the handler makes repeated
            // runs do nothing.
            GlobalGalviren.GalvirenEvents.InitializeDeviceConfig += GalvirenEvents_InitializeDeviceConfig;
        }

        internal static void GalvirenEvents_InitializeDeviceConfig(object sender, GalvirenGlobalEvents.InitializeDeviceConfigArgs e)
        {
            // Returning early keeps a config that an earlier handler already set.
            if (e.ConfigDevice != null)
                return;
            // The branches test disjoint device types, so their order does not change the result.
            // For example, MPosPay yields a ConfigPayTermNexo whose DeviceType is MPosPay, and
            // EcrTBcloud yields a plain ConfigPayTermEcr. Any other device type leaves
            // ConfigDevice null.
            if (e.DeviceType == DeviceType.P3Pay || e.DeviceType == DeviceType.MPosPay)
                e.ConfigDevice = new ConfigPayTermNexo(e.DeviceType);
            else if (e.DeviceType == DeviceType.EcrECRv2 || e.DeviceType == DeviceType.PayTerm)
                e.ConfigDevice = new ConfigPayTermEcrv2();
            else if (e.DeviceType == DeviceType.EcrECRclasic || e.DeviceType == DeviceType.EcrTBcloud)
                e.ConfigDevice = new ConfigPayTermEcr();
        }
    }
}
