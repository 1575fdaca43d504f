/*
 * Keeps a duplex WCF net.tcp connection to a messaging hub alive and moves packet text both ways.
 * Initialize stores the callbacks, connects once, then starts a background loop that waits on
 * controlConnectionArs or the reconnect period; on each wake the loop either rebuilds the
 * connection or resends the registration packet as a keep-alive. SendPacket runs on a task:
 * SendPacketRepeat waits for the Connected state and retries once, and LowSendPacket blocks until
 * the hub answers or a timeout passes. Send and registration failures set controlConnectionArs so
 * the loop reconnects early. Server pushes arrive in OnReceivePacketAsync and reach the stored
 * handler on another task.
 */
using Galviren.Core;
using Galviren.Properties;
using System;
using System.Diagnostics;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;

namespace Galviren.Devices.ServerService
{
  /// <summary>
  /// Callbacks are not marshalled to a captured synchronization context and may run concurrently,
  /// so OnReceivePacketAsync can execute while a send on another thread is still waiting for the
  /// hub's reply.
  /// </summary>
  [CallbackBehavior(UseSynchronizationContext = false, ConcurrencyMode = ConcurrencyMode.Multiple)]
  public class MSSClient : IMessagingHubTransportLayerProvider, IMessagingClientCallback
  {
    /// <summary>
    /// Connected is set only when a hub reply or a server callback arrives, never by opening the
    /// factory. Connecting and Reconnecting come from InitializeAndConnect and SendPacketRepeat.
    /// Disconnected comes from the factory's Faulted and Closed events, a failed connect, Close and
    /// Dispose.
    /// </summary>
    public enum ConnectionStateType
    {
      Disconnected,
      Connecting,
      Connected,
      Reconnecting
    }

    public class ConnectionStateChangedEventArgs
    {
      public ConnectionStateChangedEventArgs()
      {
        OldState = ConnectionStateType.Disconnected;
        NewState = ConnectionStateType.Disconnected;
      }

      public ConnectionStateType OldState { get; set; }
      public ConnectionStateType NewState { get; set; }
    }

    public delegate void ConnectionStateChangedEventHandler(object sender, ConnectionStateChangedEventArgs e);

    public event ConnectionStateChangedEventHandler ConnectionStateChanged;

    private object connectionStateChangedLock = new object();
    private ConnectionStateType connectionState;

    public ConnectionStateType ConnectionState
    {
      get { return connectionState; }
      // The compare and the assignment happen under the lock, and the event is raised only for a
      // real change, after the lock is released. Because of that, changes made on different
      // threads can be reported in a different order than they were applied.
      set
      {
        ConnectionStateChangedEventArgs eventArgs = null;

        lock (connectionStateChangedLock)
        {
          if (connectionState != value)
            eventArgs = new ConnectionStateChangedEventArgs { NewState = value, OldState = connectionState };
          connectionState = value;
        }

        // NOTIFY
        if (eventArgs != null)
        {
          if (ConnectionStateChanged != null)
          {
            try
            {
              // Invokujeme event
              ConnectionStateChanged?.Invoke(this, eventArgs);
            }
            catch (Exception ex)
            {
              // A throwing subscriber is logged and does not stop the caller that changed the
              // state.
              GlobalGalviren.HandleException(ex, false, ex.Message, TraceEventType.Error, null, null, DeviceCode);
            }
          }
        }
      }
    }




    /// <summary>
    /// Session id captured in Initialize and restored on WCF callback threads in
    /// OnReceivePacketAsync.
    /// </summary>
    private string sourceThreadIdent = null;
    /// <summary>
    /// Recreated on every connect; ForceCloseProxy shuts the previous one down first, and neither
    /// this field nor clientProxy is cleared afterwards.
    /// </summary>
    DuplexChannelFactory<IMessagingHub> dupFactory;
    IMessagingHub clientProxy;
    /// <summary>
    /// Wakes the background loop before its period ends; it is set on registration failures, send
    /// failures and faulted hub replies.
    /// </summary>
    AutoResetEvent controlConnectionArs = new AutoResetEvent(false);

