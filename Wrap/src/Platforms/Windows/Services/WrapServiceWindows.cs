/*
 * Runs the Windows host for the app's background services. It initializes the Sarah core once,
 * starts the Quartz scheduler on a worker thread, and starts, stops, restarts or reloads the Sarah
 * server on request. Static flags record which setup steps and event subscriptions have already
 * run, so repeated start calls skip that work. LoadSarahSetting rebuilds the configuration from
 * the app Settings each time it runs, and network changes are debounced before the core hears of
 * them. Scheduler setup adds listeners and the system, update and backup jobs, then builds a cron
 * trigger for automatic backups from Settings.
 */
using AsyncAwaitBestPractices;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;
using Quartz;
using Quartz.Impl.Matchers;
using Sarah;
using Galviren.Comm.HttpServer;
using Sarah.Core;
using Galviren.Devices.Drawer;
using System.Collections.ObjectModel;
using System.Net.NetworkInformation;
using Wrap.Devices.Portos;
using Wrap.Helpers;
using Wrap.Jobs;
using Wrap.ModelsMessages;
using Wrap.Properties;
using Wrap.Services;

namespace Wrap.Platforms.Windows.Services;

internal static class WrapServiceWindows
{
    private static readonly string TAG = "WrapServiceWindows";
    private const string RequiresInternetKey = "requires_internet";
    /// <summary>
    /// Assigned only in CreateQuartzAsync. GetScheduler returns it with the null-forgiving
    /// operator, so callers get null until the scheduler has been created.
    /// </summary>
    private static IScheduler? _scheduler;
    /// <summary>
    /// Guards the event subscriptions and the network registration in InitializeSarah, so each
    /// handler is attached once.
    /// </summary>
    private static bool _initializedFirst;
    private static bool _sarahInitialized;
    private static readonly object _networkChangeLock = new();
    /// <summary>
    /// Delay in milliseconds. Each new network event pushes the evaluation this far out again, so a
    /// burst of changes produces one connectivity event 1.5 s after the last change.
    /// </summary>
    private const int NetworkChangeDebounceMs = 1500;
    private static System.Threading.Timer? _networkChangeDebounceTimer;
    private static bool _networkChangeRegistered;
    /// <summary>
    /// Cleared at the start of CreateQuartzAsync. GetJobDetailState matches on JobKey equality and
    /// returns null when no entry matches.
    /// </summary>
    public static ObservableCollection<JobDetailState> Jobs { get; } = new();
    public static IScheduler GetScheduler() => _scheduler!;
    public static JobDetailState? GetJobDetailState(JobKey key)
        => Jobs.FirstOrDefault(j => j.JobKey?.Equals(key) == true);
    /// <summary>
    /// Counts as started only when the scheduler exists, has been started and is not in standby. A
    /// scheduler that has been created but not yet started reads as false.
    /// </summary>
    public static bool IsSchedulerStarted => _scheduler?.IsStarted == true && !_scheduler.InStandbyMode;
    public static bool IsSarahServerRunning =>
        Sarah.GlobalSarah.ServerManager?.IsAnyServerListening == true;
    public static bool IsStarted { get; private set; }
    /// <summary>
    /// Start passes userStart: true, so a manual start bypasses the auto-start gate. ServiceAction
    /// values without a case do nothing.
    /// </summary>
    public static void SarahServiceAction(ServiceAction action)
    {
        switch (action)
        {
            case ServiceAction.Start: StartService(userStart: true); break;
            case ServiceAction.Stop: StopSarahServer(); break;
            case ServiceAction.Restart: RestartSarahServer(); break;
            case ServiceAction.ReloadConfig: ReloadSarahConfigService(); break;
        }
    }
    public static ServiceStateEnum SarahServiceState() =>
        IsSarahServerRunning ? ServiceStateEnum.Started : ServiceStateEnum.Stoped;
    public static ServiceStateEnum WrapServiceState() =>
        IsStarted ? ServiceStateEnum.Started : ServiceStateEnum.Stoped;
    /// <summary>
    /// Exceptions are logged and not rethrown, so the caller gets no signal of failure.
    /// </summary>
    public static void StartService(bool userStart = false)
    {
        try
        {
            // Runs before EnsureHostRunning, which calls it again. That second call returns at
            // once because the flag is already set.
            InitializeSarah();
            EnsureHostRunning();
            // At launch the server starts only when the settings allow its automatic start.
            if (userStart || SarahStartupGate.CanAutoStart())
                StartSarahServer();
            else
                LogTools.LogInfo(TAG, "Sarah auto-start blocked: " + SarahStartupGate.DescribeBlockedReason());
        }
        catch (Exception ex) {
            LogTools.LogError(TAG, $"Windows StartService failed: {ex}");
        }
    }
    /// <summary>
    /// Returns before Quartz exists, because creation runs on the thread pool. IsStarted becomes
    /// true only after CreateQuartzAsync succeeds, or at once if the scheduler was already running.
    /// </summary>
    public static void EnsureHostRunning()
    {
        InitializeSarah();
        if (!IsSchedulerStarted)
        {
            LogTools.LogInfo(TAG, "Inicializujem Quartz scheduler (Windows).");
            _ = Task.Run(async () =>
            {
                try
                {
                    await CreateQuartzAsync();
                    // Start is fire-and-forget, so IsStarted can be set before the scheduler
                    // itself reports that it has started.
                    _scheduler?.Start().SafeFireAndForget();
                    IsStarted = true;
                    LogTools.LogInfo(TAG, "Quartz scheduler spustený (Windows).");
                }
                catch (Exception ex)
                {
                    LogTools.LogError(TAG, $"Quartz start failed: {ex}");
                }
            });
        }
        else IsStarted = true;
    }
    public static void StartSarahServer()
    {
        try
        {
            // Prevents a second start while any server is already listening.
            if (IsSarahServerRunning)
            {
                LogTools.LogInfo(TAG, "Sarah server already listening — skipping start.");
                return;
            }

            SarahServerState.ClearZombieBeforeStart(msg => LogTools.LogInfo(TAG, msg));

            LogTools.LogInfo(TAG, "Sarah server is starting (Windows).");
            // The null-conditional call means that a missing ServerManager silently skips the
            // start.
            Sarah.GlobalSarah.ServerManager?.StartServer(updateAndDictionaries: true);
        }
        catch (Exception ex)
        {
            LogTools.LogError(TAG, $"Sarah server start failed: {ex}");
        }
    }
    public static void StopSarahServer()
    {
        try
        {
            // Stops only when SarahServerState reports that a stop is needed, and never forces it.
            if (SarahServerState.NeedsStop)
            {
                Sarah.GlobalSarah.ServerManager.StopServer(forceStop: false);
            }
        }
        catch (Exception ex)
        {
            LogTools.LogError(TAG, $"Stop Sarah server failed: {ex}");
        }
    }
    public static void RestartSarahServer()
    {
        // If the server still reports listening after the stop, StartSarahServer's own check skips
        // the start.
        StopSarahServer();
        StartSarahServer();
    }
    public static void ReloadSarahConfigService()
    {
        // Rebuilds GlobalSarah.Config from Settings before the manager loads it. InitializeSarah
        // is not run again, so the event subscriptions stay as they are.
        LoadSarahSetting();
        Sarah.GlobalSarah.ServerManager.LoadNewConfig(false, false);
        Sarah.GlobalSarah.ServerManager.StartLog();
    }
    /// <summary>
    /// Runs the web page's job (a SarahJob as JSON) on the core off the caller's thread and sends
    /// the answer (or the error) back to the page as SarahJobAnswerMessage (tag, JSON).
    /// </summary>
    public static void SarahServiceJob(string jobJSON, string tag = "")
    {
        LogTools.LogInfo(TAG, $"SarahServiceJob (Windows), tag={tag}");
        // The caller returns immediately. The answer arrives later through the messenger, carrying
        // the same tag so the page can match it to its request.
        Task.Run(() =>
        {
            object answer;
            try { answer = Galviren.SarahJobRunner.Run(Newtonsoft.Json.JsonConvert.DeserializeObject<Galviren.SarahJob>(jobJSON), Galviren.CommServerType.Http); }
            catch (Exception ex) { answer = new Galviren.SarahException { EventType = System.Diagnostics.TraceEventType.Error, Message = ex.Message }; }
            WeakReferenceMessenger.Default.Send(new SarahJobAnswerMessage(Tuple.Create(tag, Newtonsoft.Json.JsonConvert.SerializeObject(answer))));
        });
    }

