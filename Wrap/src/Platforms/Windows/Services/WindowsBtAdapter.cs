using System;
using System.Collections.Generic;
using Wrap.Helpers;

namespace Wrap.Platforms.Windows.Services
{
    /// <summary>
    /// Windows implementacia IBtAdapter - klasicky Bluetooth adapter a sparovane zariadenia.
    /// Tento PC nema Bluetooth: adapter je vypnuty a nema ziadne sparovane zariadenia.
    /// </summary>
    public class WindowsBtAdapter : IBtAdapter
    {
#pragma warning disable CS0067 // stav adaptera sa tu nemeni
        public event EventHandler StateChanged;
#pragma warning restore CS0067

        public bool IsEnabledBTAdapter => false;

        public List<BtDeviceItem> GetBtDeviceItems() => new List<BtDeviceItem>();
    }
}
