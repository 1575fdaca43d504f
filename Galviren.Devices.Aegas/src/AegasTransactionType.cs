/*
 * Declares two enums whose members carry metadata attributes: a localized description key, a
 * Browsable flag and, for printer types, a CashPrinterType attribute built from a boolean and two
 * equal numbers. Explicit values are scattered, and several members take implicit values that
 * continue from the previous explicit one. Reordering or inserting members can therefore silently
 * change stored numeric values. Declaration order does not follow numeric order.
 */
using System.ComponentModel;

namespace Galviren.Devices.Aegas
{
    public enum AegasPrinterType
    {
        /// <summary>
        /// None is -1, below every other member's value.
        /// </summary>
        [LocalizedDescription("AegasPrinterTypeNoneAuto")]
        [CashPrinterType(false, 32, 32)]
        [Browsable(true)]
        None = -1,

        /// <summary>
        /// The members that follow have no explicit value, so they take 76 through 81 in order,
        /// ending at SRP350IICondense = 81.
        /// </summary>
        [LocalizedDescription("AegasPrinterTypeiMinM2Max32")]
        [CashPrinterType(false, 32, 32)]
        [Browsable(true)]
        iMinM2Max32 = 75,
        [LocalizedDescription("AegasPrinterTypeiMinM2Max48")]
        [CashPrinterType(false, 46, 46)]
        [Browsable(true)]
        iMinM2Max48,
        [LocalizedDescription("AegasPrinterTypeiMiiMinS1")]
        [CashPrinterType(false, 46, 46)]
        [Browsable(true)]
        iMinS1,
        [LocalizedDescription("AegasPrinterTypeiMinFalcon")]
        [CashPrinterType(false, 46, 46)]
        [Browsable(true)]
        iMinFalcon,
        [LocalizedDescription("AegasPrinterTypeiMinD4")]
        [CashPrinterType(true, 46, 46)]
        [Browsable(true)]
        iMinD4,
        [LocalizedDescription("AegasPrinterTypeSRP350II")]
        [CashPrinterType(true, 42, 42)]
        [Browsable(true)]
        SRP350II,
        [LocalizedDescription("AegasPrinterTypeSRP350IICondense")]
        [CashPrinterType(true, 42, 42)]
        [Browsable(true)]
        SRP350IICondense,
        /// <summary>
        /// Pegassino and FeitianF20 continue implicitly as 102 and 103.
        /// </summary>
        [LocalizedDescription("AegasPrinterTypePegassinoDisplay")]
        [CashPrinterType(false, 42, 42)]
        [Browsable(true)]
        PegassinoDisplay = 101,
        [LocalizedDescription("AegasPrinterTypePegassino")]
        [CashPrinterType(true, 42, 42)]
        [Browsable(true)]
        Pegassino,
        [LocalizedDescription("AegasPrinterTypeFeitianF20")]
        [CashPrinterType(true, 32, 32)]
        [Browsable(true)]
        FeitianF20,
        /// <summary>
        /// Numbering restarts at 0 here, so SRP350N is 1. Only SRP350, SRP350N, TMT90 and
        /// SRP350IIDisplay pass the extra empty string and 6 to CashPrinterType.
        /// </summary>
        [LocalizedDescription("AegasPrinterTypeSRP350")]
        [CashPrinterType(true, 42, 42, "", 6)]
        [Browsable(true)]
        SRP350 = 0,
        [LocalizedDescription("AegasPrinterTypeSRP350N")]
        [CashPrinterType(true, 42, 42, "", 6)]
        [Browsable(true)]
        SRP350N,
        [LocalizedDescription("AegasPrinterTypeTMT90")]
        [CashPrinterType(true, 42, 42, "", 6)]
        [Browsable(true)]
        TMT90 = 10,
        [LocalizedDescription("AegasPrinterTypeSRP350IIDisplay")]
        [CashPrinterType(true, 42, 42, "", 6)]
        [Browsable(true)]
        SRP350IIDisplay = 33,
        /// <summary>
        /// UNI32 through UNI48 are numbered explicitly 900 to 904, so inserting a member among them
        /// leaves the others unchanged.
        /// </summary>
        [LocalizedDescription("AegasPrinterTypeUNI32")]
        [CashPrinterType(true, 32, 32)]
        [Browsable(true)]
        UNI32 = 900,
        [LocalizedDescription("AegasPrinterTypeUNI36")]
        [CashPrinterType(true, 36, 36)]
        [Browsable(true)]
        UNI36 =901,
        [LocalizedDescription("AegasPrinterTypeUNI42")]
        [CashPrinterType(true, 42, 42)]
        [Browsable(true)]
        UNI42 = 902,
        [LocalizedDescription("AegasPrinterTypeUNI46")]
        [CashPrinterType(true, 46, 46)]
        [Browsable(true)]
        UNI46 = 903,
        [LocalizedDescription("AegasPrinterTypeUNI48")]
        [CashPrinterType(true, 48, 48)]
        [Browsable(true)]
        UNI48 = 904,
    }



    /// <summary>
    /// AndroidService = 5 is the only member, and Browsable(false) hides it.
    /// </summary>
    public enum CommunicationType
    {
        [Browsable(false)]
        [LocalizedDescription("CashPrinterCommTypeAndroidUSB")]
        AndroidService = 5
    }

}