    // ---------- internals ----------

    private static void InitializeSarah()
    {
        // The order matters: the logger is set first, then the factories, then the one-time
        // subscriptions, then the settings and the log start.
        if (_sarahInitialized) return;

        Sarah.GlobalSarah.ServerManager.SetLogger(LogTools.LoggerFactory);
        App.FactoryInitialize();
        Wrap.Devices.Portos.Factory.Init();

        if (!_initializedFirst)
        {
            Sarah.GlobalSarah.SarahEvents.ServerStateChanged += ServerManager_ServerStateChanged;
            Sarah.GlobalSarah.SarahEvents.InitServerSetupComm += SarahEvents_InitServerSetupComm;
            // Registered with the class type as recipient, because the class is static and has no
            // instance.
            WeakReferenceMessenger.Default.Register<UpdateLicensesMessage>(
                typeof(WrapServiceWindows), (r, m) => Updater_UpdateReadyLicenses(m));
            RegisterNetworkChange();
            _initializedFirst = true;
        }

        LoadSarahSetting();
        Sarah.GlobalSarah.ServerManager.StartLog();
        _sarahInitialized = true;
    }

    private static void LoadSarahSetting()
    {
        // The stored integer is cast to CountryCode without a range check.
        Sarah.Core.Country.SetCurrentCountry((CountryCode)Settings.Sarah.CountryCode);
        Sarah.GlobalSarah.Embedded = true;
        Sarah.GlobalSarah.AspNetBackgroundApp = false;
        Sarah.GlobalSarah.AppDataPath = new DirectoryInfo(FileSystem.Current.AppDataDirectory);
        var setting = GetSarahConfiguration();
        Sarah.GlobalSarah.Config = setting;
        if (Settings.Sarah.DebugMode)
        {
            Sarah.GlobalSarah.IsDebugMode = true;
            Sarah.GlobalSarah.SetDebugModeParam("LogRawSerialPort", "true");
            Sarah.GlobalSarah.SetDebugModeParam("mDNS", "true");
        }
        // Runs before LoadLicenses, which reads from GlobalSarah.Storage.
        TenantSarahStorage.Register();
        Sarah.GlobalSarah.LicensesManager.LoadLicenses(Sarah.GlobalSarah.Storage, Sarah.GlobalSarah.Config.AppIdent);
        // The mDNS service is registered only when HTTP is published over mDNS or the discovery
        // server is on. For example, HttpServer true, PublishHttpInMDns false and DiscoveryServer
        // false register nothing.
        if ((setting.HttpServer && setting.PublishHttpInMDns) || setting.DiscoveryServer)
            MdnsServiceFactory.Register(null);
    }

