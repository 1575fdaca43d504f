/*
 * Pairs a discount amount with the VAT details it applies to, and hides the class from COM.
 */
using System.Runtime.InteropServices;

 

namespace Galviren.Devices.Aegas
{
  public partial class Aegas
  {
    [ComVisible(false)]
    private class PegasDiscountItem
    {
      public decimal DiscountCash { get; set; }
      public VatInfo DiscountDph { get; set; }
    }
  }
}
