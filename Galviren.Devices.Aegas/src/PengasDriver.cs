/*
 * Declares three device-setting enums whose members name localized description keys resolved
 * through PegasResources.
 */
using Newtonsoft.Json;
using System;

namespace Galviren.Devices.Aegas
{
    /// <summary>
    /// With Flags, eKasaAndPayTerminal = 0x03 equals eKasa | PayTerminal (0x01 | 0x02).
    /// </summary>
    [Flags]
    public enum PegasDeviceMode
    {
        [LocalizedDescription("PegasDeviceModeeKasa", typeof(Properties.PegasResources))]
        eKasa = 0x01,
        [LocalizedDescription("PegasDeviceModePayTerminal", typeof(Properties.PegasResources))]
        PayTerminal = 0x02,
        [LocalizedDescription("PegasDeviceModeeKasaAndPayTerminal", typeof(Properties.PegasResources))]
        eKasaAndPayTerminal = 0x03
    }

    /// <summary>
    /// Режим фискальности чека
    /// </summary>
    public enum PegasSaleMode
    {
        /// <summary>
        /// Values start at 1, so default(PegasSaleMode), which is 0, matches no named member.
        /// </summary>
        [LocalizedDescription("PegasSaleModeFiscal", typeof(Properties.PegasResources))]
        Fiscal = 0x01,
        [LocalizedDescription("PegasSaleModeNoFiscal", typeof(Properties.PegasResources))]
        NoFiscal = 0x02
    }


    /// <summary>
    /// Печать чека для покупателя
    /// </summary>
    public enum PtcPrintCustomer
    {
        /// <summary>
        /// None = 0 makes it the default value of an uninitialized PtcPrintCustomer.
        /// </summary>
        [LocalizedDescription("PayTermPtcPrintCustomerNone", typeof(Properties.PegasResources))]
        None = 0,
        [LocalizedDescription("PayTermPtcPrintCustomerDevice", typeof(Properties.PegasResources))]
        Device = 1,
        [LocalizedDescription("PayTermPtcPrintCustomerSend", typeof(Properties.PegasResources))]
        Send = 2,
    }
}