    private static void RegisterNetworkChange()
    {
        // If registration throws, the flag stays false and the error is only logged.
        if (_networkChangeRegistered) return;
        try
        {
            NetworkChange.NetworkAddressChanged += NetworkChange_Changed;
            NetworkChange.NetworkAvailabilityChanged += NetworkChange_AvailabilityChanged;
            _networkChangeRegistered = true;
            LogTools.LogInfo(TAG, "LocalNetwork: sledovanie zmeny siete (NetworkChange) zaregistrované");
        }
        catch (Exception ex)
        {
            LogTools.LogError(TAG, $"LocalNetwork: registrácia sledovania siete zlyhala: {ex.Message}");
        }
    }

    private static void NetworkChange_AvailabilityChanged(object? sender, NetworkAvailabilityEventArgs e)
        => ScheduleNetworkChangeEvaluation();

    private static void NetworkChange_Changed(object? sender, EventArgs e)
        => ScheduleNetworkChangeEvaluation();

    private static void ScheduleNetworkChangeEvaluation()
    {
        // The lock keeps the timer's creation and re-arming from racing when several network
        // events arrive on different threads.
        lock (_networkChangeLock)
        {
            if (_networkChangeDebounceTimer == null)
            {
                // One-shot timer, since its period is Timeout.Infinite. For example, events at 0
                // ms and 1000 ms leave a single evaluation at 2500 ms.
                _networkChangeDebounceTimer = new System.Threading.Timer(_ =>
                {
                    // Runs on a thread-pool thread, not on the thread that raised the network
                    // event.
                    RaiseSarahConnectionChanged();
                }, null, NetworkChangeDebounceMs, Timeout.Infinite);
            }
            else
                _networkChangeDebounceTimer.Change(NetworkChangeDebounceMs, Timeout.Infinite);
        }
    }

