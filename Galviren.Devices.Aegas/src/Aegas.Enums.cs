/*
 * Declares the numeric command codes and option sets that the partial Aegas class works with, plus
 * a small holder for a terminal ID and merchant ID. Several enums give explicit numbers. Some
 * CommandCode members reuse another member's value as an alias, so one number can carry more than
 * one name.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Tools.ComponentModel;
using Tools.Text;

namespace Galviren.Devices.Aegas {
    public partial class Aegas : IOutputDriver, IDisposable, ICashEKasa, ICash, ICustomerDisplay, IEKasaRegisterLocation, ITerminal, ITerminalPrintCopyLast {
        /// <summary>
        /// Int-based, with values written in a mix of hex and decimal. Each member is just its
        /// number: popis0DPH = 158 is the same value as 0x9E.
        /// </summary>
        internal enum CommandCode {
            popis0DPH = 158,
            setDateTime = 0xbf,
            getVariable = 0x92,
            getJournal = 0x9f,
            getLastParagon = 0x93,
            printUnsentSFSpackets = 0xa8,
            setEscapeSequence = 199,
            setPostline = 196,
            printDisplay = 197,
            clearDisplay = 198,
            printReport = 0x50,
            confirmNote = 0xe1,
            paragonBegin = 0x20,
            paragonEnd = 0x22,
            itemSale = 0x24,
            itemVoid = 0x25,
            itemDiscount = 0x26,
            subTotal = 0x27,
            itemReturn = 40,
            sellingDayBegin = 0x29,
            repeatParagon = 0x2a,
            destroyParagon = 0x2b,
            subTotalDiscount = 0x2c,
            payment = 0x30,
            printAnnouncement = 0x31,
            printAnnouncementNF = 50,
            setAdditionalHeader = 0xc1,
            setAdditionalFooter = 0xc2,
            setPreline = 0xc3,
            itemNegative = 0x2d,
            depositeInDrawer = 0x2e,
            itemDiscount2 = 0x34,
            subTotalDiscount2 = 0x35,
            payment2 = 0x36,
            printDisplay2 = 200,
            printBC = 0x37,
            freeID = 0x38,
            setQRparm = 0xec,
            printQRCode = 0xed,
            setV48 = 0xa4,
            setPaymentType = 0xbb,
            setPassword = 0xb7,
            setPrinterType = 0xb6,
            setBCparm = 0xd5,
            setLocation = 0xcc,
            setClientID = 0xcb,
            printIssuedParagon = 0xca,
            setInvoiceNumber = 0xc9,
            vymenaPoukazu = 0xc0,
            odpocitanaZaloha = 0xb3,
            getParagonIDs = 0xaf,
            getParagonIDs2 = 170,
            setTransactionID = 0xae,
            setTransactionID2 = 220,
            getUnsentSFSpackets = 0xa9,
            setEmail = 0xa7,
            setSMTP = 0xa6,
            setAutKey = 0xa3,
            sendUnsentSFSpackets = 0xa2,
            setSubjectIDData = 0xa1,
            setSellerID = 150,
            opravaDokladu = 0x95,
            testPegasFM = 0x7a,
            SWReset = 0x77,
            printIntervalFPC = 0x53,
            printIntervalFPD = 0x52,
            openCashBox = 0x53,
            getDeviceSN = 0x54,
            getDeviceMode = 0x55,
            cardGetTerminalConfig = 0x56,
            cardGetLineCheck = 0x57,
            cardLineCheck = 0x58,
            cardAsyncPayment2 = 0x59,
            cardAsyncRefund = 0x5a,
            cardAsyncReversal = 0x5b,
            cardGetTransactionInfo = 0x5c,
            cardReversal = 0x5d,
            cardPreAuthorization = 0x5e,
            cardCompletion = 0x5f,
            /// <summary>
            /// Obsolete with the error flag set to true makes any reference to these two members a
            /// compile-time error. The values 0x60 and 0x61 still stay defined in the enum.
            /// </summary>
            [Obsolete("Nepouziva sa", true)] cardSubtotals = 0x60,
            [Obsolete("Nepouziva sa", true)] cardCloser = 0x61,
            cardPrintTransactionCustomerReceipt = 0x62,
            cardPrintTransactionMerchantReceipt = 0x63,
            cardPrintLastTransactionCustomerReceipt = 100,
            cardPrintLastTransactionMerchantReceipt = 0x65,
            cardPrintReportX = 0x66,
            cardPrintReportZ = 0x67,
            cardGetReportX = 0x68,
            cardGetReportZ = 0x69,
            /// <summary>
            /// Members from here on reuse earlier values. For example, setFiscalReceiptSC and
            /// paragonBegin are both 0x20, so casting 0x20 to CommandCode and calling ToString may
            /// give either name. Compare these codes by value, not by name.
            /// </summary>
            setFiscalReceiptSC = paragonBegin,
            closeFiskalReceipt = paragonEnd,
            setCustomerID = setClientID,
            setOriginalFiscalReceiptNumberAndDateTimeForCopy = 0xcd,
            printTextInFiscalReceipt = printAnnouncement,
            printText = printAnnouncementNF,
            receiptPercentDiscount = itemDiscount2,
            subTotalPercentDiscount = subTotalDiscount2,
            returnableContainerReturn = itemReturn,
            cashInOut = depositeInDrawer,
            printSumReport = printReport,
            printRecordedReport = 0x51
        }

        /// <summary>
        /// Normal through NonFiscalEmptySmart count up implicitly from 0 to 6, while Invoice is
        /// pinned to 9. That leaves 7 and 8 without a name, and casting those numbers gives an
        /// unnamed value. ComVisible(false) keeps the type out of the COM type library.
        /// </summary>
        [ComVisible(false)]private enum FiscalReceiptType {
            Normal,
            NormalButNetPrice,
            NonFiscalPaper,
            NonFiscalEmptyPaper,
            Training,
            CashInAndOut,
            NonFiscalEmptySmart,
            Invoice = 9
        }

        /// <summary>
        /// Numbered implicitly from DashLine = 0 to Text = 3, so inserting or reordering members
        /// changes the numbers behind existing names.
        /// </summary>
        private enum MessageType {
            DashLine,
            DotLine,
            EmptyLine,
            Text
        }
        /// <summary>
        /// Implicit values 0 to 3 with DiscountValue as the default 0. Reordering would remap any
        /// stored or compared number.
        /// </summary>
        [ComVisible(false)]private enum PegasAdjustmentType {
            DiscountValue,
            ChargeValue,
            DiscountPercent,
            SurchargeValue
        }
        /// <summary>
        /// The only public enum here. Its Description attributes hold the display text for each
        /// choice. None is 0 and therefore the default.
        /// </summary>
        [ComVisible(false)]
        public enum PegasBarCodeWidthType {
            [Description("Automaticky")]None,
            /// <summary>
            /// Going down the list the element width grows and the Code39 length limit in the
            /// description falls, from 15 characters at 0,282mm to 3 at 0,847mm.
            /// </summary>
            [Description("Element 0,282mm (Code39 max. 15 znakov)")]FC_BC_282,
            [Description("Element 0,423mm (Code39 max. 9 znakov)")]FC_BC_423,
            [Description("Element 0,564mm (Code39 max. 6 znakov)")]FC_BC_564,
            [Description("Element 0,706mm (Code39 max. 4 znakov)")]FC_BC_706,
            [Description("Element 0,847mm (Code39 max. 3 znakov)")]FC_BC_847
        }

        /// <summary>
        /// INACTIVE is 0, so an uninitialised VatLevel field reads as INACTIVE.
        /// </summary>
        private enum VatLevel {
            INACTIVE,
            FREE,
            BASED,
            REDUCED
        }
    }

    /// <summary>
    /// Plain data holder whose parameterless constructor sets nothing. Both string properties stay
    /// null until a caller assigns them.
    /// </summary>
    internal class DeviceTerminalInfo {
        public DeviceTerminalInfo() {
        }

        public string TerminalId { get; set; }

        public string MerchantId { get; set; }
    }
}