    // Timeouty

    public int? OpenTimeout { get; set; }
    /// <summary>
    /// These timeouts are whole seconds; null falls back to the defaults in InitializeAndConnect,
    /// and changes apply from the next reconnect.
    /// </summary>
    public int? CloseTimeout { get; set; }
    public int? ReceiveTimeout { get; set; }
    public int? SendTimeout { get; set; }
    /// <summary>
    /// Reconnect loop period in seconds; null means 10, and the value is read once, when the loop
    /// starts.
    /// </summary>
    public int? ControlConnectionTimeout { get; set; }

    /// <summary>
    /// Becomes true once the first channel exists and is not reset afterwards. It chooses between
    /// Connecting and Reconnecting and forces the loop to connect until then.
    /// </summary>
    private bool clientProxyInitialized = false;

    /// <summary>
    /// Replaces any existing connection with a new one and registers on it. A failure while
    /// building or opening sets Disconnected, logs the error and calls RefreshFunction(false)
    /// without signalling the loop, so the retry waits for the loop's next period. A registration
    /// failure sets controlConnectionArs instead.
    /// </summary>
    private void InitializeAndConnect(string urlAddress)
    {
      try
      {
        // Init Client

        var bindingClient = new NetTcpBinding(SecurityMode.None);

        // Raises every size limit to the maximum so that large packet strings are not rejected by
        // the binding.
        bindingClient.ReaderQuotas = XmlDictionaryReaderQuotas.Max;
        bindingClient.MaxBufferPoolSize = int.MaxValue;
        bindingClient.MaxBufferSize = int.MaxValue;
        bindingClient.MaxReceivedMessageSize = int.MaxValue;

        bindingClient.OpenTimeout = new TimeSpan(0, 0, OpenTimeout ?? 5);   // 5 sekund pre otvorenie komunikacie
        bindingClient.CloseTimeout = new TimeSpan(0, 0, CloseTimeout ?? 5);   // 5 sekund pre zatvorenie komunikacie

        bindingClient.ReceiveTimeout = new TimeSpan(0, 0, ReceiveTimeout ?? 20 * 60);  // 20 minut pre reci.

        bindingClient.SendTimeout = new TimeSpan(0, 0, SendTimeout ?? 120);  // 120 sekund pre odoslanie prikazov serveru.

        if (GlobalGalviren.AspNetBackgroundApp)
          GlobalGalviren.HandleMessage(TraceEventType.Information, String.Format("MSS Server url address {0}", urlAddress));

        urlAddress = urlAddress.Replace("https", "http").Replace("http", "net.tcp");
        if (!urlAddress.EndsWith("/"))
          urlAddress += "/";
        urlAddress += "MessagingHub.svc";

        var endpointAddress = new EndpointAddress(urlAddress);

        // Shuts the previous factory down, sending a disconnect packet if its channel is still
        // open, before the field is overwritten.
        ForceCloseProxy();

        // Passing this as the InstanceContext makes hub pushes land in OnReceivePacketAsync on
        // this object.
        dupFactory = new DuplexChannelFactory<IMessagingHub>(new InstanceContext(this), bindingClient, endpointAddress);

        dupFactory.Closed += dupFactory_Closed;
        dupFactory.Closing += dupFactory_Closing;
        dupFactory.Opening += dupFactory_Opening;
        dupFactory.Opened += dupFactory_Opened;
        dupFactory.Faulted += dupFactory_Faulted;

        // After Open succeeds, the state stays Connecting or Reconnecting until a hub reply or a
        // callback sets Connected.
        ConnectionState = clientProxyInitialized ? ConnectionStateType.Reconnecting : ConnectionStateType.Connecting;
        dupFactory.Open();

        clientProxy = dupFactory.CreateChannel();
        // Set even if the registration below fails, so later connects count as reconnects.
        clientProxyInitialized = true;

        try
        {
          // Registration waits 1 s for the reply. A missed reply returns without error, while a
          // faulted call surfaces as PacketNotSentException and is logged by the general catch.
          LowSendPacket(GetRegistrationPacketMethod(), TimeSpan.FromMilliseconds(1000));
        }
        catch (CommunicationObjectFaultedException exx)
        {
          if (GlobalGalviren.IsDebugMSS)
            GlobalGalviren.HandleException(exx, false, String.Format("Inicializácia padla: {0}", exx.Message), TraceEventType.Warning, null, null, DeviceCode);

          // Wakes the loop. When this method was called from the loop itself, the Reset that
          // follows clears the signal, so the next retry waits a full period.
          controlConnectionArs.Set();
        }
        catch (Exception ex)
        {
          GlobalGalviren.HandleException(ex, false, ex.Message, TraceEventType.Error, null, null, DeviceCode);
          controlConnectionArs.Set();
        }
      }
      catch (Exception ex)
      {
        // Opening or channel creation failed; the loop retries after its period because the
        // channel is not open.
        ConnectionState = ConnectionStateType.Disconnected;

        GlobalGalviren.HandleException(ex, false, String.Format(Resources.MSS_ConnectionFailed2, urlAddress), TraceEventType.Error, null, null, DeviceCode);
        GlobalGalviren.RefreshFunction(false);
      }
    }

