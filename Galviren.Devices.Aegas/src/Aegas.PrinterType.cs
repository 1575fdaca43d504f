/*
 * Wraps a printer type with its CashPrinterTypeAttribute properties and can override the normal
 * font line length.
 */
using System;

namespace Galviren.Devices.Aegas
{
  public partial class Aegas
  {
    internal class PrinterType
    {
      private CashPrinterTypeAttribute props = null;
      private readonly CashPrinterTypeAttribute defPrinter = GlobalSarah.GetAtt<CashPrinterTypeAttribute>(AegasPrinterType.None);


      public PrinterType(AegasPrinterType type, int? normalFontLineLength = null)
      {
        this.Type = type;

        // A null, zero or negative length leaves the attribute's own FontALineLength unchanged.
        if (normalFontLineLength != null && normalFontLineLength.Value > 0)
        {
          this.Props.FontALineLength = normalFontLineLength.Value;
        }
      }



      public AegasPrinterType Type { get; }

      public CashPrinterTypeAttribute Props
      {
        get
        {
          // A stored props value takes precedence. Otherwise the attribute is looked up for Type,
          // with the None printer's attribute as the fallback.
          if (this.props != null)
          {
            return this.props;
          }
          return GlobalSarah.GetAtt<CashPrinterTypeAttribute>(this.Type, this.defPrinter);
        }
        private set
        {
          this.props = value;
        }
      }
    }
  }
}
