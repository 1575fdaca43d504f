namespace Sarah
{
    // Settings shared by the device families (their configs and the Sarah editor).

    public enum UsbDriverType
    {
        None,
        Default,
        API,
        UsbSystemDefined,
        kDriverTypeAndroid,
        Ch340,
        CdcAcm,
        Cp210x,
    }

    /// <summary>
    /// What a fiscal printer's sale sends (and shows on its display).
    /// </summary>
    public enum SaleMode
    {
        Receipt,
        Display_RecName_Price,
    }

    public enum PrinterProtocol
    {
        ESC_POS,
    }

    /// <summary>
    /// Code page the printer's text is converted to.
    /// </summary>
    public enum TextConvertType
    {
        None,
        CZ,
        Windows_CE_852,
    }

    public enum CashPrinterType
    {
        Bixolon,
        TSP100,
        Aeya_Sunmi,
        Rongta_RP58,
        iMinD1_M0_Matrix,
        iMinFalcon1,
        Sunmi_p2,
    }

    /// <summary>
    /// Where the cash drawer hangs: on the printer, or on another device (External).
    /// </summary>
    public enum DrawerConnectorType
    {
        Printer,
        External,
    }

    public enum LogoPosition
    {
        None,
        Header,
        Footer,
    }
}

namespace Galviren.Comm.UsbSerialPort
{
    public enum StopBits
    {
        None,
        One,
        Two,
        OnePointFive,
    }

    public enum Parity
    {
        None,
        Odd,
        Even,
        Mark,
        Space,
    }

    /// <summary>
    /// Serial line speeds; each member's value is its baud rate.
    /// </summary>
    public enum Speed
    {
        Speed1200 = 1200,
        Speed2400 = 2400,
        Speed4800 = 4800,
        Speed9600 = 9600,
        Speed19200 = 19200,
        Speed38400 = 38400,
        Speed57600 = 57600,
        Speed115200 = 115200,
    }
}

namespace Galviren.Devices.PayOnepos.Models
{
    public enum Language
    {
        Czech,
        English,
    }
}