    /// <summary>
    /// Best-effort shutdown of the current factory: it sends a disconnect packet if the channel is
    /// open, then closes the factory and aborts it if Close throws. Every exception is swallowed
    /// and logged only with IsDebugMSS, and nothing happens when no factory exists yet.
    /// </summary>
    private void ForceCloseProxy()
    {
      if (dupFactory != null)
      {
        // Unhooked first so that closing the old factory does not set Disconnected through
        // dupFactory_Closed; its Faulted handler stays attached.
        dupFactory.Closed -= dupFactory_Closed;
        bool closedWell = false;
        try
        {
          try
          {
            if (IsOpen)
            {
              // The copy receives the disconnect command, so the object returned by the
              // registration delegate keeps its own command text.
              var dpPacket = GetRegistrationPacketMethod().Clone();
              dpPacket.CommandText = "disconnect";

              LowSendPacket(dpPacket, TimeSpan.FromMilliseconds(1000));
            }
          }
          catch (Exception ex)
          {
            if (GlobalGalviren.IsDebugMSS)
              GlobalGalviren.HandleException(ex, false, String.Format("Pri snahe o odpojenie: {0}", ex.Message), TraceEventType.Warning, null, null, DeviceCode);
          }

          try
          {
            // AbortCall & Close
            try
            {
              try
              {
                dupFactory.Close();
                closedWell = true;
              }
              catch (CommunicationObjectFaultedException extCommunicationObjectFaultedException)
              {
                if (GlobalGalviren.IsDebugMSS)
                  GlobalGalviren.HandleException(extCommunicationObjectFaultedException, false, String.Format("Pri snahe o close kanála: {0}", extCommunicationObjectFaultedException.Message), TraceEventType.Warning, null, null, DeviceCode);
              }
              catch (Exception ex)
              {
                if (GlobalGalviren.IsDebugMSS)
                  GlobalGalviren.HandleException(ex, false, ex.Message, TraceEventType.Error, null, null, DeviceCode);
              }
            }
            catch (Exception)
            {
            }

            // Teraz zatvarame Control Com
            if (!closedWell)
            {
              // Abort runs only when Close did not complete, releasing the factory without the
              // graceful close.
              dupFactory.Abort();
            }
          }
          catch (CommunicationObjectFaultedException extCommunicationObjectFaultedException)
          {
            if (GlobalGalviren.IsDebugMSS)
              GlobalGalviren.HandleException(extCommunicationObjectFaultedException, false, String.Format("Pri snahe o close kánala: {0}", extCommunicationObjectFaultedException.Message), TraceEventType.Warning, null, null, DeviceCode);
          }
          catch (Exception ex)
          {
            if (GlobalGalviren.IsDebugMSS)
              GlobalGalviren.HandleException(ex, false, String.Format("Pri snahe o close kanála: {0}", ex.Message), TraceEventType.Warning, null, null, DeviceCode);
          }
        }
        catch (Exception)
        {
        }
      }
    }


