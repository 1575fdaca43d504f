/*
 * Holds every setting for one AEGAS device (fiscal module, customer display, cash drawer and
 * payment terminal) in a single object that a property grid edits and that XmlSerializer and
 * Json.NET save and load. The serializer attributes decide what is saved: the device serial
 * number, terminal ID and merchant ID are excluded from both formats, so they hold values only
 * after some caller assigns them at run time. A few setters clamp or reject values out of range,
 * and each reacts to bad input in its own way. IsPossible turns DeviceMode, ExternalDislay and
 * ExternalDrawerCodes into a yes or no answer for each device operation. Clone makes a shallow
 * copy, and Refresh raises AfterRefresh for any listening form.
 */
using System;
using System.ComponentModel;
using System.Xml.Serialization;

namespace Galviren.Devices.Aegas
{
    /// <summary>
    /// Zariadenie AEGAS - FISKAL PRO.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(false)]
    public class ConfigAegas : UI.BindableBase, Models.Devices.IConfigDevice, ICloneable, Tools.ComponentModel.Design.IDynamicAttributeManager
    {
        /// <summary>
        /// A property grid sorts categories alphabetically by their text, so the numeric prefix
        /// puts the groups in the numbered order. Changing a prefix moves the whole group in the
        /// grid.
        /// </summary>
        public const string CategoryBasic = "1. Základné";
        public const string CategoryDiscount = "2. Zľavy";
        public const string CategoryJournal = "3. Elektronický žurnál";
        public const string CategoryPrint = "4. Účtenka a tlač";
        public const string CategoryExt = "5. Rozšírené";
        public const string CategoryBarCode = "6. Čiarový kód";

        /// <summary>
        /// These prefixes are passed to LocalizedCategory together with a resource key. The
        /// literals "2. " and "5. " used further down have the same text as PrintCategoryNumber and
        /// TerminalCategoryNumber.
        /// </summary>
        protected const string BasicCategoryNumber = "1. ";
        protected const string PrintCategoryNumber = "2. ";
        protected const string AdvancedSettingsCategoryNumber = "3. ";
        protected const string BillCategoryNumber = "4. ";
        protected const string TerminalCategoryNumber = "5. ";


        /// <summary>
        /// The numbering starts at 1, so 0 is not a named member. The field below is set to Pin2
        /// explicitly and does not fall back to default(enum).
        /// </summary>
        public enum PegasDrawerConnectionType
        {
            Pin2 = 1,
            Pin5 = 2
        }


        /// <summary>
        /// The values are set explicitly and do not follow the declaration order:
        /// DataOnlyWithZeroData is 2 and DataOnly is 4. Moving members around keeps their integer
        /// values, but renumbering changes the integer that ReportType holds for the same name.
        /// </summary>
        public enum PegasReportType
        {
            /// <summary>
            /// Povinné údaje a súpis platidiel
            /// </summary>
            [Description("Povinné údaje a súpis platidiel")]
            DataAndPayments = 1,

            /// <summary>
            /// Povinné údaje a súpis platidiel (aj nulové údaje)
            /// </summary>
            [Description("Povinné údaje a súpis platidiel (aj nulové údaje)")]
            DataAndPaymentsWithZeroData = 3,

            /// <summary>
            /// Len povinné údaje
            /// </summary>
            [Description("Len povinné údaje")]
            DataOnly = 4,

            /// <summary>
            /// Len povinné údaje (aj nulové údaje)
            /// </summary>
            [Description("Len povinné údaje (aj nulové údaje)")]
            DataOnlyWithZeroData = 2,

        }

        #region SaleMode

        /// <summary>
        /// The initializer equals the DefaultValue attribute on the property. XmlSerializer leaves
        /// out a property whose value equals its DefaultValue, so on load that value comes from
        /// this initializer. This holds for every property here that has both, and the two must
        /// stay equal: if they differ, a saved value equal to the attribute would reload as the
        /// initializer instead.
        /// </summary>
        private PegasSaleMode saleMode = PegasSaleMode.Fiscal;

        /// <summary>
        /// Mód predaja.
        /// </summary>
        [DisplayName("Mód predaja")]
        [Tools.ComponentModel.Design.OrderProperty(5)]
        [Category(ConfigAegas.CategoryBasic)]
        [Description("Mód predaja definuje ako sa budú účtovať účtenky. Fislákny mód je normálny predaj. Nefiskálny mód (textový) je mód, v ktorom sa tlačí len text a účtenky nie je potebné uchovávať a nie sú skutočne účtované.")]
        [System.ComponentModel.Browsable(false)]
        [System.ComponentModel.DefaultValue(PegasSaleMode.Fiscal)]
        public PegasSaleMode SaleMode
        {
            get { return this.saleMode; }
            set { this.saleMode = value; }
        }

        #endregion SaleMode

        #region DeviceMode

        /// <summary>
        /// IsPossible tests this value with HasFlag for both the eKasa and the PayTerminal bits.
        /// One value that carries both bits turns on the fiscal operations and the payment terminal
        /// operations together.
        /// </summary>
        private PegasDeviceMode deviceMode = PegasDeviceMode.eKasa;

        /// <summary>
        /// Režim (mód) zariadenia Pegas.
        /// </summary>
        [DisplayName("Režim zariadenia")]
        [Tools.ComponentModel.Design.OrderProperty(2)]
        [LocalizedCategory(BasicCategoryNumber, "FPro_BasicCategory")]
        [Description("Ktorý reŽim má zariadenie .")]
        [System.ComponentModel.Browsable(true)]
        [System.ComponentModel.DefaultValue(PegasDeviceMode.eKasa)]
        public PegasDeviceMode DeviceMode
        {
            get { return this.deviceMode; }
            set { this.deviceMode = value; }
        }

        #endregion DeviceMode

        #region CommunicationType

        /// <summary>
        /// Typ komunikácie. .
        /// </summary>
        [LocalizedDisplayName("FPro_PortType")]
        [Tools.ComponentModel.Design.OrderProperty(40)]
        [LocalizedCategory(BasicCategoryNumber, "FPro_BasicCategory")]
        [System.ComponentModel.Browsable(false)]
        [LocalizedDescription("FPro_PortTypeDesc")]
        [System.ComponentModel.DefaultValue(CommunicationType.AndroidService)]
        public CommunicationType CommunicationType { get; set; } = CommunicationType.AndroidService;

        #endregion CommunicationType

        #region ReadTimeout

        /// <summary>
        /// Predvolený čas čakania na prečítanie odpovede (ms).
        /// </summary>
        public const int ReadTimeoutDefault = 5000;

        /// <summary>
        /// Čas čakania na prečítanie odpovede. Ak sa do daného času nedostane odpoveď, považuje sa to za chybu.
        /// </summary>
        private int readTimeout = 5000;

