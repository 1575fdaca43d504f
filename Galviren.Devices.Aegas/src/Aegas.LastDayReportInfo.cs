/*
 * Carries the number and time of the last daily report, whether today's report is done, and when
 * the last shift opened.
 */
using System;
using Galviren.Devices.Aegas.Properties;
using Tools;
using Tools.Text;

namespace Galviren.Devices.Aegas
{
  public partial class Aegas
  {
    private class LastDayReportInfo
    {
      public int LastDayReportNo { get; set; }
      public DateTime LastDayReportDateTime { get; set; }
      public bool CurrentDayReportDone { get; set; }
      public DateTime LastShiftOpenDate { get; set; }
    }
  }
}
