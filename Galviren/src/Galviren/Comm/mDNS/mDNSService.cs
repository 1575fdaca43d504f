/*
 * Advertises this Sarah instance on the local network through multicast DNS and reports other
 * instances of the same app. The Discovery property creates one MulticastService and
 * ServiceDiscovery pair on the first Publish or Browse and starts it then. Publish advertises a
 * _sarah._tcp profile with app, https and codes TXT properties. Browse sends a query, and replies
 * arrive through Discovery_ServiceInstanceDiscovered. That handler drops this instance and other
 * apps, then raises ServerFound. Dispose withdraws the advertisement and stops the multicast
 * service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Makaretu.Dns;
using Sarah;

namespace Galviren.Comm.mDNS
{
    /// <summary>
    /// A Sarah server found on the LAN.
    /// </summary>
    public class LanServerFoundEventArgs : EventArgs
    {
        public string InstanceId { get; set; }
        public string Host { get; set; }
        public int Port { get; set; }
        public bool UseHttps { get; set; }
        /// <summary>
        /// Defaults to empty, so handlers can enumerate it even when the TXT record has no codes.
        /// </summary>
        public IEnumerable<string> Codes { get; set; } = Enumerable.Empty<string>();
    }

    /// <summary>
    /// Publishes the Sarah HTTP server in mDNS (service _sarah._tcp, TXT: app ident, https, device codes)
    /// and browses the LAN for other Sarah servers.
    /// </summary>
    public class mDNSService : IDisposable
    {
        public const string ServiceName = "_sarah._tcp";

        private readonly string instanceId;
        private readonly Func<string> appIdent;
        private readonly Func<object> platformContext;
        private MulticastService mdns;
        private ServiceDiscovery discovery;
        private ServiceProfile profile;

        public mDNSService(string instanceId, Func<string> appIdent, Func<object> platformContext)
        {
            this.instanceId = instanceId;
            this.appIdent = appIdent;
            this.platformContext = platformContext;
        }

        public event EventHandler<LanServerFoundEventArgs> ServerFound;

        private ServiceDiscovery Discovery
        {
            get
            {
                // The handler is attached before Start, so replies to the first query are seen.
                if (discovery == null)
                {
                    mdns = new MulticastService();
                    discovery = new ServiceDiscovery(mdns);
                    discovery.ServiceInstanceDiscovered += Discovery_ServiceInstanceDiscovered;
                    mdns.Start();
                }
                return discovery;
            }
        }

        public void Publish(ushort port, bool https, IEnumerable<string> codes)
        {
            // Each Publish replaces the stored profile, and only the last one is unadvertised by
            // Dispose.
            profile = new ServiceProfile(instanceId, ServiceName, port);
            profile.AddProperty("app", appIdent?.Invoke() ?? "");
            profile.AddProperty("https", https ? "1" : "0");
            // Codes are comma-joined, e.g. {"A1","B2"} gives "A1,B2"; null codes give "".
            profile.AddProperty("codes", string.Join(",", codes ?? Enumerable.Empty<string>()));
            // Advertise makes the service answer queries for the profile, and Announce sends it
            // out unasked so listeners learn of it at once.
            Discovery.Advertise(profile);
            Discovery.Announce(profile);
            GlobalSarah.HandleMessage(System.Diagnostics.TraceEventType.Information, string.Format("mDNS: {0} published on port {1}", instanceId, port));
        }

        public void Browse()
        {
            // Results arrive later and asynchronously through the discovery event, not as a return
            // value.
            Discovery.QueryServiceInstances(ServiceName);
        }

        private void Discovery_ServiceInstanceDiscovered(object sender, ServiceInstanceDiscoveryEventArgs e)
        {
            // Skips this process's own advertisement by comparing the instance label with
            // instanceId.
            if (e.ServiceInstanceName.Labels.FirstOrDefault() == instanceId)
                return;
            // SRV, A and TXT records may come in either the answer or the additional section, so
            // both are searched.
            var records = e.Message.Answers.Concat(e.Message.AdditionalRecords).ToList();
            var srv = records.OfType<SRVRecord>().FirstOrDefault();
            var address = records.OfType<ARecord>().FirstOrDefault();
            // Instances without an SRV record or an IPv4 A record are ignored.
            if (srv == null || address == null)
                return;
            // Each TXT string is split at its first '=': "codes=A1,B2" gives codes → "A1,B2", and
            // "x=a=b" gives x → "a=b". Strings without '=' are dropped, and for a duplicate key
            // the first value wins.
            var txt = records.OfType<TXTRecord>().SelectMany(t => t.Strings)
                .Select(s => s.Split(new[] { '=' }, 2)).Where(p => p.Length == 2).GroupBy(p => p[0]).ToDictionary(g => g.Key, g => g.First()[1]);
            // An instance of a different app is skipped, but one with no app property is still
            // reported.
            if (txt.TryGetValue("app", out var app) && !string.Equals(app, appIdent?.Invoke(), StringComparison.OrdinalIgnoreCase))
                return;
            ServerFound?.Invoke(this, new LanServerFoundEventArgs
            {
                InstanceId = e.ServiceInstanceName.Labels.FirstOrDefault(),
                Host = address.Address.ToString(),
                Port = srv.Port,
                UseHttps = txt.TryGetValue("https", out var https) && https == "1",
                Codes = txt.TryGetValue("codes", out var codes) ? codes.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries) : Enumerable.Empty<string>()
            });
        }

        public void Dispose()
        {
            // Nothing to release if neither Publish nor Browse ever created the discovery.
            if (discovery != null)
            {
                if (profile != null)
                    discovery.Unadvertise(profile);
                discovery.Dispose();
                mdns.Stop();
                // Cleared so a later Publish or Browse would build and start a new pair.
                discovery = null;
            }
        }
    }

    public class Factory
    {
        /// <summary>
        /// mDNS needs no plug-in event: the host hands the server manager its mDNSService factory (SetPublishService).
        /// </summary>
        public static void Init()
        {
        }
    }
}
