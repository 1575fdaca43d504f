/*
 * Looks up localized texts by name in the resource set "Sarah.Properties.Resources" embedded in
 * this assembly. Each text property passes its own name to Get, which asks the shared
 * ResourceManager for it in Culture. A name with no entry gives null.
 */
using System.Globalization;
using System.Resources;

namespace Sarah.Properties
{
    /// <summary>
    /// Texts of the Sarah core (Resources.resx). Galviren.Properties.Resources is the same class under its second name.
    /// </summary>
    public class Resources
    {
        /// <summary>
        /// All members are static, so outside code has no reason to create an instance.
        /// </summary>
        protected Resources()
        {
        }

        public static ResourceManager ResourceManager { get; } = new ResourceManager("Sarah.Properties.Resources", typeof(Resources).Assembly);

        /// <summary>
        /// While this is null, GetString uses the thread's current UI culture.
        /// </summary>
        public static CultureInfo Culture { get; set; }

        private static string Get(string name) => ResourceManager.GetString(name, Culture);

        public static string MSS_Connecting => Get(nameof(MSS_Connecting));
        public static string MSS_Reconnecting => Get(nameof(MSS_Reconnecting));
        public static string MSS_ServerStopped => Get(nameof(MSS_ServerStopped));
        public static string MSS_NewRegistration => Get(nameof(MSS_NewRegistration));
        public static string MSS_ActionInProgress => Get(nameof(MSS_ActionInProgress));
        public static string MSS_ConnectionFailed2 => Get(nameof(MSS_ConnectionFailed2));
        public static string MSS_ReconnectingFailed => Get(nameof(MSS_ReconnectingFailed));
    }
}
