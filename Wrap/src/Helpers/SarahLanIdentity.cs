/*
 * Derives a LAN instance identifier from the device ID and a fixed role suffix.
 */
using Sarah;

namespace Wrap.Helpers
{
    public static class SarahLanIdentity
    {
        public const string RoleSuffix = "srh";

        public static string InstanceId
        {
            get
            {
                string deviceId = Wrap.Settings.DeviceID ?? string.Empty;
                // A null or whitespace ID yields "srh" alone; ID "A1" yields "A1-srh".
                return string.IsNullOrWhiteSpace(deviceId)
                    ? RoleSuffix
                    : deviceId + "-" + RoleSuffix;
            }
        }
    }
}