        /// <summary>
        /// Čakanie na prečítanie odpovede.
        /// </summary>
        [LocalizedDisplayName("FPro_TimeWaitAnsw")]
        [Tools.ComponentModel.Design.OrderProperty(560)]
        [LocalizedCategory(BasicCategoryNumber, "FPro_BasicCategory")]
        [LocalizedDescription("FPro_TimeWaitAnswDesc")]
        [System.ComponentModel.Browsable(false)]
        [System.ComponentModel.DefaultValue(5000)]
        public int ReadTimeout
        {
            // There is no range check, so zero or negative values are stored as given.
            // ReadTimeoutDefault, the field initializer and the DefaultValue attribute all hold
            // 5000 separately; changing one does not change the others.
            get { return this.readTimeout; }
            set { this.readTimeout = value; }
        }

        #endregion ReadTimeout


        #region MaxWaitTransact

        /// <summary>
        /// Čas čakania na prečítanie odpovede.
        /// </summary>
        private int maxWaitTransact = 180;

        /// <summary>
        /// Čakanie na prečítanie odpovede.
        /// </summary>
        [DisplayName("Čakanie na platbu")]
        [Tools.ComponentModel.Design.OrderProperty(561)]
        [LocalizedCategory(BasicCategoryNumber, "FPro_BasicCategory")]
        [Description("Max čakanie na platbu, vykonanie platby platobným terminálom.")]
        [System.ComponentModel.Browsable(true)]
        [System.ComponentModel.DefaultValue(180)]
        public int MaxWaitTransact
        {
            get { return this.maxWaitTransact; }
            set 
            { 
                // The value is stored first and checked afterwards. Anything below 5 or above 300
                // is replaced by 180, not by the previous value. For example, 301 gives 180, 4
                // gives 180, and the bounds 5 and 300 are kept as given.
                this.maxWaitTransact = value;
                if (maxWaitTransact<5 || maxWaitTransact>300)
                {
                    maxWaitTransact = 180;
                }
            }
        }

        #endregion MaxWaitTransact


        #region PrinterType

        /// <summary>
        /// The initializer None matches the DefaultValue, so a saved None is left out of the XML.
        /// </summary>
        private AegasPrinterType printerType = AegasPrinterType.None;

        /// <summary>
        /// Typ tlačiarne.
        /// </summary>
        [LocalizedDisplayName("Aegas_PrinterType")]
        [Tools.ComponentModel.Design.OrderProperty(205)]
        [LocalizedCategory(PrintCategoryNumber, "Aegas_PrintCategory")]
        [LocalizedDescription("Aegas_PrinterTypeDesc")]
        [System.ComponentModel.Browsable(true)]
        [System.ComponentModel.DefaultValue(AegasPrinterType.None)]
        public AegasPrinterType PrinterType
        {
            get { return this.printerType; }
            set { this.printerType = value; }
        }

        #endregion PrinterType
        #region DeviceSN

        /// <summary>
        /// Sériové číslo použitého zariadenia .
        /// </summary>
        private string deviceSN;

        /// <summary>
        /// Sériové číslo použitého zariadenia .
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        [XmlIgnore]
        [ReadOnly(true)]
        [DisplayName("SN číslo zariadenia")]
        [Tools.ComponentModel.Design.OrderProperty(3)]
        [LocalizedCategory(BasicCategoryNumber, "FPro_BasicCategory")]
        [Description("SN číslo používaného zariadenia.")]
        [System.ComponentModel.Browsable(true)]
        public string DeviceSN
        {
            // JsonIgnore and XmlIgnore keep this value out of both saved formats, and ReadOnly
            // stops the grid from editing it. An instance loaded from storage therefore has null
            // here until run-time code sets the property.
            get { return this.deviceSN; }
            set { this.deviceSN = value; }
        }

        #endregion DeviceSN

        #region TerminalID

        /// <summary>
        /// Terminal ID .
        /// </summary>
        private string terminalId;

        /// <summary>
        /// Terminal ID.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        [XmlIgnore]
        [ReadOnly(true)]
        [DisplayName("Terminal ID")]
        [Tools.ComponentModel.Design.OrderProperty(45)]
        [LocalizedCategory(BasicCategoryNumber, "FPro_BasicCategory")]
        [Description("Terminal ID platobných operácií")]
        [System.ComponentModel.Browsable(true)]
        public string TerminalId
        {
            // This is kept out of saving and editing in the same way as DeviceSN. It has the same
            // OrderProperty value, 45, as MerchantId.
            get { return this.terminalId; }
            set { this.terminalId = value; }
        }

        #endregion TerminalID

        #region MerchantID

        /// <summary>
        /// Merchant ID .
        /// </summary>
        private string merchantId;

        /// <summary>
        /// Merchant ID.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        [XmlIgnore]
        [ReadOnly(true)]
        [DisplayName("Obchodník ID")]
        [Tools.ComponentModel.Design.OrderProperty(45)]
        [LocalizedCategory(BasicCategoryNumber, "FPro_BasicCategory")]
        [Description("Obchodník ID / Merchant ID platobných operácií")]
        [System.ComponentModel.Browsable(true)]
        public string MerchantId
        {
          // This is not saved and is read-only in the grid, like TerminalId, so it holds only what
          // was assigned during the current run.
          get { return this.merchantId; }
          set { this.merchantId = value; }
        }


        #endregion MerchantID


        #region ReportType

        /// <summary>
        /// Browsable(false) hides this from the grid, but it is still saved. With its DefaultValue
        /// attribute, only values other than DataAndPayments appear in the XML.
        /// </summary>
        private PegasReportType reportType = PegasReportType.DataAndPayments;

        /// <summary>
        /// Typ tlačenej uzávierky.
        /// </summary>
        [DisplayName("Formát uzávierky")]
        [Tools.ComponentModel.Design.OrderProperty(550)]
        [Category(ConfigAegas.CategoryPrint)]
        [Description("Formát tlačenej uzávierky definuje aké hodnoty sa na uzávierke vytlačia.")]
        [System.ComponentModel.Browsable(false)]
        [System.ComponentModel.DefaultValue(PegasReportType.DataAndPayments)]
        public PegasReportType ReportType
        {
            get { return this.reportType; }
            set { this.reportType = value; }
        }

        #endregion ReportType






        #region PrintTimeout

        /// <summary>
        /// Predvolený čas čakania pri tlači (ms).
        /// </summary>
        public const int PrintTimeoutDefault = 25000;

        /// <summary>
        /// Čas čakania pri tlači. Ak sa do daného času nedostane odpoveď, považuje sa to za chybu.
        /// </summary>
        private int printTimeout = 25000;

