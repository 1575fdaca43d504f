/*
 * Describes a payment type by number, name, rounding type and overpay flag, and classifies it into
 * a MediumOfPayment by matching fragments of its name.
 */
using System;
using System.Linq;
using Tools;
using Tools.Text;

 

namespace Galviren.Devices.Aegas
{
  public partial class Aegas
  {
    private class PaymentItem
    {
      public int PaymentNo { get; set; }
      public string Name { get; set; }
      public int RoundType { get; set; }
      public bool Owerpay { get; set; }

      /// <summary>
      /// Cache for MediumTye; null until the first read.
      /// </summary>
      private MediumOfPayment? mediumType = null;
      public MediumOfPayment MediumTye
      {
        get
        {
          // The type is worked out once, so changing Name after the first read does not change the
          // result.
          if (mediumType == null)
          {
            mediumType = MediumOfPayment.NotDefined;
            // The name is lower-cased and passed through ConvertNationalToBasic, so the fragments
            // below are written without national characters.
            var ret = this.Name.ToLowerOrEmpty();
            ret = ret.ConvertNationalToBasic();

            if (String.IsNullOrEmpty(this.Name) || ret.Contains("platidlo"))
            {
              mediumType = MediumOfPayment.NotDefined;
            }
            else if (ret.Contains("karta") || (ret.Contains("kredit") && !ret.Contains("vlkredit")) || ret.Contains("debet") || ret.Contains("bank") || ret.Contains("term"))
            {
              mediumType = MediumOfPayment.Card;
            }
            else if (ret.Contains("vlkredit") || ret.Contains("vlucet") || ret.Contains("credit") || ret.Contains("klub"))
            {
              mediumType = MediumOfPayment.BonusCard;
            }
            else if (ret.Contains("sek"))
            {
              mediumType = MediumOfPayment.GiftPackage;
            }
            else if (ret.Contains("stra"))
            {
              mediumType = MediumOfPayment.FreeFormat;
            }
            else if (ret.Contains("splatk"))
            {
              mediumType = MediumOfPayment.GiftCard;
            }
            else if (ret.Contains("vrat"))
            {
              mediumType = MediumOfPayment.Card;
            }
            else if (ret.Contains("hotov"))
            {
              mediumType = MediumOfPayment.Cash;
            }
            else if (ret.Contains("zahr"))
            {
              mediumType = MediumOfPayment.BonusCard;
            }
            else
            {
              mediumType = MediumOfPayment.Cash;
            }
          }
          return mediumType.Value;
        }
      }
    }
  }
}
