/*
 * Pairs a VAT identifier with its rate and VatLevel.
 */
using System;

 

namespace Galviren.Devices.Aegas
{
  public partial class Aegas
  {
    private class VatInfo
    {
      public String Ident { get; set; }
      public decimal Vat { get; set; }
      public VatLevel VatLevel { get; set; }
    }
  }
}
