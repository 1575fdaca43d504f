using Galviren.Devices.Aegas.Properties;
using Tools;
using Tools.Text;

namespace Galviren.Devices.Aegas
{
  public partial class Aegas
  {
    /// <summary>
    /// Result of the fiscal memory hardware test. ResultNo is the code reported by the device, and
    /// Message maps it to Slovak text.
    /// </summary>
    private class HWTestResult
    {

      /// <summary>
      /// <c>0</c> - Result was success.<br/>
      /// <c>1</c> - Problem with the hardware device.<br/>
      /// <c>2</c> - MicroSD card is not inserted.<br/>
      /// <c>3</c> - Bad write to the microSD card.<br/>
      /// <c>4</c> - Fiscal memory doesn’t communicate.<br/>
      /// <c>5</c> - No daily closure in fiscal memory.<br/>
      /// <c>6</c> - Duplicate daily closure in fiscal memory.<br/>
      /// <c>7</c> - Wrong order of daily closures in fiscal memory.
      /// </summary>
      public int ResultNo { get; set; }

      /// <summary>
      /// <c>0</c> - Test prebehol OK.<br/>
      /// <c>1</c> - Chyba na danom HW zariadení.<br/>
      /// <c>2</c> - Nezasunutá microSD karta.<br/>
      /// <c>3</c> - Chybný zápis do microSD karty.<br/>
      /// <c>4</c> - Fiskálna pamäť nekomunikuje.<br/>
      /// <c>5</c> - Chýba denná uzávierka vo fiskálnej pamäti.<br/>
      /// <c>6</c> - Rovnaká denná úzavierka vo fiskálnej pamäte.<br/>
      /// <c>7</c> - Zlé poradie denných uzávierok vo fiskálnej pamäti.
      /// </summary>
      public string Message
      {
        get
        {
          // Codes 0 to 7 are known. Any other value, including a negative one, yields the generic
          // message with the number appended, so a new device code never throws.
          int num = ResultNo;
          switch (num)
          {
            case 0:
              return "Test prebehol OK.";
            case 1:
              return "Chyba na danom HW zariadení.";
            case 2:
              return "Nezasunutá microSD karta.";
            case 3:
              return "Chybný zápis do microSD karty.";
            case 4:
              return "Fiskálna pamäť nekomunikuje.";
            case 5:
              return "Chýba denná uzávierka vo fiskálnej pamäti.";
            case 6:
              return "Rovnaká denná úzavierka vo fiskálnej pamäte.";
            case 7:
              return "Zlé poradie denných uzávierok vo fiskálnej pamäti.";
            default:
              return "FM hlási neznými hardvérový problém " + ResultNo.ToString();
          }
        }
      }
    }
  }
}
