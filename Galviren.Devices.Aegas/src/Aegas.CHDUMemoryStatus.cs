/*
 * Holds what the device reports about its CHDU storage, plus the capacity and remaining space of
 * drives C, D and E. It reduces the drive figures to one free-space percentage, taken from the
 * fullest drive.
 */
using System;
using System.Linq;
using Tools;

namespace Galviren.Devices.Aegas
{
  public partial class Aegas
  {
    private class CHDUMemoryStatus
    {
      public string NameChdu { get; set; }
      public string VersionChdu { get; set; }
      public int LastTransactionNumber { get; set; }
      public decimal StorageSize { get; set; }   //memory sector   [n]
      public int SectorSize { get; set; }

      public decimal CapacityCDrive { get; set; }  // C:/  [MB]
      public decimal RestCapacityCDrive { get; set; }

      public decimal CapacityDDrive { get; set; } // D:/  [MB]
      public decimal RestCapacityDDrive { get; set; }

      public decimal CapacityEDrive { get; set; } // E:/  [MB]
      public decimal RestCapacityEDrive { get; set; }

      /// <summary>
      /// Fractions are cut off by the int cast, so 29.9 percent reads as 29.
      /// </summary>
      public int FreeSpacePercentage
      {
        get
        {
          // A total value of 0 counts as 100% free, which also avoids dividing by zero.
          // Example: 30 of 120 MB free gives 25.
          int C = this.CapacityCDrive == decimal.Zero ? 100 : (int)((this.RestCapacityCDrive / this.CapacityCDrive) * (decimal)100);
          int D = this.CapacityDDrive == decimal.Zero ? 100 : (int)((this.RestCapacityDDrive / this.CapacityDDrive) * (decimal)100);
          int E = this.CapacityEDrive == decimal.Zero ? 100 : (int)((this.RestCapacityEDrive / this.CapacityEDrive) * (decimal)100);

          // The smallest value wins: C at 25, D at 100 (no capacity) and E at 60 give 25.
          int all = Math.Min(C, Math.Min(D, E));

          // A remainder larger than its capacity would give more than 100, so the result is
          // capped.
          if (all > 100) { return 100; }
          return all;
        }
      }
    }
  }
}