    private static void RaiseSarahConnectionChanged()
    {
        try
        {
            // A null profile list becomes an empty one, which yields local=false.
            var profiles = Connectivity.ConnectionProfiles?.ToList() ?? new List<ConnectionProfile>();
            // In the MAUI NetworkAccess enum, values above Local are ConstrainedInternet and
            // Internet, so both count as internet.
            var hasInternet = Connectivity.NetworkAccess > NetworkAccess.Local;
            // Only WiFi, Ethernet or Unknown profiles count as a local network. A device with only
            // Cellular or Bluetooth reports local=false.
            var hasLocalNetwork = profiles.Count > 0
                && (profiles.Contains(ConnectionProfile.WiFi)
                    || profiles.Contains(ConnectionProfile.Ethernet)
                    || profiles.Contains(ConnectionProfile.Unknown));
            LogTools.LogInfo(TAG, $"LocalNetwork: zmena siete, internet={hasInternet}, local={hasLocalNetwork}, profily={string.Join(",", profiles)}");
            Sarah.GlobalSarah.SarahEvents.OnConnectionChanged(typeof(WrapServiceWindows), new Sarah.ConnectivityChangedEventArgs
            {
                IsInternet = hasInternet,
                IsLocalNetwork = hasLocalNetwork
            });
        }
        catch (Exception ex)
        {
            LogTools.LogError(TAG, $"LocalNetwork: vyhodnotenie zmeny siete zlyhalo: {ex.Message}");
        }
    }

