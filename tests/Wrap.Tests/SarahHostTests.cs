/*
 * Runs the Sarah host inside the started program. A class fixture waits for the program, makes a
 * new local store active, saves a Sarah config under a fresh profile with an Aegas device and a
 * POS client on one free port, then reloads and starts the service and waits for it and its jobs.
 * The tests drive WrapServiceWindows through its actions, HTTP and HTTPS requests, the messenger
 * and the Quartz scheduler; the HTTPS and broken-config tests restore the settings they change, as
 * one fixture serves every test in the class.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Artemis.Shared.Api;
using CommunityToolkit.Mvvm.Messaging;
using Galviren;
using Galviren.Comm.mDNS;
using Galviren.Devices.Aegas;
using Galviren.Devices.ServerService;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Storage;
using Newtonsoft.Json;
using Quartz;
using Sarah;
using Wrap.Helpers;
using Wrap.Jobs;
using Wrap.Maui.Data;
using Wrap.ModelsMessages;
using Wrap.Platforms.Windows.Services;
using Wrap.Services;
using DeviceType = Sarah.DeviceType;
using Command = Galviren.Command;
using static Wrap.Tests.Loopback;

namespace Wrap.Tests;

/// <summary>
/// Once per test run, in the running program (its services, the Windows host's Pegas hook, the Sarah
/// host WrapServiceWindows started by App.OnStart): a new local store with an Aegas device and a POS
/// client in its Sarah config, loaded and started (the Sarah console and setup, background jobs, backup and restore, the web POS's Sarah job).
/// </summary>
public sealed class SarahHostFixture : IDisposable
{
    public readonly int Port = FreePort();
    public readonly IServiceProvider Services;

    public SarahHostFixture()
    {
        ProgramStart.Wait();
        Services = ProgramStart.Services;
        var tenants = Services.GetRequiredService<ITenantContext>();
        // The scope only serves the store creation; the resulting tenant id is made active on
        // ITenantContext, taken from the root provider. Six hex characters of a Guid give the
        // store a new name in each run.
        using (var scope = Services.CreateScope())
            tenants.SetActive(scope.ServiceProvider.GetRequiredService<LocalTenantInitializer>()
                .CreateLocalTenantAsync(WrapDataFixture.Store("Sarah" + Guid.NewGuid().ToString("N")[..6])).GetAwaiter().GetResult()!.TenantId);

        // A fresh profile means a new config file, since the file name carries the profile
        // (setting.sarah.<profile>.json).
        Settings.Sarah.Profile = "host" + Guid.NewGuid().ToString("N")[..6];
        Settings.Sarah.AutoStart = true;
        Settings.Sarah.HttpServer = true;
        Settings.Sarah.SignalRServer = false;
        // An Aegas config from an event handler is used as the base; a null result falls back to a
        // new ConfigAegas, while a config of another type would make the cast throw.
        var aegas = (ConfigAegas)GlobalSarah.SarahEvents.OnInitializeDeviceConfig(DeviceType.Aegas)
            ?? new ConfigAegas();
        aegas.DeviceMode = PegasDeviceMode.eKasaAndPayTerminal;
        SarahSettingsMethods.SetSetting(new ConfigDriver
        {
            POSServerPort = Port,
            ConfigDevices =
            {
                new ConfigDevice { DeviceType = DeviceType.Aegas, Codes = { "bill1" }, ConfigDeviceInternal = aegas },
                new ConfigDevice { DeviceType = DeviceType.POSClient, Codes = { "SRV1" }, ConfigDeviceInternal = new POSClientConfig { ServerIP = "127.0.0.1", ServerPort = Port } },
            }
        });

        // ReloadConfig comes before StartService so the service starts from the config just saved.
        WrapServiceWindows.SarahServiceAction(ServiceAction.ReloadConfig);
        WrapServiceWindows.StartService();
        // Waits up to 20 seconds for the service to report started with at least nine scheduled
        // jobs; a timeout fails the fixture and with it every test in the class.
        Assert.True(SpinWait.SpinUntil(() => WrapServiceWindows.IsStarted && WrapServiceWindows.Jobs.Count >= 9, 20000));
    }

    public void Dispose() => GlobalSarah.ServerManager.StopServer(true);
}

[Collection("Program")]
public class SarahHostTests : IClassFixture<SarahHostFixture>
{
    private readonly SarahHostFixture _host;

    public SarahHostTests(SarahHostFixture host) => _host = host;

    /// <summary>
    /// A new TaskGuid per call keeps jobs apart; the command opens the drawer of the given device
    /// code.
    /// </summary>
    private static string Job(string deviceCode) => JsonConvert.SerializeObject(new SarahJob
    {
        TaskGuid = Guid.NewGuid().ToString(), CommandName = "SendXml", JobData = new JobData { Command = Command.OpenDrawer, DeviceCode = deviceCode }
    });

    [Fact]
    public async Task StartedServiceAnswersOnItsPortRunsJobsOnThePegasDeviceAndStopAndRestartChangeTheState()
    {
        // The trailing slash matters: a relative URI such as state resolves to /api/v1/state,
        // while without the slash v1 would be replaced.
        var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{_host.Port}/api/v1/") };
        WrapServiceWindows.SarahServiceAction(ServiceAction.Start);
        Assert.Equal(ServiceStateEnum.Started, WrapServiceWindows.SarahServiceState());
        var state = await http.GetStringAsync("state");
        Assert.Contains("bill1", state);
        Assert.Contains("SRV1", state);

        // a job posted to the HTTP server reaches the device the host handed to the Aegas driver
        var posted = JsonConvert.DeserializeObject<SarahJob>(await (await http.PostAsync("job", new StringContent(Job("bill1")))).Content.ReadAsStringAsync());
        Assert.False(Assert.Single(posted.ServerAnswer).IsError);

        // the web page's job through SarahServiceJob comes back as its answer; an unknown device as the error
        Assert.False(Assert.Single(JsonConvert.DeserializeObject<SarahJob>(await ServiceJob(Job("bill1"), "t1")).ServerAnswer).IsError);
        Assert.Contains("NOPE", JsonConvert.DeserializeObject<SarahException>(await ServiceJob(Job("NOPE"), "t2")).Message);

        WrapServiceWindows.SarahServiceAction(ServiceAction.Stop);
        Assert.Equal(ServiceStateEnum.Stoped, WrapServiceWindows.SarahServiceState());
        await Assert.ThrowsAsync<HttpRequestException>(() => http.GetStringAsync("state"));

        WrapServiceWindows.SarahServiceAction(ServiceAction.Restart);
        Assert.Equal(ServiceStateEnum.Started, WrapServiceWindows.SarahServiceState());
        Assert.Contains("bill1", await http.GetStringAsync("state"));
    }

    [Fact]
    public async Task PublishedServerServesHttpsWithTheShippedCertificateOnTheLanAndPublishesHttpsInMdns()
    {
        // The certificate file copied next to the test binaries, loaded with no password; its
        // thumbprint is what the client accepts.
        var shipped = X509CertificateLoader.LoadPkcs12(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "sarah_local.pfxdata")), null);
        // The IPv4 address of the first operational non-loopback interface, or loopback when there
        // is none, so the request goes to the server through a LAN address where one exists.
        var address = NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses).Select(a => a.Address)
            .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? IPAddress.Loopback;
        // The callback accepts a certificate by thumbprint alone and ignores the reported errors,
        // so a host name mismatch still passes while any other certificate fails.
        using var https = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (m, cert, c, e) => cert.Thumbprint == shipped.Thumbprint })
            { BaseAddress = new Uri($"https://{address}:{_host.Port}/api/v1/") };
        var found = new TaskCompletionSource<LanServerFoundEventArgs>();
        using var browser = new mDNSService("browser" + Guid.NewGuid().ToString("N")[..6], () => Settings.AppIdent, () => null);
        // Filtering on the fixture's port keeps other servers announced on the network from
        // completing the wait; TrySetResult tolerates repeats.
        browser.ServerFound += (s, e) => { if (e.Port == _host.Port) found.TrySetResult(e); };
        // as the setup page saves it: the HTTP server published on the LAN, with https
        Settings.Sarah.PublishHttpInMDns = true;
        Settings.Sarah.UseHttps = true;
        try
        {
            // Both settings take effect through a ReloadConfig followed by a Restart.
            WrapServiceWindows.SarahServiceAction(ServiceAction.ReloadConfig);
            WrapServiceWindows.SarahServiceAction(ServiceAction.Restart);
            Assert.Equal(ServiceStateEnum.Started, WrapServiceWindows.SarahServiceState());

            Assert.Contains("bill1", await https.GetStringAsync("state"));
            var posted = JsonConvert.DeserializeObject<SarahJob>(await (await https.PostAsync("job", new StringContent(Job("bill1")))).Content.ReadAsStringAsync());
            Assert.False(Assert.Single(posted.ServerAnswer).IsError);
            await Assert.ThrowsAsync<HttpRequestException>(() => new HttpClient().GetStringAsync($"http://{address}:{_host.Port}/api/v1/state"));

            browser.Browse();
            // Browsing starts after the restart so the announcement found carries the HTTPS flag;
            // 10 seconds without one throws TimeoutException.
            Assert.True((await found.Task.WaitAsync(TimeSpan.FromSeconds(10))).UseHttps);
        }
        finally
        {
            // Returns to plain HTTP without mDNS publishing and restarts, since the other tests in
            // the class run in no fixed order against the same host.
            Settings.Sarah.PublishHttpInMDns = false;
            Settings.Sarah.UseHttps = false;
            WrapServiceWindows.SarahServiceAction(ServiceAction.ReloadConfig);
            WrapServiceWindows.SarahServiceAction(ServiceAction.Restart);
        }
    }

    /// <summary>
    /// Sends a job as the web page does and waits for its SarahJobAnswerMessage. The handler is
    /// registered before SarahServiceJob so a fast answer is not missed; Item1 must match the tag,
    /// and Item2 is the returned JSON. The receiver is used again in finally, which keeps it alive
    /// for the weak messenger during the wait.
    /// </summary>
    private static async Task<string> ServiceJob(string json, string tag)
    {
        var answer = new TaskCompletionSource<string>();
        var receiver = new object();
        WeakReferenceMessenger.Default.Register<SarahJobAnswerMessage>(receiver, (r, m) => { if (m.Value.Item1 == tag) answer.TrySetResult(m.Value.Item2); });
        try
        {
            WrapServiceWindows.SarahServiceJob(json, tag);
            return await answer.Task.WaitAsync(TimeSpan.FromSeconds(20));
        }
        finally
        {
            WeakReferenceMessenger.Default.UnregisterAll(receiver);
        }
    }

    [Fact]
    public void StaleRunningStateWithNoListenerIsClearedBeforeStart()
    {
        // Stopping each server directly, outside the service, leaves the recorded state running
        // with nothing listening, which IsZombie reports.
        WrapServiceWindows.SarahServiceAction(ServiceAction.Start);
        foreach (var server in GlobalSarah.ServerManager.Servers)
            server.StopServer();
        Assert.True(SarahServerState.IsZombie);

        WrapServiceWindows.SarahServiceAction(ServiceAction.Start);

        Assert.True(GlobalSarah.ServerManager.IsAnyServerListening);
        Assert.Equal(ServiceStateEnum.Started, WrapServiceWindows.SarahServiceState());
    }

    [Fact]
    public void ConfigThatFailsToLoadIsNotOverwrittenByAnEmptySave()
    {
        var profile = Settings.Sarah.Profile;
        // A profile with a new random name, whose config file is then filled with text that does
        // not parse.
        Settings.Sarah.Profile = "broken" + Guid.NewGuid().ToString("N")[..6];
        try
        {
            var file = Path.Combine(SarahSettingsMethods.GetConfigDir(), $"setting.sarah.{Settings.Sarah.Profile}.json");
            File.WriteAllText(file, "{ not json");

            Assert.Null(SarahSettingsMethods.GetSetting());
            Assert.True(SarahSettingsMethods.IsLoadFailed);
            // Even with allowEmptyDevices, SetSetting refuses while IsLoadFailed is set and leaves
            // the file's text unchanged.
            Assert.False(SarahSettingsMethods.SetSetting(new ConfigDriver(), allowEmptyDevices: true));
            Assert.Equal("{ not json", File.ReadAllText(file));
        }
        finally
        {
            Settings.Sarah.Profile = profile;
            SarahSettingsMethods.GetSetting();
        }
    }

    [Fact]
    public async Task CheckUpdateAgainstTheFeedGetsNoLicenceAndOffersTheFeedsUpdate()
    {
        var data = Path.Combine(Path.GetTempPath(), "wrap-feed-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(data, "updates"));
        File.WriteAllText(Path.Combine(data, "updates", "Wrap_99.1.0.0_x64.msix"), "package");
        await using var cloud = CloudServer.CloudServerApp.Build(["--urls", "http://127.0.0.1:0", "--data", data]);
        await cloud.StartAsync();
        Settings.ArtemisApiUrl = cloud.Urls.First();
        var licences = new TaskCompletionSource<List<Sarah.License.License>>();
        var update = new TaskCompletionSource<UpdateAvailableMessage>();
        var receiver = new object();
        WeakReferenceMessenger.Default.Register<UpdateLicensesMessage>(receiver, (r, m) => licences.TrySetResult(m.Value));
        WeakReferenceMessenger.Default.Register<UpdateAvailableMessage>(receiver, (r, m) => update.TrySetResult(m));
        try
        {
            await _host.Services.GetRequiredService<CheckUpdateJob>().TriggerCheck();

            // No users.json is written for this cloud server, and the licence list sent is empty,
            // not absent.
            Assert.Empty(await licences.Task.WaitAsync(TimeSpan.FromSeconds(5)));
            var offered = await update.Task.WaitAsync(TimeSpan.FromSeconds(5));
            Assert.Equal("99.1.0.0", offered.Value);
            Assert.EndsWith("/update/files/Wrap_99.1.0.0_x64.msix", offered.DownloadUrl);
        }
        finally
        {
            WeakReferenceMessenger.Default.UnregisterAll(receiver);
            await cloud.StopAsync();
        }
    }

    [Fact]
    public async Task LocalBackupJobWritesAnArchiveTheRestoreJobReadsBack()
    {
        var folder = Path.Combine(Path.GetTempPath(), "wrap-backup-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        // The company name serves as the marker: it is saved into the archive, changed afterwards,
        // and expected back after the restore.
        Settings.LocalCompanyName = "Pred zalohou";

        Assert.Null(await RunJob("BackupLocalDataJob", new JobDataMap { { "DestFolderPath", folder } }));
        var zip = Assert.Single(Directory.GetFiles(folder, "backup.*.zip"));

        Settings.LocalCompanyName = "Po zalohe";
        Assert.Null(await RunJob("RestoreLocalDataJob", new JobDataMap { { "ZipFilePath", zip } }));
        Assert.Equal("Pred zalohou", Settings.LocalCompanyName);
    }

    // As the backup page: the job from WrapServiceWindows.Jobs, triggered with its progress; the finished message.
    private static async Task<JobExecutionException> RunJob(string name, JobDataMap data)
    {
        // Finds the job in the backup group by name, as the backup page does; Single throws unless
        // it is registered exactly once.
        var job = WrapServiceWindows.Jobs.Single(j => j.Group == "backup" && j.JobKey.Name == name);
        var finished = new TaskCompletionSource<JobExecutionException>();
        var receiver = new object();
        // Keyed on the job's JobKey so finish messages from other jobs are ignored; registered
        // before the trigger so a quick finish is still caught.
        WeakReferenceMessenger.Default.Register<JobFinishedMessage>(receiver, (r, m) => { if (m.Value.Key.Equals(job.JobKey)) finished.TrySetResult(m.JobEx); });
        try
        {
            // The progress source is registered with the ProgressSink under its id, and the id
            // reaches the job through its data map as progress_id.
            var (progress, id) = job.GetProgressInfo();
            AppServices.GetService<ProgressSink>().Register(progress, id);
            data["progress_id"] = id.ToString();
            await WrapServiceWindows.GetScheduler().TriggerJob(job.JobKey, data);
            return await finished.Task.WaitAsync(TimeSpan.FromSeconds(60));
        }
        finally
        {
            WeakReferenceMessenger.Default.UnregisterAll(receiver);
        }
    }

    [Fact]
    public async Task AutomaticBackupTriggerFollowsTheSettings()
    {
        var key = new TriggerKey("BackupLocalDataJob-auto", "backup");
        Settings.LocalBackupAutoEnabled = true;
        Settings.LocalBackupMode = (int)BackupMode.Local;
        Settings.LocalBackupFolder = Path.GetTempPath();
        Settings.LocalBackupTime = "3:30";
        Settings.LocalBackupIntervalDays = 3;
        await WrapServiceWindows.RescheduleLocalBackupAsync();
        var trigger = Assert.IsAssignableFrom<ICronTrigger>(await WrapServiceWindows.GetScheduler().GetTrigger(key));
        // Quartz cron fields are second, minute, hour, day of month, month and day of week.
        // LocalBackupTime 3:30 gives second 0, minute 30, hour 3, and an interval of 3 days gives
        // 1/3: every third day of the month, counting from the 1st.
        Assert.Equal("0 30 3 1/3 * ?", trigger.CronExpressionString);
        Assert.Equal(BackupLocalDataJob.JobKey, trigger.JobKey);

        // Google Drive without a connected account, and then switched off: no automatic backup
        Settings.LocalBackupMode = (int)BackupMode.GoogleDrive;
        Settings.LocalGoogleDriveConnected = false;
        await WrapServiceWindows.RescheduleLocalBackupAsync();
        // Google Drive mode with no connected account leaves neither the local nor the Google
        // Drive automatic trigger scheduled.
        Assert.Null(await WrapServiceWindows.GetScheduler().GetTrigger(key));
        Assert.Null(await WrapServiceWindows.GetScheduler().GetTrigger(new TriggerKey("BackupGoogleDriveDataJob-auto", "backup")));
    }
}
