using Sarah;

namespace Galviren
{
    /// <summary>
    /// Driver of an output device.
    /// </summary>
    public interface IOutputDriver
    {
        DeviceType DeviceType { get; }
        string MyDeviceName { get; }
        bool PortOpen { get; }
    }

    /// <summary>
    /// Cash register printer: bills, drawer, font sample.
    /// </summary>
    public interface ICash
    {
        bool SendBill(Bill bill);
        bool OpenCashDrawer();
        void PrintTextFormats();
    }

    /// <summary>
    /// Cash register with eKasa (Slovak fiscal system).
    /// </summary>
    public interface ICashEKasa
    {
    }

    public interface ICustomerDisplay
    {
    }

    /// <summary>
    /// eKasa register whose location can be registered.
    /// </summary>
    public interface IEKasaRegisterLocation
    {
        /// <summary>
        /// Registers the location in the register; an error is thrown (MessageException).
        /// </summary>
        void SetLocation(EKasaLocation location);
    }

    /// <summary>
    /// Card payment terminal.
    /// </summary>
    public interface ITerminal
    {
        PayData PayExecute(PayData payData);
        DayReportInfo PayDayReport(bool onlySubTotal);
        bool PayLinkTest();
    }

    public interface ITerminalPrintCopyLast
    {
        bool PayPrintCopyLast();
    }

    /// <summary>
    /// A device that opens a cash drawer for another device.
    /// </summary>
    public interface ICashDrawer
    {
        bool ExtOpenCashDrawer();
    }

    /// <summary>
    /// A device that hands whole jobs on (to another Sarah server).
    /// </summary>
    public interface IJobForwarder
    {
        AnswerCollection JobExecute(JobData jobData);
    }
}
