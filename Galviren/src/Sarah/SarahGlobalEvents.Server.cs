using System;
using Galviren;

namespace Sarah
{
    public partial class SarahGlobalEvents
    {
        /// <summary>
        /// A change of the Sarah server's state.
        /// </summary>
        public class StateChange : EventArgs
        {
            public enum State
            {
                Stopped,
                Starting,
                Started,
                Running = Started,
                Stoping,
                Error,
                ErrorStart,
            }

            public State OldState { get; set; }
            public State NewState { get; set; }
        }

        /// <summary>
        /// A comm server was created for the config; the host sets it up (port, certificate, ...).
        /// </summary>
        public class InitServerSetupCommArgs : EventArgs
        {
            public CommClientType ServerType { get; set; }
            public ICommServer Server { get; set; }
            public ConfigDriver Config { get; set; }
        }

        public event EventHandler<StateChange> ServerStateChanged;
        public event EventHandler<InitServerSetupCommArgs> InitServerSetupComm;
        public event EventHandler OutputDevicesReloaded;
        public event EventHandler<ConnectivityChangedEventArgs> ConnectionChanged;

        public void OnServerStateChanged(StateChange change) => ServerStateChanged?.Invoke(GlobalSarah.ServerManager, change);

        public void OnInitServerSetupComm(CommClientType serverType, ICommServer server, ConfigDriver config) =>
            InitServerSetupComm?.Invoke(this, new InitServerSetupCommArgs { ServerType = serverType, Server = server, Config = config });

        public void OnOutputDevicesReloaded() => OutputDevicesReloaded?.Invoke(this, EventArgs.Empty);

        /// <summary>
        /// The host tells of a network change; with a local network back, the LAN is searched again.
        /// </summary>
        public void OnConnectionChanged(object sender, ConnectivityChangedEventArgs e)
        {
            GlobalSarah.IsInternet = e.IsInternet;
            GlobalSarah.IsLocalNetwork = e.IsLocalNetwork;
            ConnectionChanged?.Invoke(sender, e);
            if (e.IsLocalNetwork)
                GlobalSarah.RequestLanDiscoveryRefresh();
        }
    }
}
