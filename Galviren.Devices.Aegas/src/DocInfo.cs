/*
 * Holds a document's number, day number, date, OKP and UID.
 */
using System;

namespace Galviren.Devices.Aegas
{
  public partial class Aegas
  {
    private class DocInfo
    {
      public int No { get; set; }
      public int DayNo { get; set; }
      public DateTime Day { get; set; }
      public String OKP { get; set; }
      public String UID { get; set; }
    }
  }
}