    // Destruktor
    ~MSSClient()
    {
      // If the object is collected, the finalizer thread also tries to send the disconnect packet
      // and close the factory.
      ForceCloseProxy();
    }

    /// <summary>
    /// Source tag passed with every logged exception; being a mutable static field, any change
    /// applies to all instances.
    /// </summary>
    public static String DeviceCode = "MSS";

    // Metódy na inicializáciu

    /// <summary>
    /// Inicializuje komunikáciu s MSS prostredím
    /// </summary>
    /// <param name="serverUrl">URL adresa aplikácie MSS</param>
    /// <param name="onReceivePacket">Metóda, ktorá je vyvolaná pri prijatí správy</param>
    /// <returns></returns>
    public void Initialize(String serverUrl, Action<String> onReceivePacket, Func<Packet> getRegistrationPacketMethod, Int32? reconnectIntervalMiliseconds = null)
    {
      // Connects synchronously, then starts the background loop on a task and returns; connection
      // failures are logged rather than thrown.
      sourceThreadIdent = ClientSessionManagement.ClientIdentThread;

      OnReceivePacket = onReceivePacket;
      GetRegistrationPacketMethod = getRegistrationPacketMethod;

      // The interval becomes whole seconds only from 1000 ms up: 2500 gives 2, while 500 is
      // ignored and the previous or default value is kept.
      if (reconnectIntervalMiliseconds != null && reconnectIntervalMiliseconds.Value >= 1000)
        ControlConnectionTimeout = reconnectIntervalMiliseconds.Value / 1000;

      InitializeAndConnect(serverUrl);

      GlobalGalviren.RunTask(() =>
      {
        var timeoutOrig = ControlConnectionTimeout ?? 10;
        TimeSpan timeout = new TimeSpan(0, 0, timeoutOrig);

        var timeoutToWait = timeout;

        bool initConnection = false;

        DateTime? startFail = null;

        // Počet pokusov
        int noOfRuns = 0;

        while (!disposed)
        {
          try
          {
            // The loop wakes on a signal or when the period ends, and both cases are handled the
            // same way, so the return value is not checked.
            controlConnectionArs.WaitOne(timeoutToWait);

            // Zasleepovanie, lebo ked to padne rovno, je prilis hlucny cyklus
            if (startFail != null)
            {
              // Keeps about 1 s between a failure and the next attempt: if 300 ms have passed
              // since the failure, the loop sleeps another 700 ms.
              var ms = (int)(DateTime.Now - startFail.Value).TotalMilliseconds;
              if (ms < 900)
                Thread.Sleep(1000 - ms);

              // After more than ten consecutive failures, an extra pause grows in 5 s steps with
              // noOfRuns / 10 and caps at 25 s: 11 failures wait 5 s, 25 wait 10 s, 50 or more
              // wait 25 s.
              if (noOfRuns > 10)
              {
                GlobalGalviren.HandleMessage(TraceEventType.Information, string.Format(Resources.MSS_ReconnectingFailed, noOfRuns, 5 * Math.Min(5, noOfRuns / 10)));
                Thread.Sleep(5000 * Math.Min(5, noOfRuns / 10));
              }
            }

            if (disposed)
              break;

            // Manuálne zatvorenie spojenia alebo zlázanie stavu ako !IsOpen
            if (initConnection || !clientProxyInitialized || !IsConnected)
            {
              // Ukonči spojenie
              try
              {
                // Reached after a caught failure, before any channel exists, or when the channel
                // is not Opened; ConnectionState is not consulted here.
                ForceCloseProxy();
              }
              catch (Exception ex)
              {
                GlobalGalviren.HandleException(ex, false, ex.Message, TraceEventType.Error, null, null, DeviceCode);
              }

              // Vytvorí sa nové spojenie k serveru (s tým, že dochádza aj k prihláseniu k serveru)
              InitializeAndConnect(serverUrl);
              // Clears signals raised during the reconnect, such as a failed registration, so the
              // loop waits a full period before trying again.
              controlConnectionArs.Reset();

              initConnection = false;

              timeoutToWait = timeout;
              // Skips the keep-alive; the new connection is re-registered on the next wake.
              continue;
            }
            else if (IsConnected)
            {
              // Nastavenie registrácie
              if (disposed)
                break;

              // Resending the registration with a 5 s wait acts as a keep-alive. Its reply sets
              // Connected, which is what ends the wait in SendPacketRepeat, and a missed reply is
              // not treated as a failure.
              LowSendPacket(GetRegistrationPacketMethod(), TimeSpan.FromMilliseconds(5000));
              timeoutToWait = timeout;

              startFail = null;
              noOfRuns = 0;
            }
          }
          catch (Exception ex)
          {
            // Faulted-channel exceptions are not logged here, but any exception forces a reconnect
            // at the next wake, one second later.
            if (!(ex is CommunicationObjectFaultedException))
              GlobalGalviren.HandleException(ex, false, ex.Message, TraceEventType.Error, null, null, DeviceCode);

            timeoutToWait = TimeSpan.FromMilliseconds(1000);

            initConnection = true;
            startFail = DateTime.Now;
            noOfRuns++;
          }

        }
      });
    }

