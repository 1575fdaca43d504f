/*
 * Parameterless overload that runs PayLinkTest with its flag set to false.
 */
using Tools;
using Tools.Text;
using Galviren.Devices.Aegas.Properties;

namespace Galviren.Devices.Aegas
{
  public partial class Aegas
  {
    public bool PayLinkTest()
    {
      return PayLinkTest(false);
    }
  }
}
