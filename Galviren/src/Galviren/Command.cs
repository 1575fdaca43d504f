/*
 * Declares the commands a job can ask of a device and the operations a device config answers
 * through IsPossible. Both enums use default numbering from zero in declaration order. Inserting a
 * member in the middle therefore shifts the value of every member after it, which matters wherever
 * these values are stored or sent as numbers.
 */
namespace Galviren
{
    /// <summary>
    /// Commands a job can ask of a device.
    /// </summary>
    public enum Command
    {
        PrintBill,
        OpenDrawer,
        PrintTextFormats,
        Pay,
        PayDayReport,
        PayLinkTest,
        PayPrintCopyLast,
        GetStatusFee,
        PrintWorksDJ,
        PrintWorksWaitingSystemScreen,
        DisplayOrderState,
        DisplayWaitingSystemScreenWithText,
        ChangeClientAppFromIsActiveToSecondaryApp,
    }

    /// <summary>
    /// Operations a device config says it can do (IConfigDevice.IsPossible).
    /// </summary>
    public enum Operation
    {
        OnlyPayTerminalStatus,
        FiscalPrintFullData,
        FiscalPrintTaxFree,
        InitDocumentFiscal,
        ReportZWithDaily,
        ReportZ,
        ReportPerladenyDaily,
        ReportPerladeny,
        JournalPrint,
        JournalText,
        AddText,
        AddCachePayment,
        OpenDrawer,
        DisplayVersion,
        DisplayTimeDate,
        DisplayMessage,
        DisplayClear,
        CancelDoc,
        DisplayWeight,
        Card35,
        PayTermStatus,
        Card322,
        ReportPayTerminal,
        ReportLastPayTerminal,
        ConnectTest,
    }
}
