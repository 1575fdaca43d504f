/*
 * Connects this application to a messaging hub through a transport provider, registers the client
 * with it, and routes incoming packets by their command text. Initialize must run before anything
 * is sent: it creates the transport and hands it the string overload of ReceivePacket. That
 * overload deserializes the text and passes it to the Packet overload, which updates the shared
 * server and client state, logs changes of state and then hands the packet to a handler for
 * answers, exceptions, jobs or unknown commands. Every outgoing packet is built by NewPacket and
 * sent through InvokeSendPacket, which does nothing while no transport is set, either before
 * Initialize or after Dispose.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Sarah.Properties;

namespace Galviren.Devices.ServerService
{
    [System.Runtime.InteropServices.ComVisible(false)]
    public class MessagingServerHub
    {
        /// <summary>
        /// Latest server state from the hub. It stays null until a packet carries ServerState, and
        /// a later packet without ServerState does not clear it.
        /// </summary>
        private ServerStateData mssServerStateData = null;
        /// <summary>
        /// This client's entry from the last packet whose ClientsState contained ClientKey. It is
        /// assigned only through UpdateClientState, so ClientStateUpdateTime moves with it.
        /// </summary>
        private ClientStateData clientState = null;
        /// <summary>
        /// Built lazily by the InterestGroups getter unless the setter assigns it first.
        /// </summary>
        private List<string> interestGroups = null;

        /// <summary>
        /// Used by Initialize when it gets a null or empty serverUrl.
        /// </summary>
        public const string DefaultFregyServerUrl = "https://messaging.cloud.example:8080/";

        /// <summary>
        /// An empty key is rejected the same way as null. ClientStateUpdateTime starts at
        /// construction, even though no client state exists yet.
        /// </summary>
        public MessagingServerHub(string clientKey)
        {
            if (string.IsNullOrEmpty(clientKey)) throw new ArgumentNullException("clientKey");

            ClientKey = clientKey;

            ClientStateUpdateTime = DateTime.Now;
        }
        
        public string ClientKey { get; set; }

        /// <summary>
        /// Set only by Initialize and cleared by Dispose. Whether it is null is what the Initialize
        /// guard, InvokeSendPacket and the connection flags check.
        /// </summary>
        internal IMessagingHubTransportLayerProvider TransportProvider { get; private set; }

        public ServerStateData MMSServerStateData
        {
            get
            {
                return mssServerStateData;
            }
            set
            {
                mssServerStateData = value;
            }
        }

        /// <summary>
        /// Looks up the group in ClientState.DestinationGroupsState. It falls back to Suspended
        /// when no group is set, as for a server hub, or when the hub has not reported that group.
        /// </summary>
        public ClientState POSServerState
        {
            get
            {
                if (!String.IsNullOrEmpty(POSServerDestinationGroup)
                    && ClientState.DestinationGroupsState.ContainsKey(POSServerDestinationGroup)
                    )
                    return ClientState.DestinationGroupsState[POSServerDestinationGroup];
                else
                    return Sarah.ClientState.Suspended;
            }
        }

        /// <summary>
        /// On a miss it builds a new empty dictionary on every call. That dictionary is not stored,
        /// so anything written to it is not kept.
        /// </summary>
        public IDictionary<string, Object> POSServerStateValues
        {
            get
            {
                if (!String.IsNullOrEmpty(POSServerDestinationGroup)
                    && ClientState.DestinationGroupsStateValues.ContainsKey(POSServerDestinationGroup)
                    )
                    return ClientState.DestinationGroupsStateValues[POSServerDestinationGroup];
                else
                    return new Dictionary<string, Object>();
            }
        }

        public ClientStateData ClientState
        {
            get
            {
                return clientState;   
            }
        }

        public System.DateTime ClientStateUpdateTime { get; private set; }

        /// <summary>
        /// Keeps the state and its timestamp in step.
        /// </summary>
        private void UpdateClientState(ClientStateData clientState)
        {
            this.clientState = clientState;
            ClientStateUpdateTime = System.DateTime.Now;
        }

        /// <summary>
        /// Assigned only by Initialize, and only for a non-server hub. For a server it stays null.
        /// </summary>
        public string POSServerDestinationGroup
        {
            get;
            private set;
        }

        /// <summary>
        /// The list is built once, on first read. NewPacket reads it for every outgoing packet. A
        /// client adds POSServerDestinationGroup as it is at that moment, so a read before
        /// Initialize fixes the list without the group Initialize later sets.
        /// </summary>
        public List<string> InterestGroups
        {
            get
            {
                if (interestGroups == null)
                {
                    interestGroups = new List<string>();
                    if (!IsServer)
                    {
                        interestGroups.Add(POSServerDestinationGroup);
                    }
                }
                return interestGroups;
            }
            set { interestGroups = value; }
        }

        public bool IsServer { get; set; }

        /// <summary>
        /// Same test as IsConnected. It is false while no transport is set.
        /// </summary>
        public bool IsLisening
        {
            get
            {
                return TransportProvider != null && TransportProvider.IsConnected;
            }
        }

        public bool IsConnected
        {
            get
            {
                return TransportProvider != null && TransportProvider.IsConnected;
            }
        }
        /// <summary>
        /// False while no transport is set, so a hub that was never initialized is neither
        /// connected nor disconnected.
        /// </summary>
        public bool IsDisconnected
        {
            get
            {
                return TransportProvider != null && TransportProvider.IsDisconnected;
            }
        }

        /// <summary>
        /// Callbacks for packets whose command text ReceivePacket does not recognise.
        /// ReceiveUnknownJob runs each of them on its own task.
        /// </summary>
        public List<Action<Packet>> UnknownJobReceiveHandler = new();

        /// <summary>
        /// The transport is detached before it is disposed, so IsConnected and sending stop at
        /// once. The old provider is disposed on a task handed to GlobalSarah.RunTask, and errors
        /// from that are swallowed. Because the Initialize guard only checks for null, Initialize
        /// can run again after Dispose.
        /// </summary>
        public void Dispose()
        {
            if (TransportProvider != null)
            {
                var od = TransportProvider;
                TransportProvider = null;
                GlobalSarah.RunTask(() =>
                {
                    try
                    {
                        od.Dispose();
                    }
                    catch (Exception)
                    {
                    }
                });
            }
		}

        public void Initialize(bool isServer, string destinationGroup, int? reconnectIntervalMiliseconds, string serverUrl, POSClientConfig config)
        {
			// Only TransportProvider is checked, so a second call throws here before changing
			// IsServer or the destination group.
			if (TransportProvider != null)
			{
                throw new Exception("Calling initialization is not allowed twice or more times.");
            }

            // The transport is assigned before the try block. If initializing the provider fails,
            // it stays set and a later Initialize call still throws.
            TransportProvider = new MSSClient();

            IsServer = isServer;
            if (!isServer)
                POSServerDestinationGroup = destinationGroup;

            try
            {
                if (string.IsNullOrEmpty(serverUrl))
                {
                    serverUrl = DefaultFregyServerUrl;
                }
                // Trimming happens after the default check, so the default is used only for null
                // or empty input.
                serverUrl = serverUrl.Trim();

                // The factory delegate builds a fresh "reg" packet each time it is called, so that
                // packet carries the hub state of that moment, as RegisterToHub does.
                TransportProvider.Initialize(serverUrl, (packetData) => ReceivePacket(packetData), () => 
                {
                    var packet = NewPacket();
                    packet.CommandText = "reg";
                    return packet;
                }, reconnectIntervalMiliseconds);
            }
            catch (Exception ex)
            {
                // Initialization errors are reported, not rethrown, so the caller cannot tell from
                // the call alone whether it failed.
                GlobalSarah.HandleException(ex, false);
            }
        }

        private void ReceivePacket(string packetData)
        {
            try
            {
                // A null result is turned into an exception so that it is logged together with the
                // raw text in packetData.
                var packet = Packet.Deserialize(packetData);
                if (packet == null)
                {
                    throw new Exception("Packet data hasn't valid format.");
                }

                ReceivePacket(packet);
            }
            catch (Exception ex)
            {
                GlobalSarah.HandleException(ex, false, ex.Message, TraceEventType.Error, null, null, MessagingServer.DeviceCode, packetData);
            }
        }

        /// <summary>
        /// Last state that was logged, used to log only on change. In embedded mode it holds
        /// POSServerState, otherwise ClientState.ClientKeyState.
        /// </summary>
        private ClientState lastState;

        /// <summary>
        /// The state update always runs before the command is handled. Any reregistration request
        /// is sent first, then the state is logged, then the command is handled.
        /// </summary>
        private void ReceivePacket(Packet packet)
        {
            try
            {
                if (packet == null)
                {
                    throw new Exception("Packet data hasn't valid format.");
                }

                if (packet.ServerState != null)
                {
                    MMSServerStateData = packet.ServerState;
                }

                // A packet that lists other clients but not ClientKey leaves ClientState and its
                // timestamp unchanged.
                if (packet.ClientsState != null && packet.ClientsState.ContainsKey(ClientKey))
                {
                    UpdateClientState(packet.ClientsState[ClientKey]);

                    // The "reg" packet goes out before this packet's own command is handled.
                    if (ClientState.ReregistrationRequired)
                    {
                        RegisterToHub();
                    }
                }

                if (ClientState == null || MMSServerStateData == null)
                {
                    // no state from the hub yet: nothing to report, the command below still runs
                }
                else if (GlobalSarah.Embedded)
                {
                    // Embedded mode logs changes of the POS server group state; otherwise changes
                    // of this client's key state are logged. For example, ten packets in a row
                    // with the same state produce a single message.
                    if (lastState != POSServerState)
                    {
                        GlobalSarah.HandleMessage(TraceEventType.Information, string.Format("{0} (v{1}):{2}. {3} POS Server: {4} {5}",
                            MMSServerStateData.ServerName,
                            MMSServerStateData.ServerVersion,
                            MMSServerStateData.ServerState,
                            ClientState.ClientKeyState,
                            POSServerState.ToString(),
                            ClientState.ReregistrationRequired ? "(conf)" : ""
                            ), false);

                        lastState = POSServerState;
                    }
                }
                else
                {
                    if (lastState != ClientState.ClientKeyState)
                    {
                        GlobalSarah.HandleMessage(TraceEventType.Information, string.Format("{0} (v{1}):{2}. {3} {4}",
                            MMSServerStateData.ServerName,
                            MMSServerStateData.ServerVersion,
                            MMSServerStateData.ServerState,
                            ClientState.ClientKeyState,
                            ClientState.ReregistrationRequired ? "(conf)" : ""
                            ), false);

                        lastState = ClientState.ClientKeyState;
                    }
                }

                // "state-request" is answered with a "reg" packet. "state-info" needs no action
                // beyond the state update above. Both exception command names share
                // ReceiveException.
                switch (packet.CommandText)
                {
                    case "state-request":
                        RegisterToHub();
                        break;
                    case "answer":
                        ReceiveAnswer(packet);
                        break;
                    case "mss-exception":
                        ReceiveException(packet);
                        break;
                    case "sarah-exception":
                        ReceiveException(packet);
                        break;
                    case "job":
                        ReceiveJob(packet);
                        break;
                    case "get-free-destination-group":
                        // Reply to GetFreeDestinationGroup. The group name from Data is logged and
                        // then passed to ClientRegistrationSucessfullEvent.
                        GlobalSarah.ServerManager.LogAction(
                            string.Format(Resources.MSS_NewRegistration, packet.Data["new-destination-group"].ToString()));

                        if (ClientRegistrationSucessfullEvent != null)
                            ClientRegistrationSucessfullEvent(this, new ClientRegistrationSucessfullEventArgs()
                            {
                                NewDestinationGroup = packet.Data["new-destination-group"].ToString()
                            });

                        break;
                    case "state-info":
                        break;
                    default:
                        ReceiveUnknownJob(packet);
                        break;
                }
            }
            catch (Exception ex)
            {
                GlobalSarah.HandleException(ex, false, ex.Message, TraceEventType.Error, null, null, MessagingServer.DeviceCode, packet);
            }
        }

        /// <summary>
        /// Returns null instead of a Task while no transport is set. The callers in this class
        /// ignore the returned task, so send failures are not observed here.
        /// </summary>
        private Task InvokeSendPacket(Packet packet)
        {
            if (TransportProvider == null)
            {
                return null;
            }
            return TransportProvider.SendPacket(packet);
        }

        public delegate void ClientRegistrationSucessfullEventHandler(object sender, ClientRegistrationSucessfullEventArgs e);

        public class ClientRegistrationSucessfullEventArgs
        {
            public string NewDestinationGroup { get; set; }
        }

        /// <summary>
        /// Raised from the receive path when a "get-free-destination-group" reply arrives.
        /// </summary>
        public event ClientRegistrationSucessfullEventHandler ClientRegistrationSucessfullEvent;

        /// <summary>
        /// For a normal answer ex is null. For an exception, job can be null if the packet carried
        /// none.
        /// </summary>
        public delegate void ReceiveAnswerEventHandler(Packet packet, SarahJob job, SarahException ex);

        public event ReceiveAnswerEventHandler ReceiveAnswerEvent;

        private void ReceiveAnswer(Packet packet)
        {
            try
            {
                // A packet is accepted only when it is addressed to ClientKey or to the configured
                // Fregy destination group. Others are dropped, with a log entry only in MSS debug
                // mode.
                if (!packet.DestinationGroups.Contains(ClientKey) && !packet.DestinationGroups.Contains(GlobalSarah.Config.FregyDestinationGroup))
                {
                    if (GlobalSarah.IsDebugMSS)
                        GlobalSarah.HandleMessage(TraceEventType.Information, "Receive job not for client but for: " + String.Join(",", packet.DestinationGroups), false);
                    return;
                }

                SarahJob job = SarahJob.DeserializeFromBase64(packet.Data["answer"].ToStringOrDefault(), UTF8Encoding.Default);

                if (ReceiveAnswerEvent != null)
                {
                    ReceiveAnswerEvent(packet, job, null);
                }
            }
            catch (Exception ex)
            {
                GlobalSarah.HandleException(ex, false, ex.Message, TraceEventType.Error, null, null, MessagingServer.DeviceCode, packet);
            }
        }

        private void ReceiveException(Packet packet)
        {
            try
            {
                if (!packet.DestinationGroups.Contains(ClientKey) && !packet.DestinationGroups.Contains(GlobalSarah.Config.FregyDestinationGroup))
                {
                    if (GlobalSarah.IsDebugMSS)
                        GlobalSarah.HandleMessage(TraceEventType.Information, "Receive job not for client but for: " + String.Join(",", packet.DestinationGroups), false);
                    return;
                }

                // The hub error arrives as an object, while the app error arrives
                // base64-serialized. When only the hub error is present, a SarahException is built
                // from its event type and message.
                MessagingSystemException mssException = packet.Data.GetValueOrDefault("mss-exception") as MessagingSystemException;

                SarahJob job = SarahJob.DeserializeFromBase64(packet.Data["job"].ToStringOrDefault(), UTF8Encoding.Default);

                SarahException sarahException = SarahException.DeserializeFromBase64(packet.Data["sarah-exception"].ToStringOrDefault(), UTF8Encoding.Default);
                if (mssException != null && sarahException == null)
                {
                    sarahException = new SarahException()
                    {
                        EventType = mssException.EventType,
                        Message = mssException.Message
                    };
                }

                // With no job and no TaskGuid there is nothing a sender can match the error to, so
                // it is reported as a message. Otherwise it goes to ReceiveAnswerEvent like an
                // answer.
                if (job == null && String.IsNullOrEmpty(sarahException.TaskGuid))
                {
                    GlobalSarah.HandleMessage(sarahException.EventType, sarahException.Message, false, false, MessagingServer.DeviceCode, packet);
                }
                else
                {
                    if (ReceiveAnswerEvent != null)
                    {
                        ReceiveAnswerEvent(packet, job, sarahException);
                    }
                }
            }
            catch (Exception ex)
            {
                GlobalSarah.HandleException(ex, false, ex.Message, TraceEventType.Error, null, null, MessagingServer.DeviceCode, packet);
            }
        }

        private void ReceiveJob(Packet packet)
        {
            try
            {
                // Same address filter as ReceiveAnswer, but here a skipped packet is always
                // logged, not only in debug mode.
                if (!packet.DestinationGroups.Contains(ClientKey) && !packet.DestinationGroups.Contains(GlobalSarah.Config.FregyDestinationGroup))
                {
                    GlobalSarah.HandleMessage(TraceEventType.Information, "Receive job not for client but for: " + String.Join(",", packet.DestinationGroups), false);
                    return;
                }

                // The POM server URL is taken from the first job that arrives while the config has
                // none. Any failure here is ignored so the job still runs.
                if (String.IsNullOrEmpty(GlobalSarah.Config.PomServerUrl))
                {
                    try
                    {
                        GlobalSarah.Config.PomServerUrl = packet.Data["PomServerUrl"].ToString();
                        GlobalSarah.Config.Save();
                    }
                    catch (Exception)
                    {
                    }
                }

                SarahJob job = SarahJob.DeserializeFromBase64(packet.Data["job"].ToString(), UTF8Encoding.Default);

                // The answer carries the job's TaskGuid so the sender can match it to its request.
                var answer = new SarahJob()
                {
                    TaskGuid = job.TaskGuid
                };

                LogClientRequest("");
                bool sendAnswer = true;
                try
                {
                    LogClientRequest(string.Format(Resources.MSS_ActionInProgress, packet.SourceClientKey, job.TaskGuid));

                    if (job.CommandName == "SendXml")
                    {
                        if (job.JobData != null)
                        {
                            job.JobData.SourceServerType = CommServerType.Fregy;
                            // Asynchronous jobs with one of these print or display commands are
                            // still executed, but no answer packet is sent back for them.
                            if (job.JobData.IsAsync)
                            {
                                if (job.JobData.Command.HasValue &&
                                    (
                                    (job.JobData.Command.Value == Command.PrintWorksDJ)
                                    || (job.JobData.Command.Value == Command.PrintWorksWaitingSystemScreen)
                                    || (job.JobData.Command.Value == Command.DisplayOrderState)
                                    || (job.JobData.Command.Value == Command.DisplayWaitingSystemScreenWithText)
                                    || (job.JobData.Command.Value == Command.ChangeClientAppFromIsActiveToSecondaryApp)
                                    )
                                    )
                                {
                                    sendAnswer = false;
                                }
                            }
                        }

                        answer.ServerAnswer = POSServerBase.JobExecute(job.JobData, null, true);
                    }
                    else if (job.CommandName == "TestServer")
                    {
                        if (job.JobData != null)
                        {
                            job.JobData.SourceServerType = CommServerType.Fregy;
                        }
                        answer.ServerState = POSServerBase.TestServerDevice(job.JobData, true);
                    }
                    else if (job.CommandName == "GetServerAppVersion")
                    {
                        answer.ServerState = new Sarah.ServerState(GlobalSarah.SarahShortVersion)
                        {
                            DeviceType = DeviceType.None,
                            ServerVersion = GlobalSarah.SarahVersion
                        };
                    }
                    else
                    {
                        // Unknown command names end in the catch below, which sends the sender an
                        // exception packet instead of an answer.
                        throw new Exception(String.Format("Unknown command name {0}.", job.CommandName));
                    }
                }
                catch (Exception ex)
                {
                    GlobalSarah.HandleException(ex, false, ex.Message, TraceEventType.Error, null, null, MessagingServer.DeviceCode, packet);

                    // The error goes back to the packet's source client key. The return that
                    // follows stops an answer from also being sent.
                    SendException(packet.SourceClientKey, job, new SarahException()
                    {
                        EventType = TraceEventType.Error,
                        Message = ex.Message,
                        TaskGuid = job.TaskGuid
                    });

                    return;
                }

                if (sendAnswer)
                {
                    // The answer is addressed by using the requesting client's key as the
                    // destination group.
                    SendAnswer(packet.SourceClientKey, answer);
                }
            }
            catch (Exception ex)
            {
                GlobalSarah.HandleException(ex, false, ex.Message, TraceEventType.Error, null, null, MessagingServer.DeviceCode, packet);
            }
        }

        private void ReceiveUnknownJob(Packet packet)
        {
            // Handlers run at the same time, in no fixed order. An exception in one is logged and
            // does not affect the others or the receive path.
            foreach(var h in UnknownJobReceiveHandler)
            {
                Task.Run(() =>
                {
                    try
                    {
                        h(packet);
                    }
                    catch (Exception ex)
                    {
                        GlobalSarah.HandleException(ex, false, ex.Message, TraceEventType.Error, null, null, MessagingServer.DeviceCode, packet);
                    }
                });
            }
        }

        private Packet NewPacket()
        {
            // Packets go to the POS server group unless a destination is given.
            return NewPacket(POSServerDestinationGroup);
        }

        private Packet NewPacket(string destinationGroup)
        {
            // Each packet gets a new Guid and the current time, and carries this hub's key as its
            // source.
            Packet packet = new Packet()
            {
                Guid = System.Guid.NewGuid().ToString(),
                DestinationGroups = new List<string>() { destinationGroup.TrimOrDefault() },
                Data = new Dictionary<String, dynamic>(),
                StateValues = new Dictionary<String, dynamic>(),

                CommandText = "",
                CreationTime = DateTime.Now,
                SourceClientKey = ClientKey.TrimOrDefault(),
                ClientAppType = 11000,
                ClientVersion = GlobalSarah.SarahVersion
            };

            if (!string.IsNullOrEmpty(GlobalSarah.KelpDBGuid))
            {
                packet.Data.Add("KelpDBGuid", GlobalSarah.KelpDBGuid);
            }

            // The groups are sent as one string joined with ';'. For example, ["a","b"] becomes
            // "a;b".
            if (InterestGroups != null && InterestGroups.Count > 0)
                packet.Data.Add("InterestGroups", String.Join(";", InterestGroups));

            if (!string.IsNullOrEmpty(GlobalSarah.Config.PomServerUrl))
            {
                packet.Data.Add("PomServerUrl", GlobalSarah.Config.PomServerUrl);
            }

            // Server hubs also report their subscribed group and the Guids of jobs waiting in the
            // queue, joined with ';'.
            if (IsServer)
            {
                packet.Data.Add("SubscribedGroups", GlobalSarah.Config.FregyDestinationGroup.TrimOrDefault());
                packet.StateValues.Add("EnqueuedJobs", String.Join(";", GlobalSarah.ServerManager.JobQueue.EnqueuedGuids));
            }

            return packet;
        }

        /// <summary>
        /// Builds the same packet as the registration factory passed to the transport in
        /// Initialize.
        /// </summary>
        public void RegisterToHub()
        {
            Packet packet = NewPacket();
            packet.CommandText = "reg";
            InvokeSendPacket(packet);
        }

        private void SendAnswer(string destinationClientKey, SarahJob job)
        {
            var packet = NewPacket(destinationClientKey);
            packet.CommandText = "answer";
            packet.Data.Add("answer", job.SerializeToBase64(UTF8Encoding.Default));
            InvokeSendPacket(packet);
        }

        /// <summary>
        /// The job is base64-serialized under "job" and sent to POSServerDestinationGroup. The
        /// result comes back as an "answer" or "sarah-exception" packet.
        /// </summary>
        public void SendJob(SarahJob job)
        {
            var packet = NewPacket();
            packet.CommandText = "job";
            packet.Data.Add("job", job.SerializeToBase64(UTF8Encoding.Default));

            InvokeSendPacket(packet);
        }

        /// <summary>
        /// The job and the exception are serialized together, so a receiver can match the error to
        /// its job through ReceiveException.
        /// </summary>
        public void SendException(string destinationClientKey, SarahJob job, SarahException ex)
        {
            var packet = NewPacket(destinationClientKey);
            packet.CommandText = "sarah-exception";
            packet.Data.Add("job", job.SerializeToBase64(UTF8Encoding.Default));
            packet.Data.Add("sarah-exception", ex.SerializeToBase64(UTF8Encoding.Default));
            InvokeSendPacket(packet);
        }

        /// <summary>
        /// The reply comes back as a packet with the same command text and is handled in
        /// ReceivePacket, which raises ClientRegistrationSucessfullEvent.
        /// </summary>
        public void GetFreeDestinationGroup()
        {
            Packet packet = NewPacket();
            packet.CommandText = "get-free-destination-group";
            InvokeSendPacket(packet);
        }

        /// <summary>
        /// A hub that receives this command text through ReceivePacket answers it by calling
        /// RegisterToHub.
        /// </summary>
        public void InvokeControlClientActivity()
        {
            Packet packet = NewPacket();
            packet.CommandText = "state-request";
            InvokeSendPacket(packet);
        }

        /// <summary>
        /// Logging failures are reported here and not rethrown, so they cannot abort the job
        /// handling in ReceiveJob.
        /// </summary>
        private void LogClientRequest(string message)
		{
            try
            {
                GlobalSarah.ServerManager.LogAction(message);
            }
            catch (Exception ex)
            {
                GlobalSarah.HandleException(ex, false, message, TraceEventType.Error, null, null, MessagingServer.DeviceCode);
            }
		}
    }
}