    private static Sarah.ConfigDriver GetSarahConfiguration()
    {
        bool log = true;
        ConfigDriver? setting;
        // A read failure or a null result falls back to an empty ConfigDriver. The overrides below
        // are then applied in the same way.
        try { setting = SarahSettingsMethods.GetSetting(null); }
        catch (Exception ex)
        {
            LogTools.Log?.LogError(ex, "Can't read configuration", TAG);
            setting = null;
        }
        setting ??= new ConfigDriver { ConfigDevices = new() };

        // Counts stored devices that are neither WrapServerConnect nor dynamic, and a null list
        // counts as 0. Example: three devices, one WrapServerConnect and one dynamic, give 1.
        int registeredDevices = setting.ConfigDevices?
            .Where(e => e.DeviceSystemType != DeviceSystemTypes.WrapServerConnect && !e.Dynamic)
            .Count() ?? 0;

        // PomServer is on only when the SignalRServer setting is on and at least one counted
        // device exists.
        setting.PomServer = Settings.Sarah.SignalRServer && registeredDevices > 0;
        setting.PomAccessToken = SarahCloudIdentity.AccessKey;
        setting.PomServerUrl = Settings.Sarah.ServiceURL;
        setting.AppIdent = Settings.AppIdent;
        setting.ServerClientKey = SarahCloudIdentity.InstanceKey;
        // A device name already in the stored configuration wins over the one in Settings.
        if (string.IsNullOrWhiteSpace(setting.DeviceName))
            setting.DeviceName = Settings.DeviceName;
        // ClientKey reuses the cloud access key set just above, so this must come after
        // PomAccessToken.
        setting.ClientKey = setting.PomAccessToken;
        setting.HttpServer = Settings.Sarah.HttpServer;
        setting.UseHttps = Settings.Sarah.UseHttps;
        // mDNS publishing requires the HTTP server, so turning HttpServer off also turns
        // publishing off.
        setting.PublishHttpInMDns = setting.HttpServer && Settings.Sarah.PublishHttpInMDns;
        setting.DiscoveryServer = Settings.Sarah.DiscoveryServer;
        setting.POSServer = false;
        // The Fregy server needs its setting on, at least one counted device and a non-blank
        // destination group.
        setting.FregyServer = Settings.Sarah.FregyServer
            && registeredDevices > 0
            && !string.IsNullOrWhiteSpace(Settings.Sarah.FregyDestinationGroup);
        // A blank URL falls back to a fixed default, and a given URL is trimmed.
        setting.FregyServerUrl = string.IsNullOrWhiteSpace(Settings.Sarah.FregyServerUrl)
            ? "https://fregypos.cloud.example:8080/"
            : Settings.Sarah.FregyServerUrl.Trim();
        setting.FregyDestinationGroup = Settings.Sarah.FregyDestinationGroup?.Trim() ?? string.Empty;
        // From here on, stored values are overwritten unconditionally, so edits to these fields in
        // the stored configuration have no effect on this platform.
        setting.FregyClientReconnectIntervalMs = 0;
        setting.TryIcon = false;
        setting.BalloonEnabled = false;
        setting.AutomaticPortControl = false;
        // The single log flag drives every logging field here and in the Embedded block.
        setting.Log = log;
        setting.LogBills = log;
        setting.LogAllCommands = log;
        setting.BillType = SarahBillType.None;
        setting.AllowReports = false;
        setting.AllowUserFunctions = false;
        setting.PrintCopyLastBillAuto = false;
        setting.DeleteReturnFile = true;
        // Repeats the top-level switches inside the Embedded section and adds KeepSerialPortOpen
        // and OpenDrawerBeforeSale, both off.
        setting.Embedded = new ConfigEmbedded
        {
            TryIcon = false,
            BalloonEnabled = false,
            AutomaticPortControl = false,
            AllowReports = false,
            AllowUserFunctions = false,
            AllowChangeAppDataFolder = false,
            KeepSerialPortOpen = false,
            LogTemp = log,
            LogBills = log,
            LogAllCommands = log,
            PrintCopyLastBillAuto = false,
            OpenDrawerBeforeSale = false
        };
        setting.ShowLogs = false;
        setting.LoadFailed = false;
        setting.Version = Sarah.GlobalSarah.SarahVersion;
        setting.AllowChangeAppDataFolder = false;
        setting.AllowUserTestSale = false;
        setting.KelpDBGuid = Settings.DbGuid;
        return setting;
    }

    private static void SarahEvents_InitServerSetupComm(object? sender, SarahGlobalEvents.InitServerSetupCommArgs e)
    {
        // Only HTTP-server comm setups are handled, and other server types are ignored.
        if (e.ServerType != CommClientType.HttpServer) return;
        if (e.Server is not HttpServer httpServer) return;
        var setting = e.Config;
        // Config is assumed non-null here. POSServerPort is cast to ushort and the API is served
        // under /api/v1.
        httpServer.SetConfig(SarahLanIdentity.InstanceId, () => Settings.AppIdent,
            (ushort)setting!.POSServerPort, setting.PublishHttpInMDns, "/api/v1");
        // The certificate is supplied as a delegate, so the packaged asset is read only when the
        // server asks for it.
        httpServer.SetCertificate(() => LoadAssetAsByteArray("sarah_local.pfxdata"));
    }

    private static byte[] LoadAssetAsByteArray(string fileName)
    {
        // Blocks on the async open, so the calling thread waits for the file. The whole asset is
        // then copied into memory.
        using var stream = FileSystem.OpenAppPackageFileAsync(fileName).GetAwaiter().GetResult();
        using var memoryStream = new MemoryStream();
        stream.CopyTo(memoryStream);
        return memoryStream.ToArray();
    }

    private static void ServerManager_ServerStateChanged(object? sender, SarahGlobalEvents.StateChange e)
    {
        // On ErrorStart, the guard checks whether the server is still listening and then stops it
        // through StopSarahServer.
        if (e.NewState == SarahGlobalEvents.StateChange.State.ErrorStart)
        {
            LogTools.LogError(TAG, $"Server Sarah status changed {e.OldState} -> {e.NewState}");
            SarahServerErrorGuard.VerifyThenStop(
                isServerListening: () => IsSarahServerRunning,
                stopServer: StopSarahServer,
                log: msg => LogTools.LogInfo(TAG, msg));
        }
        else
            LogTools.LogInfo(TAG, $"Server Sarah status changed {e.OldState} -> {e.NewState}");
        // Every state change, error or not, is forwarded to the UI.
        WeakReferenceMessenger.Default.Send(new SarahStatusChangedMessage(e));
    }