        /// <summary>
        /// Čakanie na prečítanie odpovede.
        /// </summary>
        [DisplayName("Max. čakanie na odpoveď (ms)")]
        [Tools.ComponentModel.Design.OrderProperty(560)]
        [Category(ConfigAegas.CategoryPrint)]
        [Description("Ako dlho sa má čakať na odpoveď od zariadenia (nie pri tlači, ale pri bežnej komunikácii). Default je 5000. POZOR: Táto hodnota nedefinuje, že sa vždy bude čakať daný časový interval. Ak zariadenie odpovie skôr, tak program nebude čakať než vyprší tento interval. Toto nastavenie definuje len maximálne čakanie.")]
        [System.ComponentModel.Browsable(false)]
        [System.ComponentModel.DefaultValue(25000)]
        public int PrintTimeout
        {
            // PrintTimeoutDefault, the initializer and the DefaultValue attribute each repeat
            // 25000. Nothing here limits the range.
            get { return this.printTimeout; }
            set { this.printTimeout = value; }
        }

        #endregion PrintTimeout

        #region DrawerConnectionType

        /// <summary>
        /// Browsable(false) and ReadOnly keep this out of the editor, so only code or saved data
        /// changes it. IsPossible does not read it; OpenDrawer support depends only on
        /// ExternalDrawerCodes.
        /// </summary>
        private PegasDrawerConnectionType drawerConnectionType = PegasDrawerConnectionType.Pin2;

        /// <summary>
        /// Typ zapojenia povkladničnej zásuvky.
        /// </summary>
        [ReadOnly(true)]
        [DisplayName("Zapojenie pokl. zásuvky")]
        [Tools.ComponentModel.Design.OrderProperty(140)]
        [LocalizedCategory(BasicCategoryNumber, "FPro_BasicCategory")]
        [Description("Typ zapojenia pokladničnej zásuvky.")]
        [System.ComponentModel.Browsable(false)]
        [System.ComponentModel.DefaultValue(PegasDrawerConnectionType.Pin2)]
        public PegasDrawerConnectionType DrawerConnectionType
        {
            get { return this.drawerConnectionType; }
            set { this.drawerConnectionType = value; }
        }

        #endregion DrawerConnectionType

        #region ExternalDislay

        /// <summary>
        /// Externý displej.
        /// </summary>
        private bool externalDislay = false;

        /// <summary>
        /// Pouzitie externého displeja.
        /// </summary>
        [DisplayName("Externý displej")]
        [Tools.ComponentModel.Design.OrderProperty(145)]
        [LocalizedCategory(BasicCategoryNumber, "FPro_BasicCategory")]
        [Description("Fiskálny modul nepoužíva interný displej ale externý displej.")]
        [System.ComponentModel.Browsable(true)]
        public bool ExternalDislay
        {
            // There is no DefaultValue attribute, so XmlSerializer writes this property every
            // time. IsPossible uses it only when combined with the eKasa flag. For example,
            // DeviceMode carrying eKasa with this set to true allows all four Display operations;
            // with this false, none of them is allowed.
            get { return this.externalDislay; }
            set { this.externalDislay = value; }
        }

        #endregion ExternalDislay

        #region SendDiscountItem

        /// <summary>
        /// Posielanie zlavy ako položky.
        /// </summary>
        private bool sendDiscountItem = true;

        /// <summary>
        /// Posielanie zlavy ako položky.
        /// </summary>
        [DisplayName("Posielať zľavu")]
        [Tools.ComponentModel.Design.OrderProperty(200)]
        [Category(ConfigAegas.CategoryDiscount)]
        [Description("Zľava sa bude na zariadenie posielaľ ako položka. Ak túto možnosť nezvolíte, potom sa bude posielať k položkám už zľavnená cena.")]
        [System.ComponentModel.Browsable(false)]
        [System.ComponentModel.DefaultValue(true)]
        public bool SendDiscountItem
        {
            // The discount options that follow carry DisplayNames starting with "└", which shows
            // them under this one in the grid. All of them are Browsable(false), so they are
            // edited only through code or saved data.
            get { return this.sendDiscountItem; }
            set { this.sendDiscountItem = value; }
        }

        #endregion SendDiscountItem

        #region DiscountShowPercentage

        /// <summary>
        /// Zobrazenie percentuálnej hodnoty zľavy v účtenke.
        /// </summary>
        private bool discountShowPercentage = false;


        /// <summary>
        /// Zobrazenie percentuálnej hodnoty zľavy v účtenke.
        /// </summary>
        [DisplayName(" └Zobraziť aj percentuálnu zľavu")]
        [Tools.ComponentModel.Design.OrderProperty(210)]
        [Category(ConfigAegas.CategoryDiscount)]
        [Description("Na účtenke bude zľava vyčíslená nie len hodnotou, ale bude tam aj percentuálna zľava. Nevýhodou je, že percentuálna informácia je oveľa výrečnejšia a vo väčšine prípadov býva malá.")]
        [System.ComponentModel.Browsable(false)]
        public bool DiscountShowPercentage
        {
            // This has no DefaultValue attribute, so false is written to XML as well.
            get { return this.discountShowPercentage; }
            set { this.discountShowPercentage = value; }
        }

        #endregion DiscountShowPercentage

        #region DiscountPrintAtEnd

        /// <summary>
        /// Tlač zľavy sumárne na konci dokladu.
        /// </summary>
        private bool discountPrintAtEnd = false;


        /// <summary>
        /// Tlač zľavy sumárne na konci dokladu.
        /// </summary>
        [DisplayName(" └Sumárne na konci dokladu")]
        [Tools.ComponentModel.Design.OrderProperty(205)]
        [Category(ConfigAegas.CategoryDiscount)]
        [Description("Zľava sa nebude vypisovať ku každej položke zvlášť, ale bude sa sumárne vypisovať na konci dokladu.")]
        [System.ComponentModel.Browsable(false)]
        public bool DiscountPrintAtEnd
        {
            // Its OrderProperty value is 205, below the 210 of DiscountShowPercentage, even though
            // it is declared after it.
            get { return this.discountPrintAtEnd; }
            set { this.discountPrintAtEnd = value; }
        }

        #endregion DiscountPrintAtEnd

        #region SendDiscountItemAsText

        /// <summary>
        /// Posielanie zľavy ako informačneho textu.
        /// </summary>
        private bool sendDiscountItemAsText = false;