    /// <summary>
    /// Signals that the hub call faulted; SendPacketRepeat catches it to retry, and other callers
    /// see it as an ordinary exception.
    /// </summary>
    [Serializable]
    public class PacketNotSentException : Exception
    {
      public PacketNotSentException()
      {
      }
      public PacketNotSentException(string message) : base(message)
      {
      }
      public PacketNotSentException(string message, Exception inner) : base(message, inner)
      {
      }
      protected PacketNotSentException(
      System.Runtime.Serialization.SerializationInfo info,
      System.Runtime.Serialization.StreamingContext context)
        : base(info, context)
      {
      }
    }

    /// <summary>
    /// Odošle packet na MSS server.
    /// </summary>
    /// <param name="packet"></param>
    public Task SendPacket(Packet packet)
    {
      // When disposed, returns null instead of a task. Otherwise the work inside catches every
      // exception, logs it and wakes the loop, so the returned task completes without an exception
      // even when the packet was not delivered.
      if (disposed)
      {
        if (GlobalGalviren.IsDebugMSS)
          GlobalGalviren.HandleMessage(TraceEventType.Information, String.Format("disposed: {0}", packet.CommandText));

        return null;
      }

      return GlobalGalviren.RunTask(() =>
      {
        // Tu musime osetrit odosielanie paketu znova, ak nam vypadne spojenie v priebehu zasielania (SendPacketAsync bol volany pred padom)
        try
        {
          // Starts at attempt 0 with a 3 s reply timeout.
          SendPacketRepeat(packet, 0, TimeSpan.FromMilliseconds(3000));
        }
        catch (Exception ex)
        {
          GlobalGalviren.HandleException(ex, false, ex.Message, TraceEventType.Error, null, null, DeviceCode);
          controlConnectionArs.Set();
        }
      });
    }