    private static void Updater_UpdateReadyLicenses(UpdateLicensesMessage e)
    {
        // A null message, a null list or an empty list is ignored, so existing licenses are not
        // cleared.
        if (e == null || e.Value == null || e.Value.Count < 1) return;
        var ident = Settings.AppIdent;
        // The licenses are set, then saved to storage, then the count is read back for the UI.
        Sarah.GlobalSarah.LicensesManager.SetLicenses(e.Value!, ident!);
        GlobalSarah.LicensesManager.SaveLicenses(GlobalSarah.Storage);
        var licensies = Sarah.GlobalSarah.LicensesManager.GetLicenses();
        WeakReferenceMessenger.Default.Send(new SarahUpdateLicensesNoMessage(licensies.Count));
    }

    private static async Task CreateQuartzAsync()
    {
        // Clears the job states before the scheduler is resolved from dependency injection.
        Jobs.Clear();
        _scheduler = await Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions
            .GetRequiredService<ISchedulerFactory>(AppServices.ServiceProvider).GetScheduler();
        // Set before LoadJobs, so RestoreScheduleOnStartup can reach the scheduler through this
        // accessor.
        AppAutoUpdateService.SchedulerAccessor = WrapServiceWindows.GetScheduler;
        // The listeners are added before any job is loaded. The job listener matches every group,
        // so it sees each job.
        _scheduler.ListenerManager.AddJobListener(
            new JobEventsListener(
                Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions
                    .GetRequiredService<ILogger<JobEventsListener>>(AppServices.ServiceProvider)),
            GroupMatcher<JobKey>.AnyGroup());
        _scheduler.ListenerManager.AddTriggerListener(new InternetVetoTriggerListener(RequiresInternetKey));
        _scheduler.ListenerManager.AddSchedulerListener(
            new SchedulerEventsListener(
                Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions
                    .GetRequiredService<ILogger<SchedulerEventsListener>>(AppServices.ServiceProvider)));
        await LoadJobs();
    }

