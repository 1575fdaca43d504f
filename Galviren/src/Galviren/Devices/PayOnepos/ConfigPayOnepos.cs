// The PayOnepos device family: its config as the Sarah editor and wizard set it.
using System.ComponentModel;
using Galviren.Comm.UsbSerialPort;
using Sarah;

namespace Galviren.Devices.PayOnepos
{
    /// <summary>
    /// This type has the same members as PtcPrintCustomer in the PayTerm namespace, but the two are
    /// distinct types and need a conversion between them. None is 0, so it is the default.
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
    public class ConfigPayOnepos : IConfigDevice
    {
        /// <summary>
        /// Starts null, and this class applies no format check.
        /// </summary>
        [DisplayName("Currency code")]
        [Description("Currency code")]
        public string CurrencyCode { get; set; }
        [DisplayName("Ask for tip")]
        [Description("Ask for tip")]
        public bool AskForTip { get; set; }
        /// <summary>
        /// Models.Language is declared elsewhere, so the value starts at that type's zero value.
        /// </summary>
        [DisplayName("Uilanguage")]
        [Description("Uilanguage")]
        public Models.Language UILanguage { get; set; }
        /// <summary>
        /// CheckLine starts at 0 and accepts any int.
        /// </summary>
        [DisplayName("Check line")]
        [Description("Check line")]
        public int CheckLine { get; set; }
        [DisplayName("Print merchant")]
        [Description("Print merchant")]
        public bool PrintMerchant { get; set; }
        /// <summary>
        /// PrintMerchantCodes is stored independently of PrintMerchant.
        /// </summary>
        [DisplayName("Print merchant codes")]
        [Description("Print merchant codes")]
        public string PrintMerchantCodes { get; set; }
        /// <summary>
        /// PrintCustomerSimple and PrintCustomer are separate settings, and nothing here makes one
        /// override the other.
        /// </summary>
        [DisplayName("Print customer simple")]
        [Description("Print customer simple")]
        public bool PrintCustomerSimple { get; set; }
        [DisplayName("Print customer")]
        [Description("Print customer")]
        public PtcPrintCustomer PrintCustomer { get; set; }
        [DisplayName("Print customer codes")]
        [Description("Print customer codes")]
        public string PrintCustomerCodes { get; set; }
        /// <summary>
        /// Starts at 32 when no setting overrides it.
        /// </summary>
        [DisplayName("Normal line length")]
        [Description("Normal line length")]
        public int NormalLineLength { get; set; } = 32;
        /// <summary>
        /// The store texts start null and are stored as given.
        /// </summary>
        [DisplayName("Store name")]
        [Description("Store name")]
        public string StoreName { get; set; }
        [DisplayName("Store address")]
        [Description("Store address")]
        public string StoreAddress { get; set; }
        [DisplayName("Store city")]
        [Description("Store city")]
        public string StoreCity { get; set; }
        /// <summary>
        /// ReadConfig is a stored flag only and starts false.
        /// </summary>
        [DisplayName("Read config")]
        [Description("Read config")]
        public bool ReadConfig { get; set; }
        /// <summary>
        /// The id strings start null and are not validated here.
        /// </summary>
        [DisplayName("Terminal id")]
        [Description("Terminal id")]
        public string TerminalID { get; set; }
        [DisplayName("Merchant id")]
        [Description("Merchant id")]
        public string MerchantID { get; set; }
        [DisplayName("Serial no")]
        [Description("Serial no")]
        public string SerialNo { get; set; }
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
            // A repeated call adds another subscription. The null check keeps later runs from
            // changing anything.
            GlobalGalviren.GalvirenEvents.InitializeDeviceConfig += GalvirenEvents_InitializeDeviceConfig;
        }

        internal static void GalvirenEvents_InitializeDeviceConfig(object sender, GalvirenGlobalEvents.InitializeDeviceConfigArgs e)
        {
            // The args are filled only for OneposPay and only when ConfigDevice is still null.
            if (e.ConfigDevice == null && (e.DeviceType == DeviceType.OneposPay))
                e.ConfigDevice = new ConfigPayOnepos();
        }
    }
}
