/*
 * Holds the PPEKK state string reported by the device, a connection flag and an optional date. It
 * turns the state into an error check and a Slovak description for display.
 */
using System;
using Tools;

 

namespace Galviren.Devices.Aegas
{
  public partial class Aegas
  {
    private class CHDUStatus
    {
      public string StatePPEKK { get; set; }

      public bool Connected;

      public DateTime? DateInfo { get; set; }

      /// <summary>
      /// Only states beginning with READY or NEAR_TO_END_ALERT count as healthy, so
      /// NEAR_TO_END_ALERT_CHDU passes while every END_ALERT_ state is an error. StatePPEKK must
      /// not be null here, because it is used without the empty check that ToString makes.
      /// </summary>
      public bool IsError()
      {
        return !(StatePPEKK.StartsWith("READY") ||
                 StatePPEKK.StartsWith("NEAR_TO_END_ALERT"));
      }


      /// <summary>
      /// Matches the whole state text exactly; the alert states append DateInfo, which adds nothing
      /// when it is null.
      /// </summary>
      public override string ToString()
      {
        if (String.IsNullOrEmpty(StatePPEKK))
        {
          return "Nebol načítaný";
        }
        else if (StatePPEKK == "READY")
        {
          return "Pripravený (READY)";
        }
        else if (StatePPEKK == "NOT_INITIALIZED_IDENTITY")
        {
          return "Neboli nahraté identifikačné údaje (NOT_INITIALIZED_IDENTITY)";
        }
        else if (StatePPEKK == "NOT_INITIALIZED_AUTHENTICATION")
        {
          return "Neboli nahraté autentifikačné údaje(NOT_INITIALIZED_AUTHENTICATION)";
        }
        else if (StatePPEKK == "CHDU_PPEKK_MISMATCH")
        {
          return "Nesúlad medzi PPEKK a CHDU(CHDU_PPEKK_MISMATCH)";
        }
        else if (StatePPEKK == "EMPTY_CHDU")
        {
          return "CHDU je prázdne (EMPTY_CHDU)";
        }
        else if (StatePPEKK == "CHDU_NOT_READY")
        {
          return "CHDU nie je pripravené (CHDU_NOT_READY)";
        }
        else if (StatePPEKK == "NEAR_TO_END_ALERT_CHDU")
        {
          return "CHDU je menej ako 5% ostávajúcej kapacity (NEAR_TO_END_ALERT) " + DateInfo;
        }
        else if (StatePPEKK == "END_ALERT_CHDU")
        {
          return "CHDU je nutná výmena (END_ALERT) " + DateInfo;
        }
        else if (StatePPEKK == "END_ALERT_EXP")
        {
          return "Nutné kontaktovať výrobcu / podporu (END_ALERT_EXP) " + DateInfo;
        }
        else if (StatePPEKK == "END_ALERT_AUTH")
        {
          return "Autentifikačné údaje / certifikát končí platnosť (END_ALERT_AUTH) " + DateInfo;
        }
        else if (!String.IsNullOrEmpty(StatePPEKK))
        {
          // Any other non-empty state is shown with its raw value inside the text.
          return $"Neznámy stav ({StatePPEKK})";
        }
        return "Neznámy stav ( UNKNOW )";
      }

    }
  }
}