        /// <summary>
        /// Posielanie zľavy ako informačneho textu.
        /// </summary>
        [DisplayName(" └Zľava ako informačný text")]
        [Tools.ComponentModel.Design.OrderProperty(220)]
        [Category(ConfigAegas.CategoryDiscount)]
        [Description("Cena k tovaru bude zobrazená už zľavnená a pod túto cenu sa zobrazí informačne hodnota aplikovanej zľavy. Výhoda je, že na uzávierke sa nevyčísľuje hodnota zľavy. Nevýhou je menšia prehľadnosť účtenky.")]
        [System.ComponentModel.Browsable(false)]
        public bool SendDiscountItemAsText
        {
            // This is one of the subordinate discount options. It is hidden from the grid and
            // written to XML whatever its value.
            get { return this.sendDiscountItemAsText; }
            set { this.sendDiscountItemAsText = value; }
        }

        #endregion SendDiscountItemAsText

        #region DiscountText

        /// <summary>
        /// Informačný text zľavy.
        /// </summary>
        private string discountText = "   Aplikovaná zľava";

        /// <summary>
        /// Informačný text zľavy.
        /// </summary>
        [DisplayName("  └Informačný text")]
        [Tools.ComponentModel.Design.OrderProperty(230)]
        [Category(ConfigAegas.CategoryDiscount)]
        [Description("Inforačný text zľavy. Obyčajne býva \"Aplikovaná zľava\".")]
        [System.ComponentModel.Browsable(false)]
        [System.ComponentModel.DefaultValue("   Aplikovaná zľava")]
        public string DiscountText
        {
            // The three leading spaces belong to the value. The DefaultValue string matches them
            // exactly, so a text that differs only in those spaces counts as changed and is saved.
            get { return this.discountText; }
            set { this.discountText = value; }
        }

        #endregion DiscountText

        #region DisplayDemoTextLine1

        /// <summary>
        /// Text na zobrazovacom zariadení keď sa nič nedeje referencie na string localizačný zdroj.
        /// </summary>
        private string displayDemoTextLine1 = "     VÍTAME VÁS";

        /// <summary>
        /// Text na zobrazovacom zariadení keď sa nič nedeje referencie na string localizačný zdroj.
        /// </summary>
        [DisplayName(" └Display demo text 1.riadok")]
        [Tools.ComponentModel.Design.OrderProperty(405)]
        [Category(ConfigAegas.CategoryExt)]
        [Description("Text v prvom riadku na zobrazovacom zariadení, keď sa zobrazuje demo text.")]
        [System.ComponentModel.Browsable(true)]
        [System.ComponentModel.DefaultValue("     VÍTAME VÁS")]
        public string DisplayDemoTextLine1
        {
            // The leading spaces are part of the text itself. This class does not check its length
            // against DisplayLineLength.
            get { return this.displayDemoTextLine1; }
            set { this.displayDemoTextLine1 = value; }
        }

        #endregion DisplayDemoTextLine1

        #region DisplayDemoTextLine2

        /// <summary>
        /// Text na zobrazovacom zariadení keď sa nič nedeje referencie na string localizačný zdroj.
        /// </summary>
        private string displayDemoTextLine2 = "   PRÍJEMNÝ NÁKUP";

        /// <summary>
        /// Text na zobrazovacom zariadení keď sa nič nedeje referencie na string localizačný zdroj.
        /// </summary>
        [DisplayName(" └Display demo text 2.riadok")]
        [Tools.ComponentModel.Design.OrderProperty(410)]
        [Category(ConfigAegas.CategoryExt)]
        [Description("Text v druhom riadku na zobrazovacom zariadení, keď sa zobrazuje demo text.")]
        [System.ComponentModel.Browsable(true)]
        [System.ComponentModel.DefaultValue("   PRÍJEMNÝ NÁKUP")]
        public string DisplayDemoTextLine2
        {
            // This line follows the same rules as DisplayDemoTextLine1: spaces are kept, the
            // DefaultValue matches the initializer, and the length is not checked.
            get { return this.displayDemoTextLine2; }
            set { this.displayDemoTextLine2 = value; }
        }

        #endregion DisplayDemoTextLine2

        #region DisplayLineLength

        /// <summary>
        /// Počet znakov na displeji.
        /// </summary>
        private int displayLineLength = 20;

        /// <summary>
        /// Počet znakov na displeji.
        /// </summary>
        [DisplayName("Počet znakov displeja")]
        [Tools.ComponentModel.Design.OrderProperty(411)]
        [Category(ConfigAegas.CategoryExt)]
        [Description("Počet znakov displeja v jednom riadku.")]
        [System.ComponentModel.Browsable(false)]
        [System.ComponentModel.DefaultValue(20)]
        public int DisplayLineLength
        {
            // The getter returns the last accepted value, which starts at 20.
            get { return this.displayLineLength; }
            set
            {
                // Values outside 10 to 50 are silently ignored and the previous value stays. For
                // example, 8 leaves 20 in place, while 10 and 50 are accepted. HeaderBitmapId
                // reacts to bad input differently.
                if (value < 10 || value > 50)
                {
                    return;
                }
                this.displayLineLength = value;
            }
        }

        #endregion DisplayLineLength

        #region ExternDisplayCodes

        /// <summary>
        /// Dalši kód externého displeja.
        /// </summary>
        private string externDisplayCodes = "";

        /// <summary>
        /// Další kód externého displeja.
        /// </summary>
        [DisplayName("Kód externého displeja")]
        [Tools.ComponentModel.Design.OrderProperty(412)]
        [Category(ConfigAegas.CategoryExt)]
        [Description("Kód externého displeja. Môžete zadať viac displejov a oddeliť ich čiarkou.")]
        [System.ComponentModel.Browsable(true)]
        public string ExternDisplayCodes
        {
            // This is stored as one string. Splitting it on commas is not done here.
            get { return this.externDisplayCodes; }
            set { this.externDisplayCodes = value; }
        }

        #endregion ExternDisplayCodes



        #region HeaderBitmapId

        /// <summary>
        /// The value 0 means no logo. The setter below keeps the field within 0 to 6.
        /// </summary>
        private int headerBitmapId = 0;

        /// <summary>
        /// Poradové číslo bitmapy v hlavičke (1-6), alebo nič=0.
        /// </summary>
        [DisplayName("Horné grafické logo")]
        [Tools.ComponentModel.Design.OrderProperty(413)]
        [Category(ConfigAegas.CategoryPrint)]
        [Description("Poradové číslo horného grafického loga. Ak sa nemá tlačiť žiadne, potom nastavte 0.")]
        [System.ComponentModel.Browsable(true)]
        public int HeaderBitmapId
        {
            get { return this.headerBitmapId; }
            set
            {
                // Unlike DisplayLineLength, an out-of-range value resets the field to 0 instead of
                // keeping the old value. For example, with 3 set, assigning 7 or -1 gives 0.
                if (value < 0 || value > 6)
                {
                    this.headerBitmapId = 0;
                    return;
                }
                this.headerBitmapId = value;
            }
        }

        #endregion HeaderBitmapId

        #region TrailerBitmapId