    /// <summary>
    /// Registers the TickTock, update and backup/restore jobs that are not yet
    /// known to the scheduler and restores the persisted auto-update schedule.
    /// </summary>
    private static async Task LoadJobs()
    {
        // Each job is checked with CheckExists first, so jobs already stored in the scheduler are
        // not replaced. Each job has its own try block, so one failure does not stop the others.
        if (_scheduler is null) return;

        if (!await _scheduler.CheckExists(TickTockJob.Key))
        {
            try
            {
                var tickTockDetail = JobBuilder.Create<TickTockJob>()
                    .WithIdentity(TickTockJob.Key)
                    .WithDescription(AppResources.JobDescritionTickTock)
                    .StoreDurably(true)
                    .UsingJobData("Counter", 0)
                    .Build();

                // First fires 60 s after setup, then every 180 s. A missed fire runs immediately.
                var tickTockTrigger = TriggerBuilder.Create()
                    .WithIdentity("TickTockJob-trigger", "system")
                    .StartAt(DateBuilder.FutureDate(60, IntervalUnit.Second))
                    .WithSimpleSchedule(x => x
                        .WithInterval(TimeSpan.FromSeconds(180))
                        .RepeatForever()
                        .WithMisfireHandlingInstructionFireNow())
                    .Build();

                await _scheduler.ScheduleJob(tickTockDetail, tickTockTrigger);
            }
            catch (Exception ex)
            {
                LogTools.Log?.LogError(ex, "{TAG} Failed to schedule TickTockJob", TAG);
            }
        }

        if (!await _scheduler.CheckExists(CheckUpdateJob.Key))
        {
            try
            {
                var checkDetail = JobBuilder.Create<CheckUpdateJob>()
                    .WithIdentity(CheckUpdateJob.Key)
                    .WithDescription(AppResources.JobDescriptionCheckUpdate)
                    .Build();

                // First fires 10 s after setup, then every 26 hours.
                var checkTrigger = TriggerBuilder.Create()
                    .WithIdentity("CheckUpdateJob-trigger", "system")
                    .StartAt(DateBuilder.FutureDate(10, IntervalUnit.Second))
                    .WithSimpleSchedule(x => x
                        .WithInterval(TimeSpan.FromHours(26))
                        .RepeatForever()
                        .WithMisfireHandlingInstructionFireNow())
                    .Build();

                await _scheduler.ScheduleJob(checkDetail, checkTrigger);
            }
            catch (Exception ex)
            {
                LogTools.Log?.LogError(ex, "{TAG} Failed to schedule CheckUpdateJob", TAG);
            }
        }

        if (!await _scheduler.CheckExists(InstallUpdateJob.Key))
        {
            try
            {
                // Stored durably with no trigger. It is only added here and fires only when
                // something schedules it.
                var installDetail = JobBuilder.Create<InstallUpdateJob>()
                    .WithIdentity(InstallUpdateJob.Key)
                    .WithDescription(AppResources.JobDescriptionInstallUpdate)
                    .StoreDurably(true)
                    .Build();

                await _scheduler.AddJob(installDetail, replace: true);
            }
            catch (Exception ex)
            {
                LogTools.Log?.LogError(ex, "{TAG} Failed to add InstallUpdateJob", TAG);
            }
        }

        // Must run after InstallUpdateJob has been added above.
        await AppAutoUpdateService.RestoreScheduleOnStartup();

        // The backup and restore jobs are stored without triggers. Only the local auto-backup
        // trigger is attached, by the call at the end.
        await EnsureJobAsync<BackupCloudDataJob>();
        await EnsureJobAsync<RestoreCloudDataJob>();

        await EnsureJobAsync<BackupLocalDataJob>();
        await EnsureJobAsync<RestoreLocalDataJob>();

        await EnsureJobAsync<BackupGoogleDriveDataJob>();
        await EnsureJobAsync<RestoreGoogleDriveDataJob>();

        // Runs last, because a trigger created with ForJob can be scheduled only once its job is
        // stored.
        await RescheduleLocalBackupAsync();
    }

    /// <summary>
    /// Reads the static abstract members JobKey and Description from the job type. Returns null
    /// when no scheduler exists.
    /// </summary>
    private static async Task<IJobDetail?> EnsureJobAsync<T>(ITrigger? trigger = null)
        where T : IJob, IJobSyncBaseProperty
    {
        if (_scheduler is null) return null;
        LogTools.LogInfo(TAG, $"[EnsureJobAsync] {typeof(T).Name}");

        // An existing job is returned unchanged, and any trigger passed in is ignored.
        if (await _scheduler.CheckExists(T.JobKey!).ConfigureAwait(false))
        {
            var job = await _scheduler.GetJobDetail(T.JobKey!).ConfigureAwait(false);
            LogTools.LogInfo(TAG, $"[EnsureJobAsync Exist] {typeof(T).Name}");
            return job;
        }

        LogTools.LogInfo(TAG, $"[EnsureJobAsync Create] {typeof(T).Name}");
        var jobDetail = JobBuilder.Create<T>()
            .WithIdentity(T.JobKey!)
            .WithDescription(T.Description)
            .StoreDurably(true)
            .Build();

        await _scheduler.AddJob(jobDetail, replace: true).ConfigureAwait(false);
        LogTools.LogInfo(TAG, $"[EnsureJobAsync AddJob] {typeof(T).Name}");

        if (trigger is not null)
        {
            await _scheduler.ScheduleJob(jobDetail, trigger).ConfigureAwait(false);
            LogTools.LogInfo(TAG, $"[EnsureJobAsync scheduled] {typeof(T).Name}");
        }
    
        return jobDetail;
    }

