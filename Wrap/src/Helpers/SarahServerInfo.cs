/*
 * Summarizes the configured Sarah servers for display and lists the URLs where the HTTP server can
 * be reached. GetSarahServerInfo reads GlobalSarah.Config and joins one localized name for each
 * enabled server. It then picks a single detail by priority and, in combined setups, appends the
 * discovery count or the HTTP endpoints. GetHttpEndpoints puts the localhost URL first and adds
 * LAN URLs from GetLanIpAddresses only when the LAN listener is configured. Failures go to
 * GlobalSarah.HandleException and produce empty values instead of throwing.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Sarah;
using Wrap.Properties;

namespace Wrap.Helpers
{
    internal class SarahServerInfo
    {
        /// <summary>
        /// Localhost endpoints use this port and LAN endpoints use the next one, and both are built
        /// into the URLs by GetHttpEndpoints.
        /// </summary>
        public const int HttpLocalhostPort = 21210;
        public const int HttpLanPort = 21209;

        /// <summary>
        /// Returns (server names, detail label, detail text, short version), and a null config or
        /// any exception gives four empty strings.
        /// </summary>
        public static (string, string, string, string) GetSarahServerInfo()
        {
            try
            {
                ConfigDriver config = GlobalSarah.Config;
                if (config == null)
                {
                    return (string.Empty, string.Empty, string.Empty, string.Empty);
                }

                var servers = new List<string>();
                if (config.POSServer)
                {
                    // Each resource string falls back to a literal when it is null, so the joined
                    // list holds no null names.
                    servers.Add(AppResources.TCP_IP_Server ?? "TCP/IP");
                }
                if (config.FileServer)
                {
                    servers.Add(AppResources.FileServer ?? "Súbory");
                }
                if (config.FregyServer)
                {
                    servers.Add(AppResources.ConfigForm_CloudServer ?? "Cloud");
                }
                if (config.PomServer)
                {
                    servers.Add(AppResources.ConfigForm_PomServer ?? "POS Mobile");
                }
                if (config.HttpServer)
                {
                    // HTTP gets the LAN label only when mDNS publishing is on and the local label
                    // otherwise. The " (s)" marker is added only in the LAN case with HTTPS, and
                    // the published marker follows it. For example, LAN with HTTPS and publishing
                    // gives the LAN label, " (s)", a space and the published text.
                    string text = (IsLanListenerConfigured(config) ? 
                        (AppResources.ConfigForm_HttpServer ?? "LAN") : 
                        (AppResources.ServerLocalOnly ?? "Lokálne"));
                    text += (IsLanListenerConfigured(config) && config.UseHttps ? " (s)" : string.Empty);
                    if (config.PublishHttpInMDns)
                    {
                        string lanPort = AppResources.ConfigForm_HttpServerPublished;
                        text = text + " " + (lanPort ?? "(p)");
                    }
                    servers.Add(text);
                }
                if (config.DiscoveryServer)
                {
                    servers.Add(AppResources.ConfigForm_DiscoveryServer ?? "Vyhľadávanie LAN");
                }
                // For example, with the fallback names, TCP/IP plus cloud gives "TCP/IP / Cloud",
                // and no enabled server gives an empty string.
                string item = string.Join(" / ", servers);

                string type = string.Empty;
                string info = string.Empty;
                // The first enabled server in the order Pom, Fregy, POS, HTTP, File, Discovery
                // supplies the label and the detail; any later enabled ones are not shown here.
                if (config.PomServer)
                {
                    type = AppResources.PomServer_URL ?? "App";
                    info = Wrap.Settings.Subdomain;
                }
                else if (config.FregyServer)
                {
                    type = AppResources.MMS_FregyCode ?? "Kód";
                    info = config.FregyDestinationGroup ?? string.Empty;
                }
                else if (config.POSServer)
                {
                    type = AppResources.MainForm_Port ?? "Port";
                    info = config.POSServerPort.ToString();
                }
                else if (config.HttpServer)
                {
                    type = AppResources.ServerAddress ?? "Adresa";
                    info = string.Join(", ", GetHttpEndpoints(config));
                }
                else if (config.FileServer)
                {
                    type = AppResources.WorkingDir ?? "Adresár";
                    info = config.WorkingFolderPath ?? string.Empty;
                }
                else if (config.DiscoveryServer)
                {
                    type = AppResources.ConfigForm_DiscoveryServer ?? "Vyhľadávanie LAN";
                    info = string.Format(
                        AppResources.SarahLanProxyFoundServers ?? "Nájdené servery: {0}",
                        SarahRoleInfo.CountLanProxyDevices());
                }

                // Only HTTP server with LAN discovery: surface discovery status in the summary.
                if (config.DiscoveryServer && config.HttpServer && !config.PomServer && !config.FregyServer && !config.POSServer && !config.FileServer)
                {
                    // This is reached only when HTTP and discovery are the only servers. Info then
                    // already holds the HTTP endpoints from the HTTP branch, and the found-server
                    // count is appended after a bullet.
                    string discoveryInfo = string.Format(
                        AppResources.SarahLanProxyFoundServers ?? "Nájdené servery: {0}",
                        SarahRoleInfo.CountLanProxyDevices());
                    info = string.IsNullOrEmpty(info) ? discoveryInfo : info + " • " + discoveryInfo;
                }

                // Here the detail came from Pom, Fregy or POS, so the HTTP endpoints are appended
                // after a bullet. With HTTP plus only File or Discovery, the HTTP branch has
                // already supplied the endpoints.
                if (config.HttpServer && (config.PomServer || config.FregyServer || config.POSServer))
                {
                    string httpEndpoints = string.Join(", ", GetHttpEndpoints(config));
                    if (!string.IsNullOrEmpty(httpEndpoints))
                    {
                        info = string.IsNullOrEmpty(info) ? httpEndpoints : info + " • " + httpEndpoints;
                    }
                }

                string version = GlobalSarah.SarahShortVersion;
                return (item, type, info, version);
            }
            catch (Exception ex)
            {
                GlobalSarah.HandleException(ex);
            }
            return (string.Empty, string.Empty, string.Empty, string.Empty);
        }

        /// <summary>
        /// Decides both the LAN/local label and whether GetHttpEndpoints builds LAN URLs at all.
        /// </summary>
        private static bool IsLanListenerConfigured(ConfigDriver config) =>
            config.HttpServer && config.PublishHttpInMDns;

        public static List<string> GetHttpEndpoints(ConfigDriver config = null)
        {
            var urls = new List<string>();
            try
            {
                // A null argument falls back to the global config, and a null config or one with
                // HTTP off returns an empty list.
                config ??= GlobalSarah.Config;
                if (config == null || !config.HttpServer)
                {
                    return urls;
                }

                urls.Add($"http://127.0.0.1:{HttpLocalhostPort}");

                if (!IsLanListenerConfigured(config))
                {
                    return urls;
                }

                // The HTTPS setting changes only the LAN URLs; the localhost URL stays plain http.
                string scheme = config.UseHttps ? "https" : "http";
                var lanIps = GetLanIpAddresses();
                // With no matching LAN address, the list holds only the localhost URL.
                if (lanIps.Count == 0)
                {
                    return urls;
                }

                foreach (string ip in lanIps)
                {
                    urls.Add($"{scheme}://{ip}:{HttpLanPort}");
                }
            }
            catch (Exception ex)
            {
                GlobalSarah.HandleException(ex);
            }

            return urls;
        }

        private static List<string> GetLanIpAddresses()
        {
            try
            {
                // Keeps IPv4 non-loopback unicast addresses of interfaces that are up, then only
                // those whose text starts with 192.168, 172. or 10. It also removes duplicates
                // shared across interfaces, and a failure returns an empty list.
                return NetworkInterface.GetAllNetworkInterfaces()
                    .Where(ni => ni.OperationalStatus == OperationalStatus.Up)
                    .SelectMany(ni => ni.GetIPProperties().UnicastAddresses)
                    .Where(ip => ip.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(ip.Address))
                    .Select(ip => ip.Address.ToString())
                    .Where(ip => ip.StartsWith("192.168") || ip.StartsWith("172.") || ip.StartsWith("10."))
                    .Distinct()
                    .ToList();
            }
            catch (Exception ex)
            {
                GlobalSarah.HandleException(ex);
                return new List<string>();
            }
        }
    }
}