        private int trailerBitmapId = 0;

        /// <summary>
        /// Poradové číslo bitmapy v pätičke (1-6), alebo nič=0.
        /// </summary>
        [DisplayName("Dolné grafické logo")]
        [Tools.ComponentModel.Design.OrderProperty(418)]
        [Category(ConfigAegas.CategoryPrint)]
        [Description("Poradové číslo dolného grafického loga. Ak sa nemá tlačiť žiadne, potom nastavte 0.")]
        [System.ComponentModel.Browsable(true)]
        public int TrailerBitmapId
        {
            get { return this.trailerBitmapId; }
            set
            {
                // This uses the same rule as HeaderBitmapId: anything outside 0 to 6 becomes 0
                // rather than leaving the previous value.
                if (value < 0 || value > 6)
                {
                    this.trailerBitmapId = 0;
                    return;
                }
                this.trailerBitmapId = value;
            }
        }

        #endregion TrailerBitmapId

        #region PrintCodeGoods

        /// <summary>
        /// Tlač kódu tovaru.
        /// </summary>
        private bool printCodeGoods = false;


        /// <summary>
        /// Tlač kódu tovaru.
        /// </summary>
        [DisplayName("Tlačiť kód tovaru")]
        [Tools.ComponentModel.Design.OrderProperty(420)]
        [Category(ConfigAegas.CategoryPrint)]
        [Description("Na účtenku tlačiť kód tovaru.")]
        [System.ComponentModel.Browsable(true)]
        public bool PrintCodeGoods
        {
            // This has no DefaultValue attribute, so XmlSerializer writes it even when it is
            // false.
            get { return this.printCodeGoods; }
            set { this.printCodeGoods = value; }
        }

        #endregion PrintCodeGoods

        #region PrintCodeAlone

        /// <summary>
        /// Tlač kódu tovaru na samostatný riadok.
        /// </summary>
        private bool printCodeAlone = false;


        /// <summary>
        /// Tlač kódu tovaru na samostatný riadok .
        /// </summary>
        [DisplayName(" └Tlačiť kód na samostatný riadok")]
        [Tools.ComponentModel.Design.OrderProperty(421)]
        [Category(ConfigAegas.CategoryPrint)]
        [Description("Kód tovaru netlačiť za názov položky, ale tlačiť ho pred názov položky na samostatný riadok.")]
        [System.ComponentModel.Browsable(true)]
        public bool PrintCodeAlone
        {
            // The "└" in its DisplayName places it under PrintCodeGoods in the grid. This class
            // does not link the two values; either can be set alone.
            get { return this.printCodeAlone; }
            set { this.printCodeAlone = value; }
        }

        #endregion PrintCodeAlone

        #region AutoInvoicePaperCopy

        /// <summary>
        /// Počet dodatčnych papierových kópií k faktúre .
        /// </summary>
        private int autoInvoicePaperCopy = 1;

        /// <summary>
        /// Počet dodatčnych papierových kópií k faktúre.
        /// </summary>
        [DisplayName("Počet automatickej kópie úhrady faktúry")]
        [Tools.ComponentModel.Design.OrderProperty(450)]
        [Category(ConfigAegas.CategoryExt)]
        [Description("Ak je účtovaná úhrada/vrátenie faktúry, automaticky bude vytlačený aj daný počet kópií dokladu.")]
        [System.ComponentModel.Browsable(true)]
        [System.ComponentModel.DefaultValue(1)]
        public int AutoInvoicePaperCopy
        {
            // There is no range check, so 0 or negative counts are stored as given. Since 1
            // matches the DefaultValue attribute, only other counts are written to XML.
            get { return this.autoInvoicePaperCopy; }
            set { this.autoInvoicePaperCopy = value; }
        }

        #endregion AutoInvoicePaperCopy



        #region NonFiscalDocumentBanner

        /// <summary>
        /// This has no DefaultValue attribute, so the empty string is written to XML as well.
        /// </summary>
        private string nonFiscalDocumentBanner = string.Empty;

        /// <summary>
        /// Hlavička nefiskálneho doklada musí byť vytlačená kompletne.
        /// </summary>
        [DisplayName("Hlavička nefiskálneho dokladu")]
        [Tools.ComponentModel.Design.OrderProperty(460)]
        [Category(ConfigAegas.CategoryExt)]
        [Description("Hlavička nefiskálneho dokladu, ktorá sa celá vytlačí na začiatku každého nefiskálneho dokladu.")]
        [System.ComponentModel.Browsable(false)]
        public string NonFiscalDocumentBanner
        {
            get { return this.nonFiscalDocumentBanner; }
            set { this.nonFiscalDocumentBanner = value; }
        }

        #endregion NonFiscalDocumentBanner

        #region NonFiscalDocumentFoot

        /// <summary>
        /// This is hidden and saved in the same way as NonFiscalDocumentBanner.
        /// </summary>
        private string nonFiscalDocumentFoot = string.Empty;

        /// <summary>
        /// Päta nefiskálneho doklada musí byť vytlačená kompletne.
        /// </summary>
        [DisplayName("Päta nefiskálneho dokladu")]
        [Tools.ComponentModel.Design.OrderProperty(470)]
        [Category(ConfigAegas.CategoryExt)]
        [Description("Päta nefiskálneho dokladu, ktorá sa celá vytlačí na konci každého nefiskálneho dokladu.")]
        [System.ComponentModel.Browsable(false)]
        public string NonFiscalDocumentFoot
        {
            get { return this.nonFiscalDocumentFoot; }
            set { this.nonFiscalDocumentFoot = value; }
        }

        #endregion NonFiscalDocumentFoot

        #region ControlFreeJournal

        /// <summary>
        /// Kontrolovať po uzávierke voľné miesto v žurnáli .
        /// </summary>
        private bool controlFreeJournal = true;

        /// <summary>
        /// Kontrolovať po uzávierke voľné miesto v žurnáli.
        /// </summary>
        [DisplayName("Kontrolovať voľné miesto žurnálu")]
        [Tools.ComponentModel.Design.OrderProperty(530)]
        [Category(ConfigAegas.CategoryJournal)]
        [Description("Po dennnej uzávierke sa bude kontrolovať zostávajúce voľné miesto v pamäti žurnálu a ak je menej ako nastavená percentuálna hranice, tak to oznámi obsluhe.")]
        [System.ComponentModel.Browsable(true)]
        public bool ControlFreeJournal
        {
            // The percentage limit for this check is held in ControlFreeJournalTolerance below.
            get { return this.controlFreeJournal; }
            set { this.controlFreeJournal = value; }
        }

        #endregion ControlFreeJournal

        #region ControlFreeJournalTolerance