    public static async Task RescheduleLocalBackupAsync()
    {
        var enabled = Settings.LocalBackupAutoEnabled;
        var intervalDays = Settings.LocalBackupIntervalDays;
        var timeStr = Settings.LocalBackupTime;
        var backupMode = Settings.LocalBackupMode;
        var scheduler = GetScheduler();
        if (scheduler == null) return;
        
        // Every auto trigger is removed first, so disabling backups or switching mode leaves no
        // old trigger behind.
        await UnscheduleAllBackupsJobsAsync().ConfigureAwait(false);

        if (!enabled || backupMode == (int)BackupMode.None) return;

        TriggerKey triggerKey;
        JobKey jobKey;
        // Only the GoogleDrive and Local modes create a trigger. Each needs its destination ready,
        // otherwise the method logs and returns.
        if (backupMode == (int)BackupMode.GoogleDrive)
        {
            if (!Settings.LocalGoogleDriveConnected)
            {
                LogTools.LogInfo(TAG, "Google Drive not connected");                
                return;
            }
            triggerKey = new TriggerKey("BackupGoogleDriveDataJob-auto", "backup");
            jobKey = BackupGoogleDriveDataJob.JobKey;
        }
        else if (backupMode == (int)BackupMode.Local)
        {
            if (string.IsNullOrEmpty(Settings.LocalBackupFolder))
            {
                LogTools.LogInfo(TAG, "Local backup folder path not set");
                return;
            }
            triggerKey = new TriggerKey("BackupLocalDataJob-auto", "backup");
            jobKey = BackupLocalDataJob.JobKey;
        }
        else
        {
            LogTools.LogInfo(TAG, $"Unsupported backup mode for auto backup: {backupMode}");
            return;
        }
        
        // Defaults to 02:00 when the string is null or does not parse. Both "07:30" and "7:30"
        // give hour 7 and minute 30.
        int hour = 2, minute = 0;
        if (TimeSpan.TryParseExact(timeStr, @"hh\:mm", null, out var ts)
         || TimeSpan.TryParseExact(timeStr, @"h\:mm",  null, out ts))
        {
            hour = ts.Hours;
            minute = ts.Minutes;
        }

        hour = Math.Clamp(hour, 0, 23);
        minute = Math.Clamp(minute, 0, 59);

        // The interval is at least 1 day. With minute 30, hour 7 and days 3, the cron is "0 30 7
        // 1/3 * ?", which fires at 07:30 on days 1, 4, 7… of each month, so the count restarts
        // every month.
        int days = Math.Max(1, intervalDays);
        string cron = $"0 {minute} {hour} 1/{days} * ?";

        try
        {
            // With fire-and-proceed misfire handling, a run missed while the app was closed fires
            // once on the next start, then follows the schedule.
            var trigger = TriggerBuilder.Create()
                .WithIdentity(triggerKey)
                .ForJob(jobKey)
                .WithCronSchedule(cron, x => x
                    .InTimeZone(TimeZoneInfo.Local)
                    .WithMisfireHandlingInstructionFireAndProceed())
                .Build();

            // Scheduling by trigger alone requires the target job to be stored already, which
            // LoadJobs ensures.
            var nextFireTime = await scheduler.ScheduleJob(trigger).ConfigureAwait(false);
            LogTools.LogInfo(TAG, $"Local backup auto-trigger scheduled: cron={cron}, nextFire={nextFireTime.ToLocalTime():yyyy-MM-dd HH:mm:ss}");
        }
        catch (Exception ex)
        {
            // Scheduling errors are logged and not rethrown, so callers proceed as if the trigger
            // was set.
            LogTools.Log?.LogError(ex, "Error scheduling backup auto-trigger: {backupMode}", backupMode);
        }
    }

    public static async Task UnscheduleAllBackupsJobsAsync()
    {
        var scheduler = GetScheduler();
        if (scheduler == null) return;
        // Removes triggers by their fixed keys. In Quartz, unscheduling a trigger that does not
        // exist returns false without throwing.
        await scheduler.UnscheduleJob(new TriggerKey("BackupLocalDataJob-auto", "backup")).ConfigureAwait(false);
        await scheduler.UnscheduleJob(new TriggerKey("BackupCloudDataJob-auto", "backup")).ConfigureAwait(false);
        await scheduler.UnscheduleJob(new TriggerKey("BackupGoogleDriveDataJob-auto", "backup")).ConfigureAwait(false);
        LogTools.LogInfo(TAG, "All backup auto-triggers unscheduled");
    }
}