    /// <summary>
    /// Makes up to two attempts (iterationNo 0 and 1) and throws when a third would start. Each
    /// attempt first waits for Connected, polling every 400 ms for up to 5 s, and counts as failed
    /// if it never arrives; a PacketNotSentException also moves on to the next attempt. On disposal
    /// it returns silently and the packet is dropped.
    /// </summary>
    private void SendPacketRepeat(Galviren.Packet packet, int iterationNo, TimeSpan receiveTimeout)
    {
      if (iterationNo >= 2)
        throw new Exception(String.Format("Message '{1}' cannot be sent (iterationNo:{2}). Packet:{0}", packet.Guid, packet.CommandText, iterationNo));

      // Start

      if (!clientProxyInitialized || ConnectionState != MSSClient.ConnectionStateType.Connected)
      {
        // On an open channel, waking the loop leads to a registration resend whose reply sets
        // Connected and ends this wait; on a closed channel the loop reconnects first.
        ConnectionState = MSSClient.ConnectionStateType.Reconnecting;
        controlConnectionArs.Set();

        var beginWait = DateTime.Now;

        while ((DateTime.Now - beginWait).TotalSeconds < 5)
        {
          if (disposed)
            return;

          if (!clientProxyInitialized || ConnectionState != MSSClient.ConnectionStateType.Connected)
          {
            if (GlobalGalviren.IsDebugMSS)
              GlobalGalviren.HandleMessage(TraceEventType.Information, String.Format("waiting for initialization: {0}", packet.CommandText));
            Thread.Sleep(400);
          }
          else
          {
            if (GlobalGalviren.IsDebugMSS)
              GlobalGalviren.HandleMessage(TraceEventType.Information, String.Format("Initialized: {0}", packet.CommandText));
            break;
          }
        }
      }

      // End

      if (disposed)
        return;

      if (!clientProxyInitialized || ConnectionState != MSSClient.ConnectionStateType.Connected)
      {
        SendPacketRepeat(packet, ++iterationNo, receiveTimeout);
        return;
      }

      try
      {

        if (GlobalGalviren.IsDebugMSS)
          if (packet.CommandText != "reg")
            GlobalGalviren.HandleMessage(TraceEventType.Information, String.Format("sending: {0} / {1}", packet.CommandText, packet.Guid));

        LowSendPacket(packet, receiveTimeout);
      }
      catch (PacketNotSentException)
      {
        // Other exception types propagate to SendPacket, which logs them.
        SendPacketRepeat(packet, ++iterationNo, receiveTimeout);
      }
    }