        /// <summary>
        /// Kontrolovať po uzávierke voľné miesto v žurnáli tolerance v percentách .
        /// </summary>
        private int controlFreeJournalTolerance = 3;

        /// <summary>
        /// Kontrolovať po uzávierke voľné miesto v žurnáli tolerance v percentách
        /// </summary>
        [DisplayName(" └Min. voľné miesto (%)")]
        [Tools.ComponentModel.Design.OrderProperty(540)]
        [Category(ConfigAegas.CategoryJournal)]
        [Description("Definuje minumálne voľné miesto v pamäti žurnálu, pri ktorom ešte nebude hlásiť zaplnenú pamäť žurnálu. Ak sa pri dennej uzávierke zistí, že voľného miesta je pod túto hranicu, oznámi to obsluhe.")]
        [System.ComponentModel.Browsable(true)]
        [System.ComponentModel.DefaultValue(3)]
        public int ControlFreeJournalTolerance
        {
            get { return this.controlFreeJournalTolerance; }
            set
            {
                // Values outside 1 to 100 are ignored and the previous value stays. For example, 0
                // or 101 leaves 3 in place, while 1 and 100 are accepted.
                if (value < 1 || value > 100)
                {
                    return;
                }
                this.controlFreeJournalTolerance = value;
            }
        }

        #endregion ControlFreeJournalTolerance

        #region DeniedTotalPriceWithPaymentsDiff2

        /// <summary>
        /// This starts as true but has no DefaultValue attribute, so XmlSerializer writes it
        /// whichever value it holds.
        /// </summary>
        private bool deniedTotalPriceWithPaymentsDiff2 = true;

        /// <summary>
        /// Nepovoliť dopĺňanie platidiel.
        /// </summary>
        [DisplayName("Nedovoliť dopĺňanie plat. sumy")]
        [Tools.ComponentModel.Design.OrderProperty(600)]
        [Category(ConfigAegas.CategoryPrint)]
        [Description("Ak z predajného systému neprídu presne definované platidlá pre doklad a vznikne rozdiel (kladný alebo záporný), predaj nebude povolený. Povolí sa predaj len ak platidlá presne vyhovujú dokladu alebo nie sú zadané žiadne platidlá.")]
        [System.ComponentModel.Browsable(true)]
        public bool DeniedTotalPriceWithPaymentsDiff2
        {
            get { return this.deniedTotalPriceWithPaymentsDiff2; }
            set { this.deniedTotalPriceWithPaymentsDiff2 = value; }
        }

        #endregion DeniedTotalPriceWithPaymentsDiff2




        #region OpenDrawerAfterPrint

        /// <summary>
        /// IsPossible does not read this. Support for OpenDrawer depends only on
        /// ExternalDrawerCodes being non-empty.
        /// </summary>
        private bool openDrawerAfterPrint = false;

        /// <summary>
        /// Otvor pokladnicu po tlaci.
        /// </summary>
        [LocalizedDisplayName("Aegas_OpenDrawer")]
        [Tools.ComponentModel.Design.OrderProperty(500)]
        [LocalizedCategory(PrintCategoryNumber, "CashPrinter_PrintCategory")]
        [LocalizedDescription("Aegas_OpenDrawerDesc")]
        [System.ComponentModel.Browsable(true)]
        public bool OpenDrawerAfterPrint
        {
            get { return this.openDrawerAfterPrint; }
            set { this.openDrawerAfterPrint = value; }
        }

        #endregion OpenDrawerAfterPrint

        #region ExternalDrawerCode

        /// <summary>
        /// Kód externého použitia pokladničnej zásuvky.
        /// </summary>
        [LocalizedDisplayName("CashPrinter_ExternalDrawerCodes")]
        [Tools.ComponentModel.Design.OrderProperty(501)]
        [LocalizedCategory(PrintCategoryNumber, "CashPrinter_PrintCategory")]
        [LocalizedDescription("CashPrinter_ExternalDrawerCodesDesc")]
        [System.ComponentModel.Browsable(true)]
        public string ExternalDrawerCodes { get; set; } = string.Empty;

        #endregion ExternalDrawerCode





        #region ICloneable Members

        /// <summary>
        /// ICloneable.
        /// </summary>
        /// <returns>Clone.</returns>
        public object Clone()
        {
            // MemberwiseClone copies fields one level deep. The copy shares the
            // DynamicAttributeManager instance with the original, and the AfterRefresh delegate is
            // copied as well, so the clone raises its event to the same subscribers. Strings and
            // value fields need no deeper copy, and the setConfigDefaults flag is copied too.
            return this.MemberwiseClone();
        }

        #endregion ICloneable Members



        #region CheckLine

        /// <summary>
        /// Kontrolný riadok (typ + riadok kde je skupina)
        /// </summary>
        private int checkLine = 25;


        /// <summary>
        /// Kontrolný riadok (typ + riadok kde je skupina).
        /// </summary>
        [LocalizedDisplayName("PayTermConfigCheckLine", typeof(Galviren.Devices.Aegas.Properties.PegasResources))]
        [Tools.ComponentModel.Design.OrderProperty(405)]
        [LocalizedCategory("5. ", "PayTermConfigBasicCategory", typeof(Galviren.Devices.Aegas.Properties.PegasResources))]
        [LocalizedDescription("PayTermConfigCheckLineDesc", typeof(Galviren.Devices.Aegas.Properties.PegasResources))]
        [System.ComponentModel.Browsable(true)]
        public int CheckLine
        {
            // There is no range check and no DefaultValue attribute, so any int is stored and
            // always written to XML.
            get { return this.checkLine; }
            set { this.checkLine = value; }
        }

        #endregion CheckLine



        #region AskForTip

        private bool askForTip = false;

        /// <summary>
        /// Dotaz na prepitné pri platením terminálom.
        /// </summary>
        [LocalizedDisplayName("PayTermConfigAskTip", typeof(Galviren.Devices.Aegas.Properties.PegasResources))]
        [Tools.ComponentModel.Design.OrderProperty(410)]
        [LocalizedCategory("5. ", "PayTermConfigBasicCategory", typeof(Galviren.Devices.Aegas.Properties.PegasResources))]
        [LocalizedDescription("PayTermConfigAskTipDesc", typeof(Galviren.Devices.Aegas.Properties.PegasResources))]
        [System.ComponentModel.Browsable(true)]
        public bool AskForTip
        {
            // This is grouped by the literal "5. " prefix with CheckLine and AskForVariableSymbol.
            // Those properties use a different resource type than the earlier LocalizedCategory
            // attributes.
            get { return this.askForTip; }
            set { this.askForTip = value; }
        }


        #endregion AskForTip

        #region AskForVariableSymbol

        private bool askForVariableSymbol = false;

