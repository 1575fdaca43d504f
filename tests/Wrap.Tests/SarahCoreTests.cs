/*
 * Runs the process-wide Sarah core against a per-test temp directory. The constructor points
 * ConfigDriver at a fresh file, hooks InitDevice so that a cash drawer gets the counting
 * TestDrawer, and initialises the HTTP server, HTTP and SignalR comm factories; Dispose stops the
 * servers and unhooks. Each server test sets GlobalSarah.Config before StartServer, then sends
 * jobs through a POS client or the cloud server's Pom channel and reads the result off the
 * drawer's count. Other tests cover saving configs and filtering licences.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using Galviren;
using Galviren.Comm.Http;
using Galviren.Comm.SignalR;
using Galviren.Devices.ServerService;
using Newtonsoft.Json;
using Sarah;
using Sarah.License;
using DeviceType = Sarah.DeviceType;
using Command = Galviren.Command;
using State = Sarah.SarahGlobalEvents.StateChange.State;
using static Wrap.Tests.Loopback;

namespace Wrap.Tests;

// The Sarah core (config, servers, devices, licences), the HTTP job server and the POS client, the Pom channel.
// The core is global: the tests that use it run one at a time.
[CollectionDefinition("Sarah core", DisableParallelization = true)]
public sealed class SarahCoreCollection
{
}

[Collection("Sarah core")]
public class SarahCoreTests : IDisposable
{
    /// <summary>
    /// One drawer per test instance, and xUnit builds a new instance for each test, so Opened
    /// counts only this test's jobs.
    /// </summary>
    private readonly TestDrawer _drawer = new();
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "wrap-sarah-" + Guid.NewGuid());

    public SarahCoreTests()
    {
        ConfigDriver.ConfigFileFullName = Path.Combine(_dir, "setting.sarah.json");
        // Every device the core initialises passes through PlugIn; only cash drawers are replaced,
        // and other types keep the driver the core chooses.
        GlobalSarah.SarahEvents.InitDevice += PlugIn;
        Galviren.Comm.HttpServer.Factory.Init();
        Galviren.Comm.Http.Factory.Init();
        Galviren.Comm.SignalR.Factory.Init();
    }

    public void Dispose()
    {
        GlobalSarah.ServerManager.StopServer(true);
        GlobalSarah.SarahEvents.InitDevice -= PlugIn;
    }

    private void PlugIn(object sender, SarahGlobalEvents.InitDeviceArgs e)
    {
        if (e.DeviceType == DeviceType.CashDrawer)
            e.OutputDriver = _drawer;
    }

    [Fact]
    public async Task StartCreatesTheDevicesAndServersAndTheHttpServerRunsPostedJobsUntilStopped()
    {
        // The same port is the HTTP server's POSServerPort and the POS client's ServerPort, so the
        // client posts jobs to this process's own server.
        var port = FreePort();
        var client = new ConfigDevice { DeviceType = DeviceType.POSClient, Codes = { "SRV1" }, ConfigDeviceInternal = new POSClientConfig { ServerIP = "127.0.0.1", ServerPort = port } };
        GlobalSarah.Config = new ConfigDriver
        {
            HttpServer = true,
            POSServerPort = port,
            ConfigDevices = { new ConfigDevice { DeviceType = DeviceType.CashDrawer, Codes = { "DRAWER1" } }, client, new ConfigDevice { DeviceType = DeviceType.CashPrinter, Codes = { "PRINT1" } } }
        };
        Galviren.Devices.Printers.Factory.Init();
        var setUp = new List<CommClientType>();
        // Collects the server type of each setup event; the handler is removed in finally so a
        // throwing StartServer leaves nothing attached to the global events.
        EventHandler<SarahGlobalEvents.InitServerSetupCommArgs> onSetup = (s, e) => setUp.Add(e.ServerType);
        GlobalSarah.SarahEvents.InitServerSetupComm += onSetup;
        try
        {
            GlobalSarah.ServerManager.StartServer(true);
        }
        finally
        {
            GlobalSarah.SarahEvents.InitServerSetupComm -= onSetup;
        }

        Assert.Equal(State.Running, GlobalSarah.ServerManager.ServerState.NewState);
        // Only HttpServer is switched on in this config, so exactly one setup event fires, for the
        // HTTP server.
        Assert.Equal(new[] { CommClientType.HttpServer }, setUp);
        Assert.True(GlobalSarah.ServerManager.IsAnyServerListening);
        // OutputDevices follow the order of ConfigDevices: drawer at 0, POS client at 1, printer
        // at 2.
        Assert.Same(_drawer, GlobalSarah.OutputDevices[0].Driver);
        Assert.IsType<HttpPosClient>(GlobalSarah.OutputDevices[1].Driver);
        // a device with no config gets its family's; with no driver its state says so
        Assert.IsType<Galviren.Devices.Printers.CashPrinterConfig>(GlobalSarah.Config.ConfigDevices[2].ConfigDeviceInternal);
        Assert.False(GlobalSarah.OutputDevices[2].DeviceState.DeviceConnected);

        using var http = new HttpClient();
        var state = await http.GetStringAsync($"http://127.0.0.1:{port}/api/v1/state");
        Assert.Contains("DRAWER1", state);
        Assert.Contains("\"State\":\"Started\"", state);

        // a job sent through a POS client to this server runs on the drawer
        var answer = new HttpPosClient(client).JobExecute(new JobData { Command = Command.OpenDrawer, DeviceCode = "DRAWER1" });
        // Assert.Single requires exactly one answer entry; the drawer count then shows the job
        // reached the TestDrawer handed over by PlugIn.
        Assert.False(Assert.Single(answer).IsError);
        Assert.Equal(1, _drawer.Opened);

        // a job for a device the server lacks comes back as the error
        var error = Assert.Throws<Tools.MessageException>(() => new HttpPosClient(client).JobExecute(new JobData { Command = Command.OpenDrawer, DeviceCode = "NOPE" }));
        Assert.Contains("NOPE", error.Message);

        GlobalSarah.ServerManager.StopServer(false);
        Assert.Equal(State.Stopped, GlobalSarah.ServerManager.ServerState.NewState);
        Assert.False(GlobalSarah.ServerManager.IsAnyServerListening);
        await Assert.ThrowsAsync<HttpRequestException>(() => http.GetStringAsync($"http://127.0.0.1:{port}/api/v1/state"));
    }

    [Fact]
    public void ConfigWithoutDevicesIsNotSavedOverOneWithDevices()
    {
        new ConfigDriver { ConfigDevices = { new ConfigDevice { DeviceType = DeviceType.CashDrawer, Codes = { "DRAWER1" } } } }.Save(false);

        // Saving a device-less config with false throws and leaves the file as it was, so Load
        // still finds the one drawer; passing true writes the empty config.
        Assert.Throws<Tools.MessageException>(() => new ConfigDriver().Save(false));
        Assert.Single(ConfigDriver.Load().ConfigDevices);

        new ConfigDriver().Save(true);
        Assert.Empty(ConfigDriver.Load().ConfigDevices);
    }

    [Fact]
    public void LicencesOfTheFeedAreKeptForTheirIdentAndTypeOnly()
    {
        var storage = new FileStoragePersistVariables(Path.Combine(_dir, "variables.json"));
        var manager = new LicensesManager();
        // Three licences for app ident demo: k1 is Aegas for demo, k2 is Aegas for another ident,
        // k3 is P3Pay for demo with ValidTo a day in the past. After the save and load only k1 is
        // left, so neither the foreign ident nor the past date survives.
        manager.SetLicenses(new List<License>
        {
            new() { DeviceType = (byte)DeviceType.Aegas, AppIdent = "demo", Key = "k1" },
            new() { DeviceType = (byte)DeviceType.Aegas, AppIdent = "other", Key = "k2" },
            new() { DeviceType = (byte)DeviceType.P3Pay, AppIdent = "demo", Key = "k3", ValidTo = DateTime.Now.AddDays(-1) },
        }, "demo");
        manager.SaveLicenses(storage);

        var loaded = new LicensesManager();
        loaded.LoadLicenses(storage, "demo");
        Assert.Equal("k1", Assert.Single(loaded.GetLicenses()).Key);
        Assert.Single(loaded.GetLicense((byte)DeviceType.Aegas));
        Assert.Empty(loaded.GetLicense((byte)DeviceType.P3Pay));
        Assert.Empty(loaded.GetLicense((byte)DeviceType.CashPrinter));

        // Loading for an ident with no stored licences empties the list, so LoadLicenses replaces
        // what the manager held instead of adding to it.
        loaded.LoadLicenses(storage, "unknown");
        Assert.Empty(loaded.GetLicenses());
    }

    [Fact]
    public async Task PomServerRunsTheJobTheCloudSendsAndAnswers()
    {
        var data = Path.Combine(_dir, "cloud");
        Directory.CreateDirectory(data);
        File.WriteAllText(Path.Combine(data, "users.json"),
            """{"stores":[{"appIdent":"demo","name":"demo","users":[{"guid":"u-1","name":"Admin","email":"admin@demo.test","password":"secret","active":true}]}]}""");
        // Port 0 lets the cloud server take any free port; Urls then reports the address it
        // actually bound.
        await using var cloud = CloudServer.CloudServerApp.Build(["--urls", "http://127.0.0.1:0", "--data", data]);
        await cloud.StartAsync();
        var url = cloud.Urls.First();
        using var http = new HttpClient { BaseAddress = new Uri(url) };
        var login = await (await http.PostAsJsonAsync("/auth/login", new { email = "admin@demo.test", password = "secret", appIdent = "demo" })).Content.ReadFromJsonAsync<System.Text.Json.JsonElement>();
        var token = login.GetProperty("userCredentials").GetProperty("accessToken").GetString();

        // Only the Pom server is switched on, pointed at the cloud server's URL with the token
        // from the login.
        GlobalSarah.Config = new ConfigDriver
        {
            PomServer = true,
            PomServerUrl = url,
            PomAccessToken = token,
            ConfigDevices = { new ConfigDevice { DeviceType = DeviceType.CashDrawer, Codes = { "DRAWER1" } } }
        };
        GlobalSarah.ServerManager.StartServer(true);
        // Listening is polled for up to 10 seconds instead of being asserted right after
        // StartServer; if it never turns true the assertion fails.
        Assert.True(SpinWait.SpinUntil(() => GlobalSarah.ServerManager.IsAnyServerListening, 10000));

        var job = new SarahJob { TaskGuid = "t1", CommandName = "SendXml", JobData = new JobData { Command = Command.OpenDrawer, DeviceCode = "DRAWER1" } };
        // The job goes to the cloud server, not to Sarah; the reply is a PomJobAnswer whose Answer
        // carries the job's TaskGuid and the device answers.
        using var request = new HttpRequestMessage(HttpMethod.Post, "/sarah/jobs") { Content = new StringContent(JsonConvert.SerializeObject(job), Encoding.UTF8, "application/json") };
        request.Headers.Authorization = new("Bearer", token);
        var response = await http.SendAsync(request);
        var answer = JsonConvert.DeserializeObject<PomJobAnswer>(await response.Content.ReadAsStringAsync());

        Assert.Null(answer.Error);
        Assert.Equal("t1", answer.Answer.TaskGuid);
        Assert.False(Assert.Single(answer.Answer.ServerAnswer).IsError);
        Assert.Equal(1, _drawer.Opened);
        GlobalSarah.ServerManager.StopServer(true);
        await cloud.StopAsync();
    }

    /// <summary>
    /// Minimal cash drawer that reports an open port and counts each open request. Opened is a
    /// public field so Interlocked can take it by ref, and the atomic increment keeps the count
    /// right if server threads call it.
    /// </summary>
    private sealed class TestDrawer : IOutputDriver, ICashDrawer
    {
        public int Opened;
        public DeviceType DeviceType => DeviceType.CashDrawer;
        public string MyDeviceName => "test drawer";
        public bool PortOpen => true;
        public bool ExtOpenCashDrawer()
        {
            Interlocked.Increment(ref Opened);
            return true;
        }
    }
}
