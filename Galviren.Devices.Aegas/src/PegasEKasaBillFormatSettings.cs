
/*
 * Supplies bill-formatting settings to the bill layout code. Most options are read from the
 * driver's Config on each access, so later config changes show up without rebuilding this object.
 * The only computed value is the usable line width for a font, which is one character narrower in
 * fiscal mode.
 */
namespace Galviren.Devices.Aegas
{
  /// <summary>
  /// Nastavenia formatu dokladu pre eKasa
  /// </summary>
  internal class PegasEKasaBillFormatSettings : Bill.IBillFormatSettings
  {
    Aegas driver;

    /// <summary>
    /// Fixed at construction; decides whether one character is taken off each line width.
    /// </summary>
    bool isFiscalMode;

    public TotalDesc TotalInfo { get; set; }

    public PegasEKasaBillFormatSettings(Aegas driver, bool isFiscalMode, TotalDesc totalInfo)
    {
      this.driver = driver;
      this.isFiscalMode = isFiscalMode;

      TotalInfo = totalInfo;
    }


    /// <summary>
    /// Zisti dlzku reazca pre dany typ parametra 
    /// </summary>
    /// <param name="fa"></param>
    /// <returns></returns>
    public int GetLineLength(FontAttribute fa)
    {
      // A null font is treated as FontAttribute.None.
      if (fa == null) fa = FontAttribute.None;
      var font = fa.Clone() as FontAttribute;
      // Working on a clone leaves the caller's attribute unchanged while double height and the
      // alternative font type are cleared, so those two flags do not affect the width.
      font.DoubleHeight = false;
      font.AlternativeFontType = false;
      // Example: with NormalLineLength 48, fiscal mode passes 47 and non-fiscal mode passes 48;
      // AltLineLength is reduced the same way.
      return FontAttribute.GetLineLength(font, driver.NormalLineLength - ((isFiscalMode) ? 1 : 0), driver.AltLineLength - ((isFiscalMode) ? 1 : 0), false);
    }

    public bool SendDiscount { get { return driver.Config.SendDiscountItem; } }

    public bool SendDiscountAsText { get { return driver.Config.SendDiscountItemAsText; } }

    public string DiscountItemText { get { return driver.Config.DiscountText; } }

    public bool DiscountShowPercentage { get { return driver.Config.DiscountShowPercentage; } }

    public bool PrintCode { get { return driver.Config.PrintCodeGoods; } }

    public bool PrintCodeAlone { get { return driver.Config.PrintCodeAlone; } }

    public string AdditionalNonFiscalBanner { get { return driver.Config.NonFiscalDocumentBanner; } }

    public string AdditionalNonFiscalFooter { get { return driver.Config.NonFiscalDocumentFoot; } }
  }
}
