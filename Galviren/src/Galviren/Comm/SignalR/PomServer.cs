/*
 * Keeps an outgoing SignalR connection to the Pom server's hub and executes the jobs it receives.
 * StartServer builds the connection with the access-token provider, automatic reconnection and the
 * "Job" handler. It wires the reconnect and close events into the CommServerState, then starts
 * Connect without awaiting it. Connect retries the first start every RetryInterval until it
 * succeeds or the token cancelled by StopServer ends it. RunJob deserialises each job, runs it
 * through SarahJobRunner, and returns a PomJobAnswer JSON string carrying either the answer or the
 * error.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR.Client;
using Newtonsoft.Json;
using Sarah;

namespace Galviren.Comm.SignalR
{
    /// <summary>
    /// What the Sarah server gives back for a job of the Pom server: the answered job, or the error.
    /// </summary>
    public class PomJobAnswer
    {
        /// <summary>
        /// Set when the job ran; Error is left null in that case.
        /// </summary>
        public SarahJob Answer { get; set; }
        /// <summary>
        /// Set when deserialising or running failed; Answer is left null then.
        /// </summary>
        public SarahException Error { get; set; }
    }

    /// <summary>
    /// The cloud job channel: connects to the Pom server's hub ({PomServerUrl}/sarah/hub) with the
    /// Pom access token and runs the jobs it sends ("Job": a SarahJob in JSON, answered with a PomJobAnswer).
    /// Until the first connection it tries again every RetryInterval; then SignalR reconnects by itself.
    /// </summary>
    public class PomServer : ICommServer
    {
        /// <summary>
        /// Static, so it is shared by all instances; it is read before each wait between attempts.
        /// </summary>
        public static TimeSpan RetryInterval { get; set; } = TimeSpan.FromSeconds(10);

        /// <summary>
        /// Non-null from StartServer until StopServer even while disconnected, which is what blocks
        /// a second start.
        /// </summary>
        private HubConnection connection;
        /// <summary>
        /// Cancelled by StopServer to end Connect's retry loop and any pending StartAsync.
        /// </summary>
        private CancellationTokenSource stop;
        private CommServerState serverState;

        public PomServer()
        {
            ServerState.Server = this;
        }

        public Task StartServer()
        {
            // A second start is a no-op while a connection object exists, connected or not.
            if (connection != null)
                return Task.CompletedTask;
            // A missing URL throws before anything is built; a trailing slash is trimmed so
            // "/sarah/hub" is appended only once.
            var url = (GlobalSarah.Config.PomServerUrl ?? throw new Tools.MessageException("Pom server: no URL.")).TrimEnd('/') + "/sarah/hub";
            // The token delegate reads the config on each connect, so a changed access token
            // applies at the next attempt; automatic reconnect covers only drops after a
            // successful start.
            connection = new HubConnectionBuilder()
                .WithUrl(url, o => o.AccessTokenProvider = () => Task.FromResult(GlobalSarah.Config.PomAccessToken))
                .WithAutomaticReconnect()
                .Build();
            // The hub calls "Job" with one JSON string and receives RunJob's JSON string back.
            connection.On<string, string>("Job", RunJob);
            connection.Reconnecting += e => { ServerState.SetState("Pom server: reconnecting", TraceEventType.Warning, false); return Task.CompletedTask; };
            connection.Reconnected += id => { ServerState.SetStateStart(); return Task.CompletedTask; };
            connection.Closed += e => { ServerState.SetStateStop(); return Task.CompletedTask; };
            stop = new CancellationTokenSource();
            // Fire-and-forget: StartServer returns before any connection exists, and progress
            // shows only through ServerState and the log.
            _ = Connect(connection, url, stop.Token);
            return Task.CompletedTask;
        }

        private async Task Connect(HubConnection hub, string url, CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // The token lets StopServer abort a start that is still pending.
                    await hub.StartAsync(token).ConfigureAwait(false);
                    ServerState.SetStateStart();
                    GlobalSarah.HandleMessage(TraceEventType.Information, "Pom server connected: " + url);
                    return;
                }
                catch (Exception ex) when (!token.IsCancellationRequested)
                {
                    ServerState.SetState("Pom server: " + ex.Message, TraceEventType.Error, false);
                    GlobalSarah.HandleMessage(TraceEventType.Warning, "Pom server " + url + ": " + ex.Message);
                }
                catch (Exception)
                {
                    return;
                }
                // The wait is cancellable, so StopServer during the delay ends the loop at once.
                try { await Task.Delay(RetryInterval, token).ConfigureAwait(false); } catch (OperationCanceledException) { return; }
            }
        }

        private static string RunJob(string json)
        {
            // Declared outside the try so the error can carry the TaskGuid when parsing succeeded
            // but running failed; it stays null when the JSON did not parse.
            SarahJob job = null;
            try
            {
                job = JsonConvert.DeserializeObject<SarahJob>(json);
                return JsonConvert.SerializeObject(new PomJobAnswer { Answer = SarahJobRunner.Run(job, CommServerType.Pom) });
            }
            catch (Exception ex)
            {
                GlobalSarah.HandleException(ex, false, "Pom job: " + ex.Message);
                return JsonConvert.SerializeObject(new PomJobAnswer { Error = new SarahException { EventType = TraceEventType.Error, Message = ex.Message, TaskGuid = job?.TaskGuid } });
            }
        }

        public void StopServer()
        {
            // Cancelling first stops Connect from retrying against a hub that is about to be
            // disposed.
            stop?.Cancel();
            var hub = connection;
            connection = null;
            if (hub != null)
            {
                // Disposal waits at most 5 seconds and any exception is swallowed, so the stopped
                // state below is set in every case.
                try { hub.DisposeAsync().AsTask().Wait(5000); } catch (Exception) { }
            }
            ServerState.SetStateStop();
        }

        /// <summary>
        /// True only in the Connected state, unlike HttpServer, where a started listener counts as
        /// running.
        /// </summary>
        public bool IsRunning => connection?.State == HubConnectionState.Connected;

        public bool IsActive => GlobalSarah.Config?.PomServer == true;

        public CommServerState ServerState
        {
            get
            {
                if (serverState == null)
                {
                    serverState = new CommServerState("Pom server stopped", TraceEventType.Error, false, CommServerType.Pom);
                    serverState.ChangeState += GlobalSarah.SarahEvents.ServerStateChange;
                }
                return serverState;
            }
            set { serverState = value; }
        }

        public CommClientType ServerType => CommClientType.PomServer;

        public void Dispose()
        {
            if (connection != null)
                StopServer();
        }
    }

    public class Factory
    {
        public static void Init()
        {
            GlobalGalviren.GalvirenEvents.InitServer += GalvirenEvents_InitServer;
        }

        internal static void GalvirenEvents_InitServer(object sender, GalvirenGlobalEvents.InitServerArgs e)
        {
            // Creates the server only for the PomServer type and only when no other handler has
            // supplied one.
            if (e.Server == null && e.ServerType == CommClientType.PomServer)
                e.Server = new PomServer();
        }
    }
}
