/*
 * Exercises MSS messaging together with the Sarah job core. Each hub is built with a real
 * MSSClient, and its transport is then swapped by reflection for a queue that records outgoing
 * packets. Incoming packets are fed in through the client's OnReceivePacketAsync, and what the hub
 * sends back is read from the queue. The tests share static GlobalSarah state (Config,
 * OutputDevices, SarahEvents). Tests in one xUnit collection don't run in parallel, and the job
 * test removes its drawer from OutputDevices in a finally block.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using Galviren;
using Galviren.Devices.ServerService;
using Sarah;
using DeviceType = Sarah.DeviceType;
using Command = Galviren.Command;
using static Wrap.Tests.Loopback;

namespace Wrap.Tests;

// MSS / Fregy messaging and the Sarah core it runs jobs through.
[Collection("Sarah core")]
public class GalvirenMssTests
{
    [Fact]
    public void FactoryAnswersInitServerForMssOnly()
    {
        Galviren.Comm.Mss.Factory.Init();

        Assert.IsType<MessagingServer>(GlobalSarah.SarahEvents.OnInitServer(CommClientType.MSS));
        Assert.Null(GlobalSarah.SarahEvents.OnInitServer(CommClientType.MessagingClient));
    }

    [Fact]
    public void JobFromTheHubRunsOnTheDeviceAndErrorsComeBackWhereTheReceiverReads()
    {
        UseTempConfig();
        GlobalSarah.Config.PomServerUrl = "http://127.0.0.1:1/";
        var drawer = new TestDrawer();
        // The drawer is registered under the code DRAWER1, which the first job names; the second
        // job's code NOPE matches no registered device.
        GlobalSarah.OutputDevices.Add(new OutputDevice(new ConfigDevice { DeviceType = DeviceType.Aegas, Codes = { "DRAWER1" } }, drawer));

        // sarah-A is the hub the jobs are addressed to. pos-1 is the sender named in
        // SourceClientKey. Each hub records its outgoing packets in its own queue.
        var (server, serverClient, sent) = StartHub("sarah-A");
        var (pos, posClient, _) = StartHub("pos-1");
        try
        {
            // a job for the drawer: answered with "answer" to the sender
            serverClient.OnReceivePacketAsync(JobPacket("t1", "DRAWER1").Serialize());
            // The receive call above is not awaited, so WaitFor blocks for up to 5 seconds until
            // the hub's reply reaches the recording queue.
            var answerPacket = WaitFor(sent);
            Assert.Equal("answer", answerPacket.CommandText);
            Assert.Equal(new[] { "pos-1" }, answerPacket.DestinationGroups);
            // The answer travels as a base64 SarahJob in Data["answer"], encoded the same way
            // JobPacket encodes the job.
            var answer = SarahJob.DeserializeFromBase64((string)answerPacket.Data["answer"], UTF8Encoding.Default);
            Assert.Equal("t1", answer.TaskGuid);
            Assert.False(Assert.Single(answer.ServerAnswer).IsError);
            Assert.Equal(1, drawer.Opened);

            // a job for a device the server lacks: the error goes back and the sender's hub reads it
            serverClient.OnReceivePacketAsync(JobPacket("t2", "NOPE").Serialize());
            var errorPacket = WaitFor(sent);
            Assert.Equal("sarah-exception", errorPacket.CommandText);

            SarahException received = null;
            using var got = new ManualResetEventSlim();
            // The handler is attached before the packet goes in, because the unawaited receive may
            // raise the event before the next line runs.
            pos.ReceiveAnswerEvent += (p, job, ex) => { received = ex; got.Set(); };
            // the first packet the sender's hub gets, with no hub state in it
            posClient.OnReceivePacketAsync(errorPacket.Serialize());
            Assert.True(got.Wait(5000));
            Assert.Equal("t2", received.TaskGuid);
            Assert.Contains("NOPE", received.Message);
        }
        finally
        {
            // Clearing OutputDevices keeps the test drawer out of later tests that read the shared
            // GlobalSarah state.
            serverClient.Dispose();
            posClient.Dispose();
            GlobalSarah.OutputDevices.Clear();
        }
    }

    [Fact]
    public void ClientAgainstAClosedPortReconnectsAtItsInterval()
    {
        int sends = 0;
        var states = new List<MSSClient.ConnectionStateType>();
        var client = new MSSClient();
        client.ConnectionStateChanged += (_, e) => { lock (states) states.Add(e.NewState); };
        try
        {
            client.Initialize($"http://127.0.0.1:{ClosedPort()}/", _ => { }, () =>
            {
                Interlocked.Increment(ref sends);
                return new Packet { Guid = Guid.NewGuid().ToString(), CommandText = "reg", DestinationGroups = new(), Data = new() };
            }, 1000);
            // At a 1000 ms interval, about three attempts fit into 3 seconds. sends counts calls
            // of the registration-packet callback, and the range 3 to 7 leaves room for timing.
            Thread.Sleep(3000);

            Assert.Equal(MSSClient.ConnectionStateType.Reconnecting, client.ConnectionState);
            Assert.InRange(sends, 3, 7);
            lock (states)
                Assert.Equal(new[] { MSSClient.ConnectionStateType.Connecting, MSSClient.ConnectionStateType.Reconnecting }, states);
        }
        finally
        {
            client.Dispose();
        }
    }

    [Fact]
    public void ConfigDriverSurvivesSaveAndLoad()
    {
        UseTempConfig();
        var config = new ConfigDriver
        {
            FregyServer = true,
            FregyServerUrl = "http://127.0.0.1:8080/",
            FregyDestinationGroup = "grp",
            FregyClientReconnectIntervalMs = 5000,
            ServerClientKey = "key",
            ConfigDevices = { new ConfigDevice { DeviceType = DeviceType.Aegas, Codes = { "P1" }, ConfigDeviceInternal = new TestConfig { Port = "COM3" } } }
        };
        config.Save();

        var loaded = ConfigDriver.Load();

        Assert.False(loaded.LoadFailed);
        Assert.True(loaded.FregyServer);
        Assert.Equal(("http://127.0.0.1:8080/", "grp", 5000, "key"),
            (loaded.FregyServerUrl, loaded.FregyDestinationGroup, loaded.FregyClientReconnectIntervalMs, loaded.ServerClientKey));
        var device = Assert.Single(loaded.ConfigDevices);
        Assert.Equal((DeviceType.Aegas, "P1"), (device.DeviceType, Assert.Single(device.Codes)));
        // IsType checks that the device's own settings come back as a TestConfig, not just that
        // their values match.
        Assert.Equal("COM3", Assert.IsType<TestConfig>(device.ConfigDeviceInternal).Port);
    }

    private static void UseTempConfig()
    {
        // Each call points the config file at a new random folder under the temp path, so Save and
        // Load here don't meet an earlier test's file. GlobalSarah.Config is replaced with a fresh
        // ConfigDriver.
        ConfigDriver.ConfigFileFullName = Path.Combine(Path.GetTempPath(), "wrap-tests-" + Guid.NewGuid(), "setting.sarah.json");
        GlobalSarah.Config = new ConfigDriver();
    }

    /// <summary>
    /// Returns whatever Loopback.FreePort gives; the tests use that address as a server that is not
    /// there.
    /// </summary>
    private static int ClosedPort() => FreePort();

    // The hub with its real MSSClient (against a closed port); what the hub sends is recorded instead of going to the wire.
    private static (MessagingServerHub hub, MSSClient client, BlockingQueue sent) StartHub(string clientKey)
    {
        var hub = new MessagingServerHub(clientKey);
        hub.Initialize(true, null, 1000, $"http://127.0.0.1:{ClosedPort()}/", null);
        var client = (MSSClient)hub.TransportProvider;
        var sent = new BlockingQueue();
        // Only the hub's transport is replaced. The returned client is what tests feed incoming
        // packets through, while the hub's outgoing packets land in the queue.
        typeof(MessagingServerHub).GetProperty("TransportProvider", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(hub, sent);
        return (hub, client, sent);
    }

    private static Packet JobPacket(string taskGuid, string deviceCode)
    {
        // The job opens the drawer with the given device code. It is serialized to base64 into
        // Data["job"] and addressed from pos-1 to group sarah-A, with server and client state
        // attached.
        var job = new SarahJob { TaskGuid = taskGuid, CommandName = "SendXml", JobData = new JobData { Command = Command.OpenDrawer, DeviceCode = deviceCode } };
        return new Packet
        {
            Guid = Guid.NewGuid().ToString(),
            CommandText = "job",
            SourceClientKey = "pos-1",
            DestinationGroups = new() { "sarah-A" },
            Data = new() { ["job"] = job.SerializeToBase64(UTF8Encoding.Default) },
            ServerState = new ServerStateData { ServerName = "hub", ServerVersion = "1", ServerState = "ok" },
            ClientsState = new Dictionary<string, ClientStateData> { ["sarah-A"] = new ClientStateData() }
        };
    }

    private static Packet WaitFor(BlockingQueue sent)
    {
        // TryTake waits up to 5000 ms; a timeout fails the assertion instead of hanging the test.
        Assert.True(sent.Packets.TryTake(out var packet, 5000));
        return packet;
    }

    /// <summary>
    /// Its status properties always report a live connection, Initialize does nothing, and
    /// SendPacket only records the packet.
    /// </summary>
    private class BlockingQueue : IMessagingHubTransportLayerProvider
    {
        public System.Collections.Concurrent.BlockingCollection<Packet> Packets { get; } = new();
        public bool IsListening => true;
        public bool IsConnected => true;
        public bool IsDisconnected => false;
        public void Dispose() { }
        public void Initialize(string serverUrl, Action<string> onReceivePacket, Func<Packet> getRegistrationPacketMethod, int? reconnectIntervalMiliseconds = null) { }
        public Task SendPacket(Packet packet)
        {
            Packets.Add(packet);
            return Task.CompletedTask;
        }
    }

    private class TestDrawer : IOutputDriver, ICashDrawer
    {
        public int Opened;
        public DeviceType DeviceType => DeviceType.Aegas;
        public string MyDeviceName => "drawer";
        public bool PortOpen => true;
        /// <summary>
        /// Counts each opening and reports success, since the incremented count is at least 1.
        /// </summary>
        public bool ExtOpenCashDrawer() => ++Opened > 0;
    }

    public class TestConfig : IConfigDevice
    {
        public string Port { get; set; }
        /// <summary>
        /// Allows every operation, so no device check refuses a job because of this config.
        /// </summary>
        public bool IsPossible(Operation operation) => true;
    }
}
