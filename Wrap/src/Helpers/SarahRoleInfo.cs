/*
 * Counts Sarah devices from the global state and uses the count together with the discovery
 * setting to tell whether this instance only acts as a LAN proxy. Both counters catch any
 * exception, pass it to the global handler and return zero, so a caller sees zero both when there
 * are no devices and when counting failed.
 */
using Sarah;
using DeviceType = Sarah.DeviceType;

namespace Wrap.Helpers
{
    internal static class SarahRoleInfo
    {
        public static int CountStaticDevices()
        {
            try
            {
                var list = GlobalSarah.Config?.ConfigDevices;
                if (list == null)
                {
                    return 0;
                }

                // Null entries are skipped, and only entries whose Dynamic flag is false are
                // counted as static.
                return list
                    .Where(d => d != null && !d.Dynamic)
                    .ToList()
                    .Count();
            }
            catch (Exception ex)
            {
                GlobalSarah.HandleException(ex);
                return 0;
            }
        }

        public static int CountLanProxyDevices()
        {
            try
            {
                // Returns zero until the output devices are loaded.
                if (!GlobalSarah.IsOutputDevicesLoaded)
                {
                    return 0;
                }

                var list = GlobalSarah.OutputDevices;
                if (list == null)
                {
                    return 0;
                }

                // Only dynamic devices of the SarahClient type are counted, and entries without a
                // config device are skipped.
                return list
                    .Where(d =>
                        d?.ConfigDevice != null &&
                        d.ConfigDevice.Dynamic &&
                        d.ConfigDevice.DeviceType == DeviceType.SarahClient)
                    .ToList()
                    .Count();
            }
            catch (Exception ex)
            {
                GlobalSarah.HandleException(ex);
                return 0;
            }
        }

        public static bool IsDiscoveryEnabled => Wrap.Settings.Sarah.DiscoveryServer;

        /// <summary>
        /// True when discovery is on and no static device exists; CountStaticDevices runs again on
        /// every read.
        /// </summary>
        public static bool IsLanProxyOnly => IsDiscoveryEnabled && CountStaticDevices() == 0;
    }
}
