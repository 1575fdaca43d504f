using Tools;
using Tools.ConvertObjects;
using Tools.Diagnostics;
using Tools.IOObjects;
using Tools.Exception;
using Tools.Devices;
using Tools.Text;
using Sarah.Models.Devices.Cash;
using Galviren.Devices.Aegas.Properties;
using Tools.Math;
using Sarah.Models.Pohoda;
using Sarah.Models;
using Sarah.Models.Devices;

namespace Galviren.Devices.Aegas
{
  public partial class Aegas : IOutputDriver, ICashEKasa, IEKasaRegisterLocation, ITerminal, ITerminalPrintCopyLast
  {

  }
}
