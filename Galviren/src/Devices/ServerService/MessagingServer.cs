/*
 * Runs a messaging hub as a communication server and reports its state. StartServer reads the
 * global config: with the server flag off it stops, and with it on it builds and initializes a hub
 * unless one is already listening. Connection changes from an MSSClient transport are mapped onto
 * a lazily created CommServerState. That state forwards its own changes to the global event sink.
 * StopServer unsubscribes from the transport before disposing the hub, then reports stopped.
 */
using System;
using System.Diagnostics;
using Sarah.Properties;
using Sarah.ProcessingData;
using Sarah;
using System.Threading.Tasks;

namespace Galviren.Devices.ServerService
{
    [System.Runtime.InteropServices.ComVisible(false)]
    public class MessagingServer : ICommServer, IDisposable
    {
        public static string DeviceCode = "MSS";

        CommServerState serverState;

        public MessagingServerHub MessagingHub
        {
            get; set;
        }

        public MessagingServer()
        {
            // Reading ServerState creates the state object on first access, so the constructor
            // also wires up its change event.
            ServerState.Server = this;
        }

        public Task StartServer()
        {
            // With the server disabled in config, a start becomes a stop, and any exception from
            // stopping is swallowed.
            if (!GlobalSarah.Config.FregyServer)
            {
                try
                {
                    StopServer();
                }
                catch (Exception)
                {
                }

                return Task.CompletedTask;
            }

            if (!IsRunning)
            {
                // A hub that exists but is not listening is disposed before a new one replaces it.
                if (MessagingHub != null)
                {
                    Dispose();
                }

                MessagingHub = new MessagingServerHub(GlobalSarah.Config.ServerClientKey);

                MessagingHub.Initialize(true, GlobalSarah.Config.FregyDestinationGroup, GlobalSarah.Config.FregyClientReconnectIntervalMs,
                    GlobalSarah.Config.FregyServerUrl, null);

                // Only an MSSClient transport is subscribed to; other transports report no
                // connection changes here.
                if (MessagingHub.TransportProvider is MSSClient)
                {
                    ((MessagingHub.TransportProvider as MSSClient)).ConnectionStateChanged += MessagingServer_ConnectionStateChanged;
                }
            }

            // Reports started even when the hub was already running; for a new hub, later
            // connection events can overwrite this.
            ServerState.SetStateStart();

            return Task.CompletedTask;
        }

        /// <summary>
        /// Disconnected maps to stopped and Connected to started; Connecting and Reconnecting set
        /// messages at Information and Warning level, and any other state is only logged.
        /// </summary>
        private void MessagingServer_ConnectionStateChanged(object sender, MSSClient.ConnectionStateChangedEventArgs e)
        {
            GlobalSarah.HandleMessage(TraceEventType.Information, string.Format("lorviTo Cloud: {0} -> {1}", e.OldState, e.NewState), false);

            switch (e.NewState)
            {
                case MSSClient.ConnectionStateType.Disconnected:
                    ServerState.SetStateStop();
                    break;
                case MSSClient.ConnectionStateType.Connecting:
                    ServerState.SetState(Resources.MSS_Connecting, TraceEventType.Information, true);
                    break;
                case MSSClient.ConnectionStateType.Connected:
                    ServerState.SetStateStart();
                    break;
                case MSSClient.ConnectionStateType.Reconnecting:
                    ServerState.SetState(Resources.MSS_Reconnecting, TraceEventType.Warning, true);
                    break;
                default:
                    break;
            }
        }

        public void StopServer()
        {
            if (MessagingHub == null) { return; }

            // Unsubscribing before Dispose keeps events from the released transport away from this
            // server.
            if (MessagingHub.TransportProvider is MSSClient)
            {
                ((MessagingHub.TransportProvider as MSSClient)).ConnectionStateChanged -= MessagingServer_ConnectionStateChanged;
            }

            // Dispose releases the hub but leaves the reference in MessagingHub.
            Dispose();

            ServerState.SetStateStop();
        }
        public bool IsRunning
        {
            get
            {
				// Having a hub is not enough; it must also report that it is listening.
				return MessagingHub != null && MessagingHub.IsLisening;
            }
        }

        public bool IsActive
        {
            get
            {
                // Reflects only the config flag, whatever the hub's actual state.
                return GlobalSarah.Config.FregyServer;
            }
        }

        public void Dispose()
        {
            if (MessagingHub != null)
            {
                MessagingHub.Dispose();
            }
        }
        public CommServerState ServerState
        {
            get
            {
                // Starts as stopped at Error level; a state assigned through the setter gets no
                // ChangeState subscription.
                if (serverState == null)
                {
                    serverState = new CommServerState(Resources.MSS_ServerStopped, TraceEventType.Error, false, CommServerType.Fregy);
                    serverState.ChangeState += serverState_ChangeState;
                }
                return serverState;
            }
            set { serverState = value; }
        }
        public CommClientType ServerType { get { return CommClientType.MessagingClient; } }

        private static void serverState_ChangeState(Sarah.IOutputDevice sender, Sarah.DeviceState4 state)
        {
            GlobalSarah.SarahEvents.ServerStateChange(sender, state);
        }
    }
}
