namespace Galviren.Devices.Aegas.Properties {
    /// <summary>
    ///   Trieda prostriedku so silnym typom pre vyhľadávanie zlokalizovaných reťazcov atď.
    /// </summary>
    // Táto trieda bola automaticky vygenerovaná triedou StronglyTypedResourceBuilder
    // pomocou nástroja ako ResGen alebo Visual Studio.
    // Ak chcete pridať alebo odstrániť člena, upravte súbor .ResX a potom znova spustite ResGen
    // s voľbou /str alebo znova zostavte svoj projekt VS.
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class PegasResources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal PegasResources() {
        }
        
        /// <summary>
        ///   Vráti kešovanú inštanciu triedy ResourceManager používanú touto triedou.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Sarah.Devices.Aegas.Properties.PegasResources", typeof(PegasResources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Prepisuje vlastnosť CurrentUICulture aktuálneho vlákna pre všetky
        ///   vyhľadania prostriedkov pomocou tejto triedy silných typov prostriedkov.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný „Default Normal line lenght“.
        /// </summary>
        internal static string Aegas_NormalLineLenght {
            get {
                return ResourceManager.GetString("Aegas_NormalLineLenght", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný Default length of normal fontline. If your print have more char
        ///in line than configured the line is broken.
        /// </summary>
        internal static string Aegas_NormalLineLenghtDesc {
            get {
                return ResourceManager.GetString("Aegas_NormalLineLenghtDesc", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný OpenDrawer.
        /// </summary>
        internal static string Aegas_OpenDrawer {
            get {
                return ResourceManager.GetString("Aegas_OpenDrawer", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný Open Drawer on print bill.
        /// </summary>
        internal static string Aegas_OpenDrawerDesc {
            get {
                return ResourceManager.GetString("Aegas_OpenDrawerDesc", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný Print.
        /// </summary>
        internal static string Aegas_PrintCategory {
            get {
                return ResourceManager.GetString("Aegas_PrintCategory", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný Printer type\Display SDK.
        /// </summary>
        internal static string Aegas_PrinterType {
            get {
                return ResourceManager.GetString("Aegas_PrinterType", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný Required for correct text printing and display use.
        /// </summary>
        internal static string Aegas_PrinterTypeDesc {
            get {
                return ResourceManager.GetString("Aegas_PrinterTypeDesc", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný Feitian F20.
        /// </summary>
        internal static string AegasPrinterTypeFeitianF20 {
            get {
                return ResourceManager.GetString("AegasPrinterTypeFeitianF20", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný PegasPro fiscal (iMiiMin-S1).
        /// </summary>
        internal static string AegasPrinterTypeiMiiMinS1 {
            get {
                return ResourceManager.GetString("AegasPrinterTypeiMiiMinS1", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný iMin D4.
        /// </summary>
        internal static string AegasPrinterTypeiMinD4 {
            get {
                return ResourceManager.GetString("AegasPrinterTypeiMinD4", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný iMin Falcon.
        /// </summary>
        internal static string AegasPrinterTypeiMinFalcon {
            get {
                return ResourceManager.GetString("AegasPrinterTypeiMinFalcon", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný iMin M2-Max 32 (AKA RP3-V2).
        /// </summary>
        internal static string AegasPrinterTypeiMinM2Max32 {
            get {
                return ResourceManager.GetString("AegasPrinterTypeiMinM2Max32", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný iMin M2-Max 48 (AKA RP3-V2).
        /// </summary>
        internal static string AegasPrinterTypeiMinM2Max48 {
            get {
                return ResourceManager.GetString("AegasPrinterTypeiMinM2Max48", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný Not using \ Autodetection.
        /// </summary>
        internal static string AegasPrinterTypeNoneAuto {
            get {
                return ResourceManager.GetString("AegasPrinterTypeNoneAuto", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný Pegassino.
        /// </summary>
        internal static string AegasPrinterTypePegassino {
            get {
                return ResourceManager.GetString("AegasPrinterTypePegassino", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný Pegassino Display.
        /// </summary>
        internal static string AegasPrinterTypePegassinoDisplay {
            get {
                return ResourceManager.GetString("AegasPrinterTypePegassinoDisplay", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný Sunmi SRP 350.
        /// </summary>
        internal static string AegasPrinterTypeSRP350 {
            get {
                return ResourceManager.GetString("AegasPrinterTypeSRP350", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný Sunmi SRP 350 II (58mm thermo roll).
        /// </summary>
        internal static string AegasPrinterTypeSRP350II {
            get {
                return ResourceManager.GetString("AegasPrinterTypeSRP350II", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný Sunmi SRP 350 II Condense (ETL).
        /// </summary>
        internal static string AegasPrinterTypeSRP350IICondense {
            get {
                return ResourceManager.GetString("AegasPrinterTypeSRP350IICondense", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný Sunmi SRP 350 II Display.
        /// </summary>
        internal static string AegasPrinterTypeSRP350IIDisplay {
            get {
                return ResourceManager.GetString("AegasPrinterTypeSRP350IIDisplay", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný Sunmi SRP 350N.
        /// </summary>
        internal static string AegasPrinterTypeSRP350N {
            get {
                return ResourceManager.GetString("AegasPrinterTypeSRP350N", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný Shin-kou TMT90.
        /// </summary>
        internal static string AegasPrinterTypeTMT90 {
            get {
                return ResourceManager.GetString("AegasPrinterTypeTMT90", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný Q806 feeding UNI-32 (32 chars, 8p/mm, 48mm max passless paper).
        /// </summary>
        internal static string AegasPrinterTypeUNI32 {
            get {
                return ResourceManager.GetString("AegasPrinterTypeUNI32", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný Q806 feeding UNI-36 (36 chars, 8p/mm, 48mm max passless paper).
        /// </summary>
        internal static string AegasPrinterTypeUNI36 {
            get {
                return ResourceManager.GetString("AegasPrinterTypeUNI36", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný Q806 UNI-42 (42 chars, 11p/mm, 57mm max passless paper).
        /// </summary>
        internal static string AegasPrinterTypeUNI42 {
            get {
                return ResourceManager.GetString("AegasPrinterTypeUNI42", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný Q806 UNI-46 (46 chars, 11p/mm, 57mm max passless paper).
        /// </summary>
        internal static string AegasPrinterTypeUNI46 {
            get {
                return ResourceManager.GetString("AegasPrinterTypeUNI46", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný Q806 UNI-48 (48 chars, 11p/mm, 57mm max passless paper).
        /// </summary>
        internal static string AegasPrinterTypeUNI48 {
            get {
                return ResourceManager.GetString("AegasPrinterTypeUNI48", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný External drawer codes.
        /// </summary>
        internal static string CashPrinter_ExternalDrawerCodes {
            get {
                return ResourceManager.GetString("CashPrinter_ExternalDrawerCodes", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný Codes of the external devices that open the cash drawer..
        /// </summary>
        internal static string CashPrinter_ExternalDrawerCodesDesc {
            get {
                return ResourceManager.GetString("CashPrinter_ExternalDrawerCodesDesc", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný Print.
        /// </summary>
        internal static string CashPrinter_PrintCategory {
            get {
                return ResourceManager.GetString("CashPrinter_PrintCategory", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný Android service.
        /// </summary>
        internal static string CashPrinterCommTypeAndroidUSB {
            get {
                return ResourceManager.GetString("CashPrinterCommTypeAndroidUSB", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný Document was not sent. Do you really want to leave the operation?.
        /// </summary>
        internal static string EKasa_DocumentNotSent {
            get {
                return ResourceManager.GetString("EKasa_DocumentNotSent", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný The operation is forbiden. Criptastic ekasa isn&apos;t enabled in device configuration..
        /// </summary>
        internal static string EKasa_NotEnableEKasaMode {
            get {
                return ResourceManager.GetString("EKasa_NotEnableEKasaMode", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný Base.
        /// </summary>
        internal static string FPro_BasicCategory {
            get {
                return ResourceManager.GetString("FPro_BasicCategory", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný Communication type.
        /// </summary>
        internal static string FPro_PortType {
            get {
                return ResourceManager.GetString("FPro_PortType", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný Type of communication with the device..
        /// </summary>
        internal static string FPro_PortTypeDesc {
            get {
                return ResourceManager.GetString("FPro_PortTypeDesc", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný Wait for answer (ms).
        /// </summary>
        internal static string FPro_TimeWaitAnsw {
            get {
                return ResourceManager.GetString("FPro_TimeWaitAnsw", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný Time to wait for the answer. If no answer comes in this time, it is an error..
        /// </summary>
        internal static string FPro_TimeWaitAnswDesc {
            get {
                return ResourceManager.GetString("FPro_TimeWaitAnswDesc", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný Print.
        /// </summary>
        internal static string PayTermCategoryPrint {
            get {
                return ResourceManager.GetString("PayTermCategoryPrint", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný Access Token.
        /// </summary>
        internal static string PayTermConfigAccessToken {
            get {
                return ResourceManager.GetString("PayTermConfigAccessToken", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný API URL.
        /// </summary>
        internal static string PayTermConfigAPIURL {
            get {
                return ResourceManager.GetString("PayTermConfigAPIURL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný Asking for a tip.
        /// </summary>
        internal static string PayTermConfigAskTip {
            get {
                return ResourceManager.GetString("PayTermConfigAskTip", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný Gets whether you can input the tip..
        /// </summary>
        internal static string PayTermConfigAskTipDesc {
            get {
                return ResourceManager.GetString("PayTermConfigAskTipDesc", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný Asking for a variable symbol.
        /// </summary>
        internal static string PayTermConfigAskVariableSymbol {
            get {
                return ResourceManager.GetString("PayTermConfigAskVariableSymbol", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný In addition to the transaction, you can enter a variable symbol..
        /// </summary>
        internal static string PayTermConfigAskVariableSymbolDesc {
            get {
                return ResourceManager.GetString("PayTermConfigAskVariableSymbolDesc", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný Auth URL:.
        /// </summary>
        internal static string PayTermConfigAuthUrl {
            get {
                return ResourceManager.GetString("PayTermConfigAuthUrl", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný Basic.
        /// </summary>
        internal static string PayTermConfigBasicCategory {
            get {
                return ResourceManager.GetString("PayTermConfigBasicCategory", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný Check line.
        /// </summary>
        internal static string PayTermConfigCheckLine {
            get {
                return ResourceManager.GetString("PayTermConfigCheckLine", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný Check the device connection when you selected the device on the main panel.
        /// </summary>
        internal static string PayTermConfigCheckLineDesc {
            get {
                return ResourceManager.GetString("PayTermConfigCheckLineDesc", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný Client ID.
        /// </summary>
        internal static string PayTermConfigClientId {
            get {
                return ResourceManager.GetString("PayTermConfigClientId", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný Client Secret.
        /// </summary>
        internal static string PayTermConfigClientSecret {
            get {
                return ResourceManager.GetString("PayTermConfigClientSecret", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný Communication .
        /// </summary>
        internal static string PayTermConfigCommWaitAnswer {
            get {
                return ResourceManager.GetString("PayTermConfigCommWaitAnswer", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný Max. timeout to wait for a response from the payment device..
        /// </summary>
        internal static string PayTermConfigCommWaitAnswerDesc {
            get {
                return ResourceManager.GetString("PayTermConfigCommWaitAnswerDesc", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný ID of POS device.
        /// </summary>
        internal static string PayTermConfigDeviceCode {
            get {
                return ResourceManager.GetString("PayTermConfigDeviceCode", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný Unique POS device ID. Generated by operator and sends together with serial number, terminalID..
        /// </summary>
        internal static string PayTermConfigDeviceCodeDesc {
            get {
                return ResourceManager.GetString("PayTermConfigDeviceCodeDesc", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný Mena.
        /// </summary>
        internal static string PayTermConfigMena {
            get {
                return ResourceManager.GetString("PayTermConfigMena", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný Currency code..
        /// </summary>
        internal static string PayTermConfigMenaDesc {
            get {
                return ResourceManager.GetString("PayTermConfigMenaDesc", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný Name of operator.
        /// </summary>
        internal static string PayTermConfigNameUser {
            get {
                return ResourceManager.GetString("PayTermConfigNameUser", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný Name of the logged-in user, unique POS device..
        /// </summary>
        internal static string PayTermConfigNameUserDesc {
            get {
                return ResourceManager.GetString("PayTermConfigNameUserDesc", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný Print for customer.
        /// </summary>
        internal static string PayTermConfigPrintCustomer {
            get {
                return ResourceManager.GetString("PayTermConfigPrintCustomer", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný Shows the payment device code name on the print..
        /// </summary>
        internal static string PayTermConfigPrintCustomerCode {
            get {
                return ResourceManager.GetString("PayTermConfigPrintCustomerCode", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný Prints the name or code of the payment device..
        /// </summary>
        internal static string PayTermConfigPrintCustomerCodeDesc {
            get {
                return ResourceManager.GetString("PayTermConfigPrintCustomerCodeDesc", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný Prints or not the name or code of the payment device.
        /// </summary>
        internal static string PayTermConfigPrintCustomerDesc {
            get {
                return ResourceManager.GetString("PayTermConfigPrintCustomerDesc", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný Printer control.
        /// </summary>
        internal static string PayTermConfigPrintDeviceOutPut {
            get {
                return ResourceManager.GetString("PayTermConfigPrintDeviceOutPut", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný Allows you to control the payment card terminal printer..
        /// </summary>
        internal static string PayTermConfigPrintDeviceOutPutDesc {
            get {
                return ResourceManager.GetString("PayTermConfigPrintDeviceOutPutDesc", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný Printing for merchant.
        /// </summary>
        internal static string PayTermConfigPrintMerchant {
            get {
                return ResourceManager.GetString("PayTermConfigPrintMerchant", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný Shows the payment device code name on the print..
        /// </summary>
        internal static string PayTermConfigPrintMerchantCode {
            get {
                return ResourceManager.GetString("PayTermConfigPrintMerchantCode", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný Prints the name or code of the payment device..
        /// </summary>
        internal static string PayTermConfigPrintMerchantCodeDesc {
            get {
                return ResourceManager.GetString("PayTermConfigPrintMerchantCodeDesc", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný Prints or not the name or code of the payment device.
        /// </summary>
        internal static string PayTermConfigPrintMerchantDesc {
            get {
                return ResourceManager.GetString("PayTermConfigPrintMerchantDesc", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný Length of normal fontline. .
        /// </summary>
        internal static string PayTermConfigPrintNormalLineLengDesc {
            get {
                return ResourceManager.GetString("PayTermConfigPrintNormalLineLengDesc", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný Normal line lenght.
        /// </summary>
        internal static string PayTermConfigPrintNormalLineLenght {
            get {
                return ResourceManager.GetString("PayTermConfigPrintNormalLineLenght", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný Refresh Token.
        /// </summary>
        internal static string PayTermConfigRefreshToken {
            get {
                return ResourceManager.GetString("PayTermConfigRefreshToken", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec PayTermConfigStoreID.
        /// </summary>
        internal static string PayTermConfigStoreID {
            get {
                return ResourceManager.GetString("PayTermConfigStoreID", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný Unique number that defines the place of use of the payment device (POS)..
        /// </summary>
        internal static string PayTermConfigStoreIDDesc {
            get {
                return ResourceManager.GetString("PayTermConfigStoreIDDesc", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec PayTermConfigTerminalID.
        /// </summary>
        internal static string PayTermConfigTerminalID {
            get {
                return ResourceManager.GetString("PayTermConfigTerminalID", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný Unique identifier of payment device supported by Czech Banks. Used to identify the payment device..
        /// </summary>
        internal static string PayTermConfigTerminalIDDesc {
            get {
                return ResourceManager.GetString("PayTermConfigTerminalIDDesc", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný Communication between the cash register and the bank..
        /// </summary>
        internal static string PayTermConfigTestLink {
            get {
                return ResourceManager.GetString("PayTermConfigTestLink", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný Test communication with the system VIVAPAY. You need to configure new payment device with valid parameters and put it in the PosLynx structure..
        /// </summary>
        internal static string PayTermConfigTestLinkDesc {
            get {
                return ResourceManager.GetString("PayTermConfigTestLinkDesc", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný Token Expiration.
        /// </summary>
        internal static string PayTermConfigTokenExpiration {
            get {
                return ResourceManager.GetString("PayTermConfigTokenExpiration", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný Access token expiration..
        /// </summary>
        internal static string PayTermConfigTokenExpirationDesc {
            get {
                return ResourceManager.GetString("PayTermConfigTokenExpirationDesc", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný Transaction and confirm.
        /// </summary>
        internal static string PayTermConfigTransactionWait {
            get {
                return ResourceManager.GetString("PayTermConfigTransactionWait", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný Max. Time to wait for a start response and end transaction from the card terminal, otherwise an error is returned..
        /// </summary>
        internal static string PayTermConfigTransactionWaitDesc {
            get {
                return ResourceManager.GetString("PayTermConfigTransactionWaitDesc", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný There is no communication between the cash register and the VIVAPAY system. Please check, whether the reader is connected and the PosLynx application is started..
        /// </summary>
        internal static string PayTermLinkError {
            get {
                return ResourceManager.GetString("PayTermLinkError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný PosLynx is not able to print the receipt. The supplier will be contacted..
        /// </summary>
        internal static string PayTermPrintError {
            get {
                return ResourceManager.GetString("PayTermPrintError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný Yes, on the payment device.
        /// </summary>
        internal static string PayTermPtcPrintCustomerDevice {
            get {
                return ResourceManager.GetString("PayTermPtcPrintCustomerDevice", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný No.
        /// </summary>
        internal static string PayTermPtcPrintCustomerNone {
            get {
                return ResourceManager.GetString("PayTermPtcPrintCustomerNone", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný Yes, on cash register.
        /// </summary>
        internal static string PayTermPtcPrintCustomerSend {
            get {
                return ResourceManager.GetString("PayTermPtcPrintCustomerSend", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný 500 - no connection with cloud can be perfomed.
        /// </summary>
        internal static string PayTermStatusHTTP500Cloud {
            get {
                return ResourceManager.GetString("PayTermStatusHTTP500Cloud", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný HTTP status.
        /// </summary>
        internal static string PayTermStatusHTTPDesc {
            get {
                return ResourceManager.GetString("PayTermStatusHTTPDesc", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný Approved: {0}.
        /// </summary>
        internal static string PayTeyaApproved {
            get {
                return ResourceManager.GetString("PayTeyaApproved", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný Device&apos;s status is checked..
        /// </summary>
        internal static string PayTeyaCheckingDeviceState {
            get {
                return ResourceManager.GetString("PayTeyaCheckingDeviceState", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný communication ERROR; 
        ///{0}; 
        ///Bank status: {1};
        ///{2}.
        /// </summary>
        internal static string PayTeyaComminicationError {
            get {
                return ResourceManager.GetString("PayTeyaComminicationError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný Communication error.
        /// </summary>
        internal static string PayTeyaCommunicationError {
            get {
                return ResourceManager.GetString("PayTeyaCommunicationError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný Declined.
        /// </summary>
        internal static string PayTeyaDecline {
            get {
                return ResourceManager.GetString("PayTeyaDecline", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný Device is in status &apos;not linked&apos;. Use Terminal Setup to communication setup..
        /// </summary>
        internal static string PayTeyaDeviceNoConnectedSetup {
            get {
                return ResourceManager.GetString("PayTeyaDeviceNoConnectedSetup", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný Device setup success..
        /// </summary>
        internal static string PayTeyaDeviceSetupOK {
            get {
                return ResourceManager.GetString("PayTeyaDeviceSetupOK", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný TerminalID is not valid.
        /// </summary>
        internal static string PayTeyaDeviceSetupTerminalIdBad {
            get {
                return ResourceManager.GetString("PayTeyaDeviceSetupTerminalIdBad", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný No access to communication is available by this payment card terminal type.
        /// </summary>
        internal static string PayTeyaNoAccessToComunication {
            get {
                return ResourceManager.GetString("PayTeyaNoAccessToComunication", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný No authorization with terminal..
        /// </summary>
        internal static string PayTeyaNoAuthorizationWithTerminal {
            get {
                return ResourceManager.GetString("PayTeyaNoAuthorizationWithTerminal", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný StoreID is not set..
        /// </summary>
        internal static string PayTeyaNoStoreIdSetup {
            get {
                return ResourceManager.GetString("PayTeyaNoStoreIdSetup", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný TerminalID is not set..
        /// </summary>
        internal static string PayTeyaNoTerminalIdSetup {
            get {
                return ResourceManager.GetString("PayTeyaNoTerminalIdSetup", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný Payment: {0}.
        /// </summary>
        internal static string PayTeyaPrintPayment {
            get {
                return ResourceManager.GetString("PayTeyaPrintPayment", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný Storno purchase {0}.
        /// </summary>
        internal static string PayTeyaPrintStorno {
            get {
                return ResourceManager.GetString("PayTeyaPrintStorno", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný ~~~~ Customer Copy ~~~~.
        /// </summary>
        internal static string PayTeyaPrintTitleCustomer {
            get {
                return ResourceManager.GetString("PayTeyaPrintTitleCustomer", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný ~~~~ Merchant Copy ~~~~.
        /// </summary>
        internal static string PayTeyaPrintTitleMerchant {
            get {
                return ResourceManager.GetString("PayTeyaPrintTitleMerchant", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný Cant link to vendor&apos;s payment terminal..
        /// </summary>
        internal static string PayTeyaRegistrationCantLinkTerminal {
            get {
                return ResourceManager.GetString("PayTeyaRegistrationCantLinkTerminal", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný Card terminal URL not found..
        /// </summary>
        internal static string PayTeyaRegistrationNoURL {
            get {
                return ResourceManager.GetString("PayTeyaRegistrationNoURL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný Reservation can&apos;t be canceled by this device..
        /// </summary>
        internal static string PayTeyaReservationNotRefund {
            get {
                return ResourceManager.GetString("PayTeyaReservationNotRefund", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný Reservation isn&apos;t supported by this device..
        /// </summary>
        internal static string PayTeyaReservationNotSupported {
            get {
                return ResourceManager.GetString("PayTeyaReservationNotSupported", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný Service isn&apos;t active (timeout).
        /// </summary>
        internal static string PayTeyaServiceNoResponse {
            get {
                return ResourceManager.GetString("PayTeyaServiceNoResponse", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný Store list cleared.
        /// </summary>
        internal static string PayTeyaStoreListClear {
            get {
                return ResourceManager.GetString("PayTeyaStoreListClear", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný Store list read ({0}).
        /// </summary>
        internal static string PayTeyaStoreListRead {
            get {
                return ResourceManager.GetString("PayTeyaStoreListRead", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný Terminal list cleared.
        /// </summary>
        internal static string PayTeyaTerminalListClear {
            get {
                return ResourceManager.GetString("PayTeyaTerminalListClear", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný Terminal list read ({0}).
        /// </summary>
        internal static string PayTeyaTerminalListRead {
            get {
                return ResourceManager.GetString("PayTeyaTerminalListRead", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný Amount isn&apos;t something as requested..
        /// </summary>
        internal static string PayTeyaTransactionAmountNotSame {
            get {
                return ResourceManager.GetString("PayTeyaTransactionAmountNotSame", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný Transaction was cancel..
        /// </summary>
        internal static string PayTeyaTransactionCanceled {
            get {
                return ResourceManager.GetString("PayTeyaTransactionCanceled", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný Transaction can&apos;t be done..
        /// </summary>
        internal static string PayTeyaTransactionCantBeDone {
            get {
                return ResourceManager.GetString("PayTeyaTransactionCantBeDone", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný Transaction can&apos;t be refund..
        /// </summary>
        internal static string PayTeyaTransactionCantRefund {
            get {
                return ResourceManager.GetString("PayTeyaTransactionCantRefund", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný Checking transaction&apos;s status..
        /// </summary>
        internal static string PayTeyaTransactionCheckingState {
            get {
                return ResourceManager.GetString("PayTeyaTransactionCheckingState", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný Check transaction state.
        /// </summary>
        internal static string PayTeyaTransactionCheckState {
            get {
                return ResourceManager.GetString("PayTeyaTransactionCheckState", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný Done.
        /// </summary>
        internal static string PayTeyaTransactionDone {
            get {
                return ResourceManager.GetString("PayTeyaTransactionDone", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný Error during transaction&apos;s check {0}.
        /// </summary>
        internal static string PayTeyaTransactionErrorCheckState {
            get {
                return ResourceManager.GetString("PayTeyaTransactionErrorCheckState", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný Transaction +{0} {2}.
        /// </summary>
        internal static string PayTeyaTransactionInfo {
            get {
                return ResourceManager.GetString("PayTeyaTransactionInfo", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný Transaction. No data to send..
        /// </summary>
        internal static string PayTeyaTransactionNoData {
            get {
                return ResourceManager.GetString("PayTeyaTransactionNoData", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný Transaction ID isn&apos;t set.
        /// </summary>
        internal static string PayTeyaTransactionNoTranId {
            get {
                return ResourceManager.GetString("PayTeyaTransactionNoTranId", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný Transaction ID wasn&apos;t set.
        /// </summary>
        internal static string PayTeyaTransactionNoTransactionId {
            get {
                return ResourceManager.GetString("PayTeyaTransactionNoTransactionId", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný No transactions found.
        /// </summary>
        internal static string PayTeyaTransactionNoTransactionId1 {
            get {
                return ResourceManager.GetString("PayTeyaTransactionNoTransactionId1", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný Signature on check is required.
        /// </summary>
        internal static string PayTeyaTransactionSignInRequired {
            get {
                return ResourceManager.GetString("PayTeyaTransactionSignInRequired", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný {0} {2} Transaction No.: {3} Approval code: {4} Response code: {5} (&quot;{6}&quot;) Terminal ID: {9} Date/time: {7}.
        /// </summary>
        internal static string PayTeyaTransactionState {
            get {
                return ResourceManager.GetString("PayTeyaTransactionState", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný State: [{0}] - &apos;{1}&apos;.
        /// </summary>
        internal static string PayTeyaTransactionState1 {
            get {
                return ResourceManager.GetString("PayTeyaTransactionState1", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný Unknown transaction status..
        /// </summary>
        internal static string PayTeyaTransactionStateUnknow {
            get {
                return ResourceManager.GetString("PayTeyaTransactionStateUnknow", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný Unknown state of communication..
        /// </summary>
        internal static string PayTeyaUnknowCommError {
            get {
                return ResourceManager.GetString("PayTeyaUnknowCommError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný eKasa Mode + configured payTerminal is active.
        /// </summary>
        internal static string PegasDeviceModeeKasa {
            get {
                return ResourceManager.GetString("PegasDeviceModeeKasa", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný eKasa Mode + offline payTerminal is active.
        /// </summary>
        internal static string PegasDeviceModeeKasaAndPayTerminal {
            get {
                return ResourceManager.GetString("PegasDeviceModeeKasaAndPayTerminal", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný payTerminal is active.
        /// </summary>
        internal static string PegasDeviceModePayTerminal {
            get {
                return ResourceManager.GetString("PegasDeviceModePayTerminal", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný Transaction is in progress. Wait for result..
        /// </summary>
        internal static string PegasPayTransactionInProgress {
            get {
                return ResourceManager.GetString("PegasPayTransactionInProgress", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný Failed print for customer..
        /// </summary>
        internal static string PegasPrintFailedCustomer {
            get {
                return ResourceManager.GetString("PegasPrintFailedCustomer", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný Failed print for merchant..
        /// </summary>
        internal static string PegasPrintFailedMerchant {
            get {
                return ResourceManager.GetString("PegasPrintFailedMerchant", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný Refund to credit card isn&apos;t supported by configured payment device..
        /// </summary>
        internal static string PegasRefundNotSupported {
            get {
                return ResourceManager.GetString("PegasRefundNotSupported", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný Reservation to credit card isn&apos;t supported by configured payment device..
        /// </summary>
        internal static string PegasReservationNotSupported {
            get {
                return ResourceManager.GetString("PegasReservationNotSupported", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný Purchase in FiscalMode.
        /// </summary>
        internal static string PegasSaleModeFiscal {
            get {
                return ResourceManager.GetString("PegasSaleModeFiscal", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný Purchase in Non fiscal mode.
        /// </summary>
        internal static string PegasSaleModeNoFiscal {
            get {
                return ResourceManager.GetString("PegasSaleModeNoFiscal", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhľadá zlokalizovaný reťazec, ktorý je podobný ID of transaction isn&apos;t set.
        /// </summary>
        internal static string PegasTransactionNoTranId {
            get {
                return ResourceManager.GetString("PegasTransactionNoTranId", resourceCulture);
            }
        }
    }
}