        /// <summary>
        /// Dotaz na variabilný symbol pri platbe terminálom.
        /// </summary>
        [LocalizedDisplayName("PayTermConfigAskVariableSymbol", typeof(Galviren.Devices.Aegas.Properties.PegasResources))]
        [Tools.ComponentModel.Design.OrderProperty(411)]
        [LocalizedCategory("5. ", "PayTermConfigBasicCategory", typeof(Galviren.Devices.Aegas.Properties.PegasResources))]
        [LocalizedDescription("PayTermConfigAskVariableSymbolDesc", typeof(Galviren.Devices.Aegas.Properties.PegasResources))]
        [System.ComponentModel.Browsable(true)]
        public bool AskForVariableSymbol
        {
            // This is saved in both formats and has no DefaultValue, so false is written to XML as
            // well.
            get { return this.askForVariableSymbol; }
            set { this.askForVariableSymbol = value; }
        }


        #endregion AskForVariableSymbol

        #region PrintDeviceOutPut

        private bool printDeviceOutPut = true;

        /// <summary>
        /// Tlač výstupov zo zariadenia.
        /// </summary>
        [LocalizedDisplayName("PayTermConfigPrintDeviceOutPut", typeof(Galviren.Devices.Aegas.Properties.PegasResources))]
        [Tools.ComponentModel.Design.OrderProperty(560)]
        [LocalizedDescription("PayTermConfigPrintDeviceOutPutDesc", typeof(Galviren.Devices.Aegas.Properties.PegasResources))]
        [LocalizedCategory("2. ", "PayTermCategoryPrint", typeof(Galviren.Devices.Aegas.Properties.PegasResources))]
        [System.ComponentModel.Browsable(true)]
        public bool PrintDeviceOutPut
        {
            // PrintDeviceOutPut and PrintMerchant share OrderProperty 560, which is also the value
            // on ReadTimeout and PrintTimeout.
            get { return this.printDeviceOutPut; }
            set { this.printDeviceOutPut = value; }
        }

        #endregion PrintDeviceOutPut

        #region PrintMerchant

        private bool printMerchant = true;


        /// <summary>
        /// Tlac výstupu pre obchodníka.
        /// </summary>
        [LocalizedDisplayName("PayTermConfigPrintMerchant", typeof(Galviren.Devices.Aegas.Properties.PegasResources))]
        [Tools.ComponentModel.Design.OrderProperty(560)]
        [LocalizedDescription("PayTermConfigPrintMerchantDesc", typeof(Galviren.Devices.Aegas.Properties.PegasResources))]
        [LocalizedCategory("2. ", "PayTermCategoryPrint", typeof(Galviren.Devices.Aegas.Properties.PegasResources))]
        [System.ComponentModel.Browsable(true)]
        public bool PrintMerchant
        {
            // This starts as true and has no DefaultValue, so XmlSerializer writes it every time.
            get { return this.printMerchant; }
            set { this.printMerchant = value; }
        }

        #endregion PrintMerchant

        #region PrintMerchantCodes

        private string printMerchantCodes = "";

        /// <summary>
        /// Tlačiť výstup pre obchodníka s relevantnými kódmi.
        /// </summary>
        [LocalizedDisplayName("PayTermConfigPrintMerchantCode", typeof(Galviren.Devices.Aegas.Properties.PegasResources))]
        [Tools.ComponentModel.Design.OrderProperty(561)]
        [LocalizedDescription("PayTermConfigPrintMerchantCodeDesc", typeof(Galviren.Devices.Aegas.Properties.PegasResources))]
        [LocalizedCategory("2. ", "PayTermCategoryPrint", typeof(Galviren.Devices.Aegas.Properties.PegasResources))]
        [System.ComponentModel.Browsable(true)]
        public string PrintMerchantCodes
        {
            // This is stored as given. Any list format inside the string is left to other code.
            get { return this.printMerchantCodes; }
            set { this.printMerchantCodes = value; }
        }

        #endregion PrintMerchantCodes



        #region PrintCustomer

        /// <summary>
        /// Tlac výstupu pre zákaznina .
        /// </summary>
        private PtcPrintCustomer printCustomer = PtcPrintCustomer.Send;

        /// <summary>
        /// Tlac výstupu pre zákazníka .
        /// </summary>
        [LocalizedDisplayName("PayTermConfigPrintCustomer", typeof(Galviren.Devices.Aegas.Properties.PegasResources))]
        [Tools.ComponentModel.Design.OrderProperty(570)]
        [LocalizedDescription("PayTermConfigPrintCustomerDesc", typeof(Galviren.Devices.Aegas.Properties.PegasResources))]
        [LocalizedCategory("2. ", "PayTermCategoryPrint", typeof(Galviren.Devices.Aegas.Properties.PegasResources))]
        [System.ComponentModel.Browsable(true)]
        [System.ComponentModel.DefaultValue(PtcPrintCustomer.Send)]
        public PtcPrintCustomer PrintCustomer
        {
            // The initializer Send matches the DefaultValue, so only other choices appear in the
            // XML.
            get { return this.printCustomer; }
            set { this.printCustomer = value; }
        }
        #endregion PrintCustomer

        #region PrintCustomerCodes

        private string printCustomerCodes = string.Empty;

        /// <summary>
        /// -Tlačiť výstup pre zákazníka s relevantými kódmi .
        /// </summary>
        [LocalizedDisplayName("PayTermConfigPrintCustomerCode", typeof(Galviren.Devices.Aegas.Properties.PegasResources))]
        [Tools.ComponentModel.Design.OrderProperty(571)]
        [LocalizedDescription("PayTermConfigPrintCustomerCodeDesc", typeof(Galviren.Devices.Aegas.Properties.PegasResources))]
        [LocalizedCategory("2. ", "PayTermCategoryPrint", typeof(Galviren.Devices.Aegas.Properties.PegasResources))]
        [System.ComponentModel.Browsable(true)]
        public string PrintCustomerCodes
        {
            // This starts empty and has no DefaultValue, so the empty string is also written to
            // XML.
            get { return this.printCustomerCodes; }
            set { this.printCustomerCodes = value; }
        }

        #endregion PrintCustomerCodes


        #region NormalLineLength

        private int normalLineLength = 1;


        /// <summary>
        /// Normalna časť riadka -pre výstupy ničím neuzavreté .
        /// </summary>
        [LocalizedDisplayName("Aegas_NormalLineLenght", typeof(Galviren.Devices.Aegas.Properties.PegasResources))]
        [Tools.ComponentModel.Design.OrderProperty(572)]
        [LocalizedDescription("Aegas_NormalLineLenghtDesc", typeof(Galviren.Devices.Aegas.Properties.PegasResources))]
        [LocalizedCategory("2. ", "PayTermCategoryPrint", typeof(Galviren.Devices.Aegas.Properties.PegasResources))]
        [System.ComponentModel.Browsable(true)]
        public int NormalLineLength
        {
            // It defaults to 1 and has no range check, so zero or negative values are kept as
            // assigned.
            get { return this.normalLineLength; }
            set { this.normalLineLength = value; }
        }

