/*
 * Windows code page 1250 encoding that Data.ToData uses to turn identifiers and values into bytes.
 */
using System.Text;
using Tools;
using Tools.Text;
using Galviren.Devices.Aegas.Properties;
using Newtonsoft.Json;

namespace Galviren.Devices.Aegas
{
  public partial class Aegas
  {
    internal static System.Text.Encoding encoding = System.Text.Encoding.GetEncoding(1250);
  }
}