    /// <summary>
    /// Odošle packet na MSS server.
    /// </summary>
    /// <param name="packet"></param>
    private void LowSendPacket(Packet packet, TimeSpan receiveTimeout)
    {
      // Ostrih packet
      var message = packet.Serialize();
      // Sends one packet and blocks until the hub answers or receiveTimeout passes; the text of
      // the reply is not used. It throws PacketNotSentException when the call cannot start on a
      // faulted channel or when a faulted reply arrives in time, and in both cases it wakes the
      // loop.
      message = Compress(message);

      // Pred poslaním zablokujeme jeho odosielanie kvôli reštartu
      AutoResetEvent ars = new AutoResetEvent(false);
      bool sendFailed = false;
      try
      {
        if (GlobalGalviren.IsDebugParams("RawMSSLog"))
          GlobalGalviren.HandleMessage(TraceEventType.Information, "Sending: " + message.Replace("\r", "").Replace("\n", "").Replace("\t", ""));

        // Captured here because the continuation runs on another thread and must restore this
        // session id.
        var srcSession = ClientSessionManagement.ClientIdentThread;

        // Spustíme task, ktorý odošle prečkatú request správu od vstupného zariadenia, čaka na odpoveď od MSS servera s nejakou message o prijatí alebo spracovaní správy

        clientProxy.OnSendPacketAsync(message).ContinueWith(t =>
        {
          if (!String.IsNullOrWhiteSpace(srcSession))
            ClientSessionManagement.SetCurrentSessionId(srcSession);

          if (t.IsFaulted)
          {
            if (GlobalGalviren.IsDebugMSS)
              GlobalGalviren.HandleException(t.Exception != null ? t.Exception.GetBaseException() : t.Exception, false, String.Format("Odpoveď hubu zlyhala: {0}", t.Exception?.GetBaseException()?.Message), TraceEventType.Warning, null, null, DeviceCode);

            sendFailed = true;
            controlConnectionArs.Set();

          }
          // Ak nemáme chybu kalkulácie tasku - dá sa ukladať odpoveď

          else
          {
            // A successful reply proves the link works, so this is where both sends and
            // registrations mark the client Connected.
            ConnectionState = MSSClient.ConnectionStateType.Connected;

            if (GlobalGalviren.IsDebugMSS)
              if (packet.CommandText != "reg")
                GlobalGalviren.HandleMessage(TraceEventType.Information, string.Format("received: {0} / {2}", packet.CommandText, null, packet.Guid));
          }

          // Releases the waiting sender. If the sender already gave up after the timeout,
          // sendFailed is set too late to be seen, but the loop is still signalled.
          ars.Set();
          // Nesmie byt ExecuteAsynchronously (kedze tato metoda je vykonavana syncronne)

        }, TaskContinuationOptions.ExecuteSynchronously);

      }
      catch (CommunicationObjectFaultedException exCommunicationObjectFaultedException)
      {
        // Faults whose message contains this text are logged only with IsDebugMSS; other faults
        // are logged regardless.
        if (!exCommunicationObjectFaultedException.Message.Contains("The server did not provide a meaningful reply") || GlobalGalviren.IsDebugMSS)
          GlobalGalviren.HandleException(exCommunicationObjectFaultedException, false, exCommunicationObjectFaultedException.Message, TraceEventType.Error, null, null, DeviceCode);

        controlConnectionArs.Set();

        throw new PacketNotSentException();
      }

      // The result is ignored: a timeout is not a failure, only a faulted reply seen before this
      // point is.
      ars.WaitOne(receiveTimeout);

      if (sendFailed)
        throw new PacketNotSentException();


    }

    /// <summary>
    /// A fault of the current factory, or of an old one whose handler is still attached, marks the
    /// client Disconnected.
    /// </summary>
    private void dupFactory_Faulted(object sender, EventArgs e)
    {
      ConnectionState = MSSClient.ConnectionStateType.Disconnected;

      if (GlobalGalviren.IsDebugMSS)
        GlobalGalviren.HandleMessage(TraceEventType.Information, "WCF - faulted");
    }

    private void dupFactory_Opened(object sender, EventArgs e)
    {
      if (GlobalGalviren.IsDebugMSS)
        GlobalGalviren.HandleMessage(TraceEventType.Information, "WCF - opened");
    }

    private void dupFactory_Opening(object sender, EventArgs e)
    {
      if (GlobalGalviren.IsDebugMSS)
        GlobalGalviren.HandleMessage(TraceEventType.Information, "WCF - opening");
    }

    private void dupFactory_Closing(object sender, EventArgs e)
    {
      if (GlobalGalviren.IsDebugMSS)
        GlobalGalviren.HandleMessage(TraceEventType.Information, "WCF - closing");
    }

    /// <summary>
    /// Fires only for the current factory, since ForceCloseProxy removes this handler before
    /// closing an old one.
    /// </summary>
    private void dupFactory_Closed(object sender, EventArgs e)
    {
      ConnectionState = MSSClient.ConnectionStateType.Disconnected;

      if (GlobalGalviren.IsDebugMSS)
        GlobalGalviren.HandleMessage(TraceEventType.Information, "WCF - closed");
    }

    /// <summary>
    /// Uzatvorí komunikáciu s MSS prostredím
    /// </summary>
    public void Close()
    {
      // The background loop keeps running, so on its next wake it finds the channel not open and
      // reconnects; only Dispose stops it.
      ForceCloseProxy();
      ConnectionState = ConnectionStateType.Disconnected;
    }

    public void Dispose()
    {
      // Set first so the loop and pending sends stop. The loop is not signalled, so it exits after
      // its current wait, up to one period later.
      disposed = true;

      Close();

      ConnectionState = ConnectionStateType.Disconnected;
    }

