/*
 * Decides from the stored Sarah settings and the active tenant whether the Sarah server may
 * auto-start and whether cloud device authorization applies. It also returns log text explaining
 * why a step is skipped or blocked. Any tenant qualifies through HTTP, discovery, or the Fregy
 * channel with a non-blank destination group, and a non-local tenant can also qualify through a
 * non-empty ServiceURL.
 */
using Wrap.Services;

namespace Wrap.Helpers
{
    // Is the Sarah server even configured before we try to host it?
    public static class SarahStartupGate
    {
        /// <summary>
        /// When there is no current registry the tenant counts as not local, so the cloud rules
        /// apply.
        /// </summary>
        public static bool IsLocalTenant =>
            TenantRegistry.Current?.IsActiveTenantLocal == true;

        // HTTP server, LAN discovery, cloud channel with an assigned code,
        // or (cloud tenant only) a service URL.
        public static bool HasAnyServerConfigured =>
            Wrap.Settings.Sarah.HttpServer ||
            Wrap.Settings.Sarah.DiscoveryServer ||
            (Wrap.Settings.Sarah.FregyServer && !string.IsNullOrWhiteSpace(Wrap.Settings.Sarah.FregyDestinationGroup)) ||
            (!IsLocalTenant && !string.IsNullOrEmpty(Wrap.Settings.Sarah.ServiceURL));

        // Cloud device authorization is needed only for a cloud tenant with the SignalR connection.
        public static bool RequiresCloudDeviceAuth =>
            !IsLocalTenant && Wrap.Settings.Sarah.SignalRServer;

        /// <summary>
        /// Returns null exactly when RequiresCloudDeviceAuth is true, and a reason text otherwise.
        /// </summary>
        public static string DescribeDeviceAuthSkipReason()
        {
            if (IsLocalTenant) return "lokalna prevadzka (bez cloudu)";
            if (!Wrap.Settings.Sarah.SignalRServer)
                return "cloudova prevadzka bez SignalR pripojenia na cloud (Settings.Sarah.SignalRServer = false) — bezi len lokalny HTTP server / vyhladavanie v LAN / cloud kanal na lorviTo Predajca (MSS/Fregy), device token sa nepouzije";
            return null;
        }

        /// <summary>
        /// Auto-start needs both the AutoStart flag and at least one server that
        /// HasAnyServerConfigured accepts.
        /// </summary>
        public static bool CanAutoStart() => Wrap.Settings.Sarah.AutoStart && HasAnyServerConfigured;

        /// <summary>
        /// Never returns null. The text assumes CanAutoStart is false, so when AutoStart is on the
        /// tenant-specific reason is returned even if a server is configured.
        /// </summary>
        public static string DescribeBlockedReason()
        {
            if (!Wrap.Settings.Sarah.AutoStart)
            {
                return "AutoStart je vypnuty";
            }
            if (IsLocalTenant)
            {
                return "lokalna prevadzka nema zapnuty HTTP server (Settings.Sarah.HttpServer), vyhladavanie v LAN (Settings.Sarah.DiscoveryServer) ani cloud kanal na lorviTo Predajca s pridelenym kodom (Settings.Sarah.FregyServer / FregyDestinationGroup)";
            }
            return "cloudova prevadzka nema zapnuty HTTP server (Settings.Sarah.HttpServer), vyhladavanie v LAN (Settings.Sarah.DiscoveryServer), cloud kanal na lorviTo Predajca s pridelenym kodom (Settings.Sarah.FregyServer / FregyDestinationGroup), ani nastaveny ServiceURL (zariadenie sa este neprihlasilo do cloudu, alebo migracia nastaveni po aktualizacii este nedobehla — viď ProfileSettingsMigration)";
        }
    }
}
