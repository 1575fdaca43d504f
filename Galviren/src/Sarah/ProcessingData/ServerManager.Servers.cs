/*
 * Drives the server's lifecycle. StartServer builds the output devices from GlobalSarah.Config,
 * asks plug-ins through SarahEvents for one comm server per enabled type, starts each one and then
 * the mDNS publisher; StopServer undoes these steps in reverse. Start, stop and LAN discovery all
 * hold sync, so they never interleave, while the servers list has its own lock so that Servers can
 * copy it from any thread. Every state change is stored in ServerState and raised through
 * SarahEvents. LoadNewConfig is a stop followed by a start, and a server found on the LAN adds a
 * dynamic SarahClient device.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Galviren;
using Galviren.Comm.mDNS;
using Galviren.Devices.ServerService;
using Microsoft.Extensions.Logging;
using State = Sarah.SarahGlobalEvents.StateChange.State;

namespace Sarah.ProcessingData
{
    public partial class ServerManager
    {
        /// <summary>
        /// Static, so SetLogger on any instance replaces the logger for all of them; until it is
        /// set, WriteLogger does nothing.
        /// </summary>
        private static ILogger logger;
        /// <summary>
        /// Held by start, stop and the discovery handler, so device rebuilding and device appending
        /// never run at once.
        /// </summary>
        private readonly object sync = new object();
        /// <summary>
        /// Read or changed only under its own lock; StopServer clears it after disposing each
        /// server.
        /// </summary>
        private readonly List<ICommServer> servers = new List<ICommServer>();
        /// <summary>
        /// Set by the host; without it StartPublish does nothing, so no mDNS publishing or browsing
        /// takes place.
        /// </summary>
        private Func<mDNSService> publishServiceFactory;
        /// <summary>
        /// Live only between StartPublish and StopServer; null otherwise, which makes
        /// RefreshLanDiscovery a no-op.
        /// </summary>
        private mDNSService publishService;

        /// <summary>
        /// A line was written into the server log.
        /// </summary>
        public static event EventHandler LogDataChanged;

        /// <summary>
        /// The last change of the server's state.
        /// </summary>
        public SarahGlobalEvents.StateChange ServerState { get; private set; } = new SarahGlobalEvents.StateChange();

        /// <summary>
        /// The server reports that it runs.
        /// </summary>
        public bool AnyServerIsRunning => ServerState.NewState == State.Running;

        /// <summary>
        /// It runs and each of its comm servers listens.
        /// </summary>
        public bool AllServersAreRunning => AnyServerIsRunning && Servers.All(s => s.IsRunning);

        /// <summary>
        /// A comm server really listens (a socket or a hub connection), whatever the reported state.
        /// </summary>
        public bool IsAnyServerListening => Servers.Any(s => s.IsRunning);

        public IReadOnlyList<ICommServer> Servers
        {
            // Returns a copy, so callers can enumerate it while StopServer clears the list.
            get { lock (servers) return servers.ToList(); }
        }

        public void SetLogger(ILoggerFactory loggerFactory)
        {
            // A null factory leaves the logger null, which silences WriteLogger.
            logger = loggerFactory?.CreateLogger("Sarah");
        }

        private static void WriteLogger(string message)
        {
            // The message is passed as a template argument, so braces inside it are not parsed as
            // placeholders.
            logger?.LogInformation("{SarahLog}", message);
        }

        /// <summary>
        /// Writes the head of the log: version and what the config holds.
        /// </summary>
        public void StartLog()
        {
            var config = GlobalSarah.Config;
            // With a null config each option prints as empty text and the device count as 0.
            LogAction(string.Format("Sarah {0}{1}: {2} devices; servers HTTP={3} (port {4}, https={5}, mDNS={6}), Pom={7}, Fregy={8}, discovery={9}",
                GlobalSarah.SarahVersion, GlobalSarah.Embedded ? " embedded" : "", config?.ConfigDevices?.Count ?? 0, config?.HttpServer, config?.POSServerPort,
                config?.UseHttps, config?.PublishHttpInMDns, config?.PomServer, config?.FregyServer, config?.DiscoveryServer));
        }

        /// <summary>
        /// Creates the output devices of the config (anew when updateAndDictionaries or none are loaded)
        /// and starts the comm servers the config enables, each got from its plug-in through InitServer.
        /// </summary>
        public void StartServer(bool updateAndDictionaries)
        {
            lock (sync)
            {
                // Only the Running state blocks a restart; after ErrorStart a new call proceeds
                // and starts again.
                if (AnyServerIsRunning)
                    return;
                ChangeState(State.Starting);
                var failed = false;
                try
                {
                    // Otherwise the devices already loaded are kept as they are.
                    if (updateAndDictionaries || !GlobalSarah.IsOutputDevicesLoaded)
                        LoadOutputDevices();
                    foreach (var serverType in EnabledServers(GlobalSarah.Config))
                    {
                        // Null means no plug-in handled this type; it is skipped with a warning
                        // and does not count as a failure.
                        var server = GlobalSarah.SarahEvents.OnInitServer(serverType);
                        if (server == null)
                        {
                            GlobalSarah.HandleMessage(TraceEventType.Warning, "No comm server plug-in for " + serverType);
                            continue;
                        }
                        GlobalSarah.SarahEvents.OnInitServerSetupComm(serverType, server, GlobalSarah.Config);
                        // Added before starting, so a server whose start throws is still stopped
                        // and disposed by StopServer.
                        lock (servers)
                            servers.Add(server);
                        try
                        {
                            // Waits synchronously while holding sync, so a slow server start
                            // delays every other start or stop call.
                            server.StartServer().GetAwaiter().GetResult();
                            LogAction(serverType + " server started");
                        }
                        catch (Exception ex)
                        {
                            failed = true;
                            GlobalSarah.HandleException(ex, false, serverType + " server can't start: " + ex.Message);
                        }
                    }
                    // Runs even when some servers failed to start.
                    StartPublish();
                }
                catch (Exception ex)
                {
                    failed = true;
                    GlobalSarah.HandleException(ex, false, "Sarah can't start: " + ex.Message);
                }
                // For example, HTTP starts and Pom throws: the state becomes ErrorStart while HTTP
                // keeps listening, so AnyServerIsRunning is false and IsAnyServerListening is
                // true.
                ChangeState(failed ? State.ErrorStart : State.Running);
            }
        }

        public void StopServer()
        {
            StopServer(false);
        }

        /// <summary>
        /// Stops the comm servers and closes the devices; without forceStop the running jobs may end first (10 s).
        /// </summary>
        public void StopServer(bool forceStop)
        {
            lock (sync)
            {
                ChangeState(State.Stoping);
                // Polls up to 10000 ms for the job queue to empty, then goes on stopping whether
                // or not it did.
                if (!forceStop)
                    SpinWait.SpinUntil(() => !JobQueue.EnqueuedGuids.Any(), 10000);
                publishService?.Dispose();
                publishService = null;
                // A server that fails to stop is logged and the rest are still stopped.
                foreach (var server in Servers)
                {
                    try
                    {
                        server.StopServer();
                        server.Dispose();
                    }
                    catch (Exception ex)
                    {
                        GlobalSarah.HandleException(ex, false, server.ServerType + " server stop: " + ex.Message);
                    }
                }
                lock (servers)
                    servers.Clear();
                // Also resets IsOutputDevicesLoaded, so the next StartServer rebuilds the devices.
                CloseOutputDevices();
                ChangeState(State.Stopped);
            }
        }

        /// <summary>
        /// Takes GlobalSarah.Config anew (read from its file when loadFromFile): a running server
        /// restarts with it; a stopped one starts only when startServer.
        /// </summary>
        public void LoadNewConfig(bool loadFromFile, bool startServer)
        {
            if (loadFromFile)
                GlobalSarah.Config = ConfigDriver.Load();
            // Counts a half-started server too: after ErrorStart with a listening server, the
            // server restarts. When nothing runs and startServer is false, only the config is
            // replaced.
            var running = AnyServerIsRunning || IsAnyServerListening;
            if (running)
                StopServer(false);
            // Passing true rebuilds the devices from the new config.
            if (running || startServer)
                StartServer(true);
        }

        /// <summary>
        /// The factory of the mDNS publisher (and LAN browser) the host supplies.
        /// </summary>
        public void SetPublishService(Func<mDNSService> publishServiceFactory)
        {
            this.publishServiceFactory = publishServiceFactory;
        }

        internal void RefreshLanDiscovery()
        {
            if (GlobalSarah.Config?.DiscoveryServer == true)
                publishService?.Browse();
        }

        /// <summary>
        /// Yields HTTP, then Pom, then MSS, which stands for the Fregy server; a null config yields
        /// none of them.
        /// </summary>
        private static IEnumerable<CommClientType> EnabledServers(ConfigDriver config)
        {
            if (config == null)
                yield break;
            if (config.HttpServer)
                yield return CommClientType.HttpServer;
            if (config.PomServer)
                yield return CommClientType.PomServer;
            if (config.FregyServer)
                yield return CommClientType.MSS;
        }

        private void ChangeState(State newState)
        {
            // OldState is taken from the previous change, so listeners see each transition, e.g.
            // Running to Stoping.
            var change = new SarahGlobalEvents.StateChange { OldState = ServerState.NewState, NewState = newState };
            ServerState = change;
            GlobalSarah.SarahEvents.OnServerStateChanged(change);
        }

        /// <summary>
        /// Creates an output device for each active device of the config: its config from
        /// InitializeDeviceConfig when it has none, its driver from InitDevice.
        /// </summary>
        private void LoadOutputDevices()
        {
            // Disposes the old drivers before new ones open the same ports.
            CloseOutputDevices();
            var devices = new List<OutputDevice>();
            // Null and inactive entries are skipped; a null config or device list gives an empty
            // device list.
            foreach (var configDevice in GlobalSarah.Config?.ConfigDevices?.Where(d => d != null && d.Active) ?? Enumerable.Empty<ConfigDevice>())
                devices.Add(CreateOutputDevice(configDevice));
            GlobalSarah.OutputDevices = devices;
            GlobalSarah.IsOutputDevicesLoaded = true;
            GlobalSarah.SarahEvents.OnOutputDevicesReloaded();
        }

        private OutputDevice CreateOutputDevice(ConfigDevice configDevice)
        {
            IOutputDriver driver = null;
            try
            {
                // Fills the missing driver config on the ConfigDevice itself, so it stays in
                // GlobalSarah.Config afterwards.
                configDevice.ConfigDeviceInternal ??= GlobalSarah.SarahEvents.OnInitializeDeviceConfig(configDevice.DeviceType);
                driver = GlobalSarah.SarahEvents.OnInitDevice(configDevice);
            }
            catch (Exception ex)
            {
                // A failure in either call leaves the driver null; the device is still created and
                // listed.
                GlobalSarah.HandleException(ex, false, null, TraceEventType.Error, null, null, string.Join(",", configDevice.Codes));
            }
            var device = new OutputDevice(configDevice, driver);
            // Without a driver the device is marked as an error and not connected; with one it
            // counts as connected right away.
            if (driver == null)
                device.DeviceState.SetState("No driver for " + configDevice.DeviceType, TraceEventType.Error, false);
            else
                device.DeviceState.SetState(driver.MyDeviceName, TraceEventType.Information, true);
            LogAction(string.Format("Device {0} [{1}]: {2}", configDevice.DeviceType, string.Join(",", configDevice.Codes), driver == null ? "no driver" : driver.MyDeviceName));
            return device;
        }

        private void CloseOutputDevices()
        {
            foreach (var device in GlobalSarah.OutputDevices ?? new List<OutputDevice>())
                (device.Driver as IDisposable)?.Dispose();
            GlobalSarah.OutputDevices = new List<OutputDevice>();
            // Raises the event only on a change from loaded, so closing twice notifies once.
            if (GlobalSarah.IsOutputDevicesLoaded)
            {
                GlobalSarah.IsOutputDevicesLoaded = false;
                GlobalSarah.SarahEvents.OnOutputDevicesReloaded();
            }
        }

        private void StartPublish()
        {
            var config = GlobalSarah.Config;
            // Publishing needs the HTTP server as well, since clients reach the published port
            // through it.
            var publish = config.HttpServer && config.PublishHttpInMDns;
            if (publishServiceFactory == null || !(publish || config.DiscoveryServer))
                return;
            try
            {
                publishService = publishServiceFactory();
                // Subscribed before Browse, so servers found by this browse reach the handler.
                publishService.ServerFound += PublishService_ServerFound;
                // Dynamic devices are left out, so codes learned from other servers are not
                // announced again as this server's own.
                if (publish)
                    publishService.Publish((ushort)config.POSServerPort, config.UseHttps,
                        GlobalSarah.OutputDevices.Where(d => !d.ConfigDevice.Dynamic).SelectMany(d => d.ConfigDevice.Codes));
                if (config.DiscoveryServer)
                    publishService.Browse();
            }
            catch (Exception ex)
            {
                // A failure is only logged; the servers keep running without mDNS.
                GlobalSarah.HandleException(ex, false, "mDNS: " + ex.Message);
            }
        }

        /// <summary>
        /// A Sarah server found on the LAN: its devices are reached through a dynamic POS client device.
        /// </summary>
        private void PublishService_ServerFound(object sender, LanServerFoundEventArgs e)
        {
            lock (sync)
            {
                var url = new Uri(string.Format("{0}://{1}:{2}/api/v1", e.UseHttps ? "https" : "http", e.Host, e.Port));
                // A server already reached through a dynamic device with the same URL is ignored,
                // so repeated announcements add no duplicates.
                if (GlobalSarah.OutputDevices.Any(d => d.ConfigDevice.Dynamic && (d.ConfigDevice.ConfigDeviceInternal as POSClientConfig)?.ServerUrl == url))
                    return;
                // The device is not added to Config.ConfigDevices, so it is never saved and is
                // lost when LoadOutputDevices rebuilds the list.
                var configDevice = new ConfigDevice
                {
                    DeviceType = DeviceType.SarahClient,
                    Dynamic = true,
                    Codes = e.Codes.ToList(),
                    ConfigDeviceInternal = new POSClientConfig
                    {
                        DeviceName = e.InstanceId, ServerIP = e.Host, ServerPort = e.Port, UseHttps = e.UseHttps, UseHttp = true,
                        ServerPath = "/api/v1", ServerUrl = url, ClientType = CommClientType.FullClient
                    }
                };
                // Builds a new list instead of adding to the current one, so code that enumerates
                // the previous list does not see it change.
                GlobalSarah.OutputDevices = GlobalSarah.OutputDevices.Append(CreateOutputDevice(configDevice)).ToList();
                GlobalSarah.SarahEvents.OnOutputDevicesReloaded();
            }
        }
    }
}
