using Tools;
using Galviren.Devices.Aegas.Properties;

 

namespace Galviren.Devices.Aegas
{
  public partial class Aegas
  {
    /// <summary>
    /// Status flags read from the device. StatusS and TestModeOn follow the codes listed in the
    /// comments on those properties.
    /// </summary>
    private class DeviceStatus
    {
      public bool SDCardIncorrect { get; set; }
      public bool PrintrBusy { get; set; }
      public bool PCDisconnected { get; set; }
      /// <summary>
      /// 1 = v sekvencii nevytlačený posledný riadok účtenky<br />
      /// 0 = všetky ostatné prípady<br />
      /// </summary>
      public int? LastLineInCurrencSale { get; set; }
      /// <summary>
      /// 1 – Prihlásený do servisu (mod)<br />
      ///2 – Zablokovaná UNICC_HW_KEY<br />
      ///3 – Service stlačil na štartovacej obrazovke<br />
      ///4 – UNICC_STAT_BLOCK_KASA – pokazená fiskálna pamäť<br />
      ///5 – UNICC_STAT_OBLAST_VYPNUTA<br />
      ///6 – UNICC_STAT_LICENCIA<br />
      ///7 – UNICC_STAT_C_INITIALIZATION<br />
      ///8 – UNICC_STAT_BLOCK_KASA_NAPLNENA<br />
      ///9 – UNICC_STAT_BLOCK_KASA_POCHYBNOST<br />
      ///10 – UNICC_STAT_BLOCK_KASA_KVST<br />
      ///11 – UNICC_STAT_BLOCK_KASA_COMM<br />
      ///12 – UNICC_STAT_BLOCK_IDLE<br />
      ///13 – UNICC_STAT_BLOCK_REB<br />
      ///14 – UNICC_STAT_BLOCK_KASA_TLAC<br />
      ///15 – UNICC_STAT_BLOCK_KASA_DATUM<br />
      ///16 – UNICC_STAT_BLOCK_KASA_EET – pri overfloe EET navys nez n-15 volanie<br />
      ///17 – UNICC_STAT_BLOCK_KASA_EET_CERT – vyexpirovaný certifikát EET<br />
      ///18 – UNICC_STAT_BLOCK_KC<br />
      ///19 – UNICC_STAT_BLOCK_KASA_DIC<br />
      ///20 – UNICC_STAT_BLOCK_KASA_SKP<br />
      ///21 – UNICC_STAT_BLOCK_KASA_TLACAR<br />
      ///22 – UNICC_STAT_BLOCK_KASA_TECHNOLOG<br />
      ///23 – UNICC_STAT_BLOCK_ESS_NOT_OK<br />
      ///24 – UNICC_STAT_BLOCK_SKS_NOT_OK<br />
      ///25 – UNICC_STAT_BLOCK_KASA_COM_NOT_OK<br />
      ///26 – UNICC_STAT_BLOCK_KASA_EET_CHART – pri overfloe grafu EET navys nez n-2 volanie pre started-subject<br />
      ///27 – UNICC_STAT_BLOCK_RESTART_REQ<br />
      /// </summary>
      public int StatusS { get; set; }
      /// <summary>
      ///  UNICC_STAT_TEST_MODE = 0x40000000,<br />
      ///  priznak testovacieho modu
      /// </summary>
      public bool TestModeOn { get; set; }

      public string FirmwareVersion { get; set; }

      public override string ToString()
      {
        return $"Stav zariadenia: {(StatusS == 1 ? "prihlásený do servisu" : StatusS.ToString())}{(TestModeOn ? ", testovací mód" : "")}";
      }
    }
  }
}
