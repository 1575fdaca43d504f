/*
 * Reads the firmware version as a number, falling back to 122 when it is empty or cannot be
 * parsed, and derives feature flags from it.
 */
using System;
using Tools;

namespace Galviren.Devices.Aegas
{
  public partial class Aegas
  {
    private class FirmwareInfo
    {
      public string Version { get; set; }
      public string Version2 { get; set; }
      public string Revision { get; set; }
      public string TextInfo { get; set; }

      public int GetVersionNo
      {
        get
        {
          if (!String.IsNullOrEmpty(this.Version))
          {
            return this.Version.ToInt(122) ?? 122;
          }
          return 122;
        }
      }

      public bool IsNewReturnableContainer
      {
        get
        {
          // True from version 123 upward; IsNewVats below needs 129.
          return (this.GetVersionNo > 122);
        }
      }
      public bool IsNewVats
      {
        get
        {
          return (this.GetVersionNo > 128);
        }
      }
    }
  }
}
