using Tools;
using Tools.Text;
using Galviren.Devices.Aegas.Properties;

namespace Galviren.Devices.Aegas
{
  public partial class Aegas : IOutputDriver, ICashEKasa, IEKasaRegisterLocation, ITerminal, ITerminalPrintCopyLast
  {

  }
}
