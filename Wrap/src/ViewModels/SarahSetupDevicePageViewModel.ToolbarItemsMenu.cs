/*
 * Defines a set of combinable bit flags nested inside the view model class.
 */
using System;

namespace Wrap.ViewModels;

    public partial class SarahSetupDevicePageViewModel : BaseViewModel
    {
        /// <summary>
        /// Each member is a distinct power of two, so values combine with bitwise OR; for example,
        /// Usb | Ble gives 5.
        /// </summary>
        [Flags]
        public enum ToolbarItemsMenu
        {
            None = 0,
            Usb = 1,
            Bt = 2,
            Ble = 4,
            ImportCertEKasa = 8,
            ImportAuthEKasa = 16,
            Serial = 32
        }
    }