        #endregion NormalLineLength

        #region PrintAlignCenter

        private bool printAlignCenter = true;

        /// <summary>
        /// Tlač centrovaná.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        [System.ComponentModel.Browsable(false)]
        public bool PrintAlignCenter
        {
            // This carries JsonIgnore but not XmlIgnore, so Json.NET leaves it out while
            // XmlSerializer still saves it.
            get { return this.printAlignCenter; }
            set { this.printAlignCenter = value; }
        }

        #endregion PrintAlignCenter

        #region SetConfigurationParameters

        /// <summary>
        /// Only SetConfigurationMode sets this flag, and nothing in this class sets it back to
        /// false.
        /// </summary>
        private bool setConfigDefaults = false;

        /// <summary>
        /// Označí, že je spustený na konfigurovanie v ServisTefko.
        /// </summary>
        public void SetConfigurationMode()
        {
            // This is a one-way switch: calling it again changes nothing, and a Clone taken
            // afterwards carries true.
            this.setConfigDefaults = true;
        }

        #endregion SetConfigurationParameters

        #region GetVersion

        /// <summary>
        /// Vráti verziu spúšťanej aplikácie.
        /// </summary>
        /// <returns>Verzia - Assembly.</returns>
        public string GetVersion()
        {
            return System.Reflection.Assembly.GetEntryAssembly().GetName().Version.ToString();
        }

        #endregion GetVersion

        #region IsPossible

        /// <summary>
        /// Test či je možné vykonať danú operáciu so zariadením.
        /// </summary>
        /// <param name="operation">Operácia.</param>
        /// <returns>Výsledok testu.</returns>
        public bool IsPossible(Operation operation)
        {
            // Both flags and displayFlag are computed once, before the switch, from the current
            // DeviceMode and ExternalDislay. Each case then only returns one of them or a
            // constant.
            bool hasPayFlag = this.DeviceMode.HasFlag(PegasDeviceMode.PayTerminal);

            bool eKasaFlag = this.DeviceMode.HasFlag(PegasDeviceMode.eKasa);
            // Display operations need the eKasa flag and an external display together. For
            // example, a pay-terminal-only mode with ExternalDislay set to true still gives false.
            bool displayFlag = eKasaFlag && this.ExternalDislay;

            // Any Operation without a case here falls through to the final return false. A newly
            // added operation stays unsupported until a case for it is added.
            switch (operation)
            {
                // This case returns false whatever the mode, like the ReportZWithDaily, ReportZ,
                // ReportPerladenyDaily and DisplayWeight cases further down.
                case Operation.OnlyPayTerminalStatus:
                    return false;

                // The fiscal document operations depend only on the eKasa flag. A mode with only
                // the PayTerminal bit makes all of them return false.
                case Operation.FiscalPrintFullData:
                case Operation.FiscalPrintTaxFree:
                    return eKasaFlag;

                case Operation.InitDocumentFiscal:
                    return eKasaFlag;

                case Operation.ReportZWithDaily:
                    return false;

                case Operation.ReportZ:
                    return false;

                case Operation.ReportPerladenyDaily:
                    return false;

                case Operation.ReportPerladeny:
                    return eKasaFlag;

                case Operation.JournalPrint:
                    return eKasaFlag;

                case Operation.JournalText:
                    return eKasaFlag;

                case Operation.AddText:
                    return eKasaFlag;

                case Operation.AddCachePayment:
                    return eKasaFlag;

                // The answer depends only on ExternalDrawerCodes, not on DeviceMode or
                // OpenDrawerAfterPrint. A null or empty string gives false, and any other text,
                // even a single space, gives true.
                case Operation.OpenDrawer:
                    return !string.IsNullOrEmpty(this.ExternalDrawerCodes);

                case Operation.DisplayVersion:
                    return displayFlag;

                case Operation.DisplayTimeDate:
                    return displayFlag;

                case Operation.DisplayMessage:
                    return displayFlag;

                case Operation.DisplayClear:
                    return displayFlag;

                case Operation.CancelDoc:
                    return eKasaFlag;

                case Operation.DisplayWeight:
                    return false;

                // The payment terminal operations, including ReportPayTerminal,
                // ReportLastPayTerminal and ConnectTest below, depend only on the PayTerminal bit.
                // With DeviceMode set to eKasa alone, all of them return false.
                case Operation.Card35:
                case Operation.PayTermStatus:
                case Operation.Card322:
                    return hasPayFlag;

                case Operation.ReportPayTerminal:
                    return hasPayFlag;

                case Operation.ReportLastPayTerminal:
                    return hasPayFlag;

                case Operation.ConnectTest:
                    return hasPayFlag;
            }
            // This default also covers any enum value that is not a named Operation member.
            return false;
        }

        #endregion IsPossible

        #region Refresh

        /// <summary>
        /// Vyvolanie eventu.
        /// </summary>
        public void Refresh()
        {
            // The null-conditional call makes Refresh do nothing when no handler is attached. The
            // sender is this configuration and the arguments are EventArgs.Empty.
            this.AfterRefresh?.Invoke(this, EventArgs.Empty);
        }

        #endregion Refresh


        #region AfterRefresh

        /// <summary>
        /// Event aby formulár po zavolaní Refresh() - pri zmene alebo manipulácii s tabuľkou mohol ísť na začiatok.
        /// </summary>
        public event Tools.ComponentModel.Design.AfterRefreshHandler AfterRefresh;

        #endregion AfterRefresh


        #region DynamicAttributeManager

        /// <summary>
        /// Each instance creates its own manager eagerly, so the property is not null unless it is
        /// set to null. Clone does not make a new one; the copy shares this instance.
        /// </summary>
        private Tools.ComponentModel.Design.DynamicAttributeManager dynamicAttributeManager = new Tools.ComponentModel.Design.DynamicAttributeManager();

        /// <summary>
        /// Manažer na dynamickú zmenu atribútov.
        /// </summary>
        [Browsable(false)]
        [XmlIgnore]
        [Newtonsoft.Json.JsonIgnore]
        public Tools.ComponentModel.Design.DynamicAttributeManager DynamicAttributeManager
        {
            // Browsable(false), XmlIgnore and JsonIgnore keep the manager out of the grid and out
            // of both saved formats. A loaded instance therefore starts with a fresh manager from
            // the field initializer.
            get { return this.dynamicAttributeManager; }
            set { this.dynamicAttributeManager = value; }
        }

        #endregion DynamicAttributeManager

    }
}