    // Helper - kvôli tomu, že exceptionsy prichádzajú v podobe |**| Here
    internal void ThrowEx(Exception ex)
    {
      // Expects the message to hold text between two "|**| " markers and rethrows that text as a
      // new exception with the original as inner; for example, "A|**| boom|**| B" yields "boom". A
      // failing log call does not prevent the throw.
      if (ex != null)
        if (ex.Message.IndexOf("|**| ") >= 0)
          ex = new Exception(ex.Message.Substring(ex.Message.IndexOf("|**| ") + "|**| ".Length, ex.Message.IndexOf("|**| ", ex.Message.IndexOf("|**| ") + "|**| ".Length) - ex.Message.IndexOf("|**| ") - "|**| ".Length), ex);

      try
      {
        GlobalGalviren.HandleException(ex, false, ex.Message, TraceEventType.Error, null, null, DeviceCode);
      }
      catch (Exception)
      {
      }

      throw ex;
    }

    /// <summary>
    /// Both are set by Initialize. The registration factory is called on every connect, keep-alive
    /// and disconnect, so it must be set before any connection is made.
    /// </summary>
    private Action<String> OnReceivePacket { get; set; }
    private Func<Packet> GetRegistrationPacketMethod { get; set; }

    /// <summary>
    /// True only when a proxy exists and its channel is in the Opened state; it reflects the
    /// channel, not ConnectionState.
    /// </summary>
    public bool IsOpen
    {
      get
      {
        try
        {
          return clientProxy is ICommunicationObject channel && channel.State == CommunicationState.Opened;
        }
        catch (Exception ex)
        {
          GlobalGalviren.HandleException(ex, false, ex.Message, TraceEventType.Error, null, null, DeviceCode);
          return false;
        }
      }
    }

    #region IMessagingHubTransportLayerProvider Members

    bool disposed = false;

    /// <summary>
    /// Synchronous variant: it skips decompression and the session restore, runs the handler on the
    /// calling thread and returns null.
    /// </summary>
    public string ReceivePacket(string packetData)
    {
      if (disposed)
        return null;

      OnReceivePacket?.Invoke(packetData);
      return null;
    }

    /// <summary>
    /// Restores the captured session id, marks the link Connected and hands the text to the handler
    /// on a separate task, so the WCF callback returns at once; the state is updated even after
    /// disposal.
    /// </summary>
    public Task OnReceivePacketAsync(string packetData)
    {
      if (sourceThreadIdent != null)
        ClientSessionManagement.SetCurrentSessionId(sourceThreadIdent);

      ConnectionState = MSSClient.ConnectionStateType.Connected;

      packetData = Decompress(packetData);

      if (GlobalGalviren.IsDebugParams("RawMSSLog"))
        GlobalGalviren.HandleMessage(TraceEventType.Information, "Receiving: " + packetData.Replace("\r", "").Replace("\n", "").Replace("\t", ""));

      if (!disposed)
        if (OnReceivePacket != null)
        {
          GlobalGalviren.RunTask(() =>
          {
            OnReceivePacket?.Invoke(packetData);
          });
        }

      return Task.CompletedTask;
    }

    /// <summary>
    /// All three follow IsOpen, so IsListening and IsConnected are identical and IsDisconnected is
    /// their negation.
    /// </summary>
    public bool IsListening
    {
      get { return IsOpen; }
    }

    public bool IsConnected
    {
      get { return IsOpen; }
    }

    public bool IsDisconnected
    {
      get { return !IsOpen; }
    }

    #endregion

    #region IMessagingHubTransportLayerProvider Members


    /// <summary>
    /// Both return the input unchanged. LowSendPacket and OnReceivePacketAsync apply them, so a
    /// real encoding here needs the matching step on the hub side.
    /// </summary>
    public string Compress(string data)
    {
      return data;
    }

    public string Decompress(string data)
    {
      return data;
    }

    #endregion
  }
}
