using Tools;
using Tools.Diagnostics;
using Tools.Text;
using Tools.Devices;
using Galviren.Devices.Aegas.Properties;
using Sarah.Models;
using Sarah.Models.Devices.Cash;

namespace Galviren.Devices.Aegas
{
  public partial class Aegas
  {
    /// <summary>
    /// Parameterless entry point that always passes false to the overload taking a flag.
    /// </summary>
    public bool PayLinkTest()
    {
      return PayLinkTest(false);
    }
  }
}
