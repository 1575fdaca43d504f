/*
 * Declares an empty class whose parameterless constructor does nothing and holds no state.
 */
using Microsoft.Extensions.DependencyInjection;
using Plugin.BLE.Abstractions.Contracts;
using Sarah;
using Galviren.Comm.Mss;
using Wrap.ViewModels;

namespace Wrap.Helpers
{
    public class SarahUSBDeviceTable
    {
        public SarahUSBDeviceTable()
        {
        }
    }
}
