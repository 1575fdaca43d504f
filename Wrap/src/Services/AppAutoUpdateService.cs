/*
 * Plans and carries out automatic app updates. When a newer version is reported, it picks an
 * install time in the configured daily window. It stores the version, URL, time, attempt count and
 * last error in Settings, and registers one Quartz trigger under a fixed key that fires
 * InstallUpdateJob. RestoreScheduleOnStartup rebuilds that trigger from Settings after a restart,
 * and the technician methods for cancel, postpone and install now all act on the same stored
 * state. An install runs one at a time and waits while the Sarah job queue has work. A failure
 * counts an attempt and moves the try to a later day until MaxAttempts is reached.
 */
using AsyncAwaitBestPractices;
using CommunityToolkit.Mvvm.Messaging;
using Quartz;
using Wrap.Helpers;
using Wrap.ModelsMessages;

namespace Wrap.Services;

/// <summary>
/// Automaticka aktualizacia aplikacie.
/// Po kazdej zistenej novej verzii naplanuje nasadenie aktualizacie do okna
/// z nastaveni (predvolene 08:30-11:00) cez jednorazovy trigger (InstallUpdateJob).
/// Priebeh sa zapisuje aj do Sarah denniku.
/// </summary>
internal static class AppAutoUpdateService
{
    private const string Tag = "AppAutoUpdate";
    /// <summary>
    /// Checked against PendingUpdateAttempts before each deployment: attempts at 0, 1 and 2 deploy
    /// and raise the counter on failure, and the call that finds 3 clears the pending update
    /// instead of installing.
    /// </summary>
    private const int MaxAttempts = 3;
    /// <summary>
    /// Used by both queue checks, the one before deploying and the one after a staged package, to
    /// re-arm the trigger this many minutes ahead.
    /// </summary>
    private const int RetryMinutes = 5; // caka na dokoncenie fronty

    /// <summary>TriggerKey jednorazoveho "trigger" jobu (ta ista identita v celej appke).</summary>
    private static readonly TriggerKey InstallTriggerKey = new TriggerKey("InstallUpdateJob-trigger", "system");

    /// <summary>Pristup k scheduleru.</summary>
    public static Func<IScheduler> SchedulerAccessor { get; set; } = default!;

    /// <summary>
    /// Set with Interlocked.CompareExchange in AttemptInstallAsync and reset in its finally block,
    /// so a trigger firing during a manual install gets AlreadyRunning instead of a second
    /// deployment.
    /// </summary>
    private static int _installingFlag; // 0 = necinne, 1 = nasadzuje sa (reentrancia)

    /// <summary>
    /// True pocas instalacie aktualizacie (prave prebieha nasadenie balika).
    /// </summary>
    public static bool IsInstalling => Volatile.Read(ref _installingFlag) == 1;

    /// <summary>
    /// True ak je update na tejto platforme mozny a funkcia povolena nastavenim.
    /// </summary>
    public static bool IsSupported
    {
        get
        {
            try
            {
                // Both the platform capability and the user setting must hold; a null App.Services
                // counts as unsupported, and any exception here is logged and read as false, so
                // the getter never throws.
                return (App.Services?.IsAppUpdateInstallSupported ?? false) && Settings.AutoUpdateEnabled;
            }
            catch (Exception ex)
            {
                LogTools.LogWarning(Tag, "IsSupported: zistenie zlyhalo, pouzije sa false. " + ex);
                return false;
            }
        }
    }

    /// <summary>
    /// Volane po zisteni novej verzie:
    /// naplanuje instalaciu balika (DownloadUrl).
    /// </summary>
    public static void OnUpdateAvailable(Version version, string downloadUrl)
    {
        try
        {
            // Ignores the call when updates are off, the version is null or the URL is blank, and
            // leaves Settings unchanged.
            if (!IsSupported || version == null || string.IsNullOrWhiteSpace(downloadUrl)) return;

            // Zistena verzia nie je novsia nez instalovana — upratat planovanie
            var current = CurrentVersion();
            if (current is not null && version <= current)
            {
                ClearPending();
                // Fire-and-forget keeps this method synchronous; a failure only reaches the error
                // log.
                CancelInstallTriggerAsync().SafeFireAndForget(ex =>
                    LogTools.LogError(Tag, "CancelInstallTriggerAsync (po zistenej starej verzii) zlyhalo. " + ex));
                return;
            }

            var v = version.ToString();

            // An exact string match plus a stored plan time means a repeated check for the same
            // version keeps the original slot instead of drawing a new random one.
            if (string.Equals(Settings.PendingUpdateVersion, v, StringComparison.Ordinal)
                && Settings.PendingUpdatePlannedAtTicks > 0)
            {
                // Rovnaka verzia uz je naplanovana — cas sa neprepocitava,
                // iba sa doplni trigger, ak chyba (napr. po restarte).
                EnsureTriggerScheduledAsync(new DateTime(Settings.PendingUpdatePlannedAtTicks))
                    .SafeFireAndForget(ex => LogTools.LogError(Tag, "EnsureTriggerScheduledAsync zlyhalo. " + ex));
                return;
            }

            // When the planner returns null, nothing is stored and no trigger is set.
            var plannedAt = PlanNow();
            if (plannedAt == null) return;

            // Settings are written before the trigger is scheduled, so a failed or premature
            // scheduling can be rebuilt from them at startup; a newly planned version starts with
            // zero attempts and no error.
            Settings.PendingUpdateVersion = v;
            Settings.PendingUpdateUrl = downloadUrl;
            Settings.PendingUpdatePlannedAtTicks = plannedAt.Value.Ticks;
            Settings.PendingUpdateAttempts = 0;
            Settings.PendingUpdateLastError = string.Empty;

            string msg = $"Aktualizacia {v} naplanovana na {plannedAt.Value:dd.MM. HH:mm}.";
            LogTools.LogInfo(Tag, msg);
            LogToSarah(msg);
            WeakReferenceMessenger.Default.Send(new UpdateScheduledMessage(v, plannedAt.Value));

            ScheduleInstallTriggerAsync(plannedAt.Value)
                .SafeFireAndForget(ex => LogTools.LogError(Tag, "ScheduleInstallTriggerAsync zlyhalo. " + ex));
        }
        catch (Exception ex)
        {
            LogTools.LogError(Tag, "OnUpdateAvailable zlyhalo. " + ex);
        }
    }

    /// <summary>
    /// Pri starte aplikacie: ak existuje naplanovana aktualizacia (ulozena v nastaveniach),
    /// obnovi jednorazovy trigger. Overi aj, ci sa instalacia medzitym neudala.
    /// </summary>
    public static async Task RestoreScheduleOnStartup()
    {
        try
        {
            // With the feature off or nothing pending, startup does nothing, and no stray trigger
            // is removed here.
            if (!IsSupported || string.IsNullOrEmpty(Settings.PendingUpdateVersion)) return;

            // Instalacia sa medzitym udala -> uprata planovanie
            var target = ParseVersion(Settings.PendingUpdateVersion);
            var current = CurrentVersion();
            // If either version fails to parse, the pending update is kept and rescheduled rather
            // than cleared.
            if (target is not null && current is not null && target <= current)
            {
                LogTools.LogInfo(Tag, "Aktualizacia na " + Settings.PendingUpdateVersion + " dokoncena (zistene pri starte).");
                ClearPending();
                await CancelInstallTriggerAsync().ConfigureAwait(false);
                return;
            }

            // Naplanovany cas v minulosti (appka nebezala) alebo chyba -> znova do okna od teraz
            DateTime plannedAt;
            var ticks = Settings.PendingUpdatePlannedAtTicks;
            // A stored time still in the future is reused. Zero ticks or a past time, for example
            // a slot planned for yesterday while the app was closed, get a fresh slot counted from
            // now, and that slot is written back to Settings.
            if (ticks > 0 && new DateTime(ticks) > DateTime.Now)
            {
                plannedAt = new DateTime(ticks);
            }
            else
            {
                var fresh = PlanNow();
                if (fresh == null) return;
                plannedAt = fresh.Value;
                Settings.PendingUpdatePlannedAtTicks = plannedAt.Ticks;
                LogTools.LogInfo(Tag, $"AutoUpdate: naplanovany cas bol v minulosti (appka nebezala), znova naplanovane na {plannedAt:dd.MM. HH:mm}.");
            }

            // ScheduleInstallTriggerAsync unschedules the fixed key first, so running this on
            // every start leaves at most one trigger.
            await ScheduleInstallTriggerAsync(plannedAt).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            LogTools.LogError(Tag, "RestoreScheduleOnStartup zlyhalo. " + ex);
        }
    }


    /// <summary>
    /// Resets every pending field; callers pair it with CancelInstallTriggerAsync so Settings and
    /// the scheduler agree.
    /// </summary>
    private static void ClearPending()
    {
        Settings.PendingUpdateVersion = string.Empty;
        Settings.PendingUpdateUrl = string.Empty;
        Settings.PendingUpdatePlannedAtTicks = 0;
        Settings.PendingUpdateAttempts = 0;
        Settings.PendingUpdateLastError = string.Empty;
    }

    /// <summary>Technik zrusi naplanovanu aktualizaciu.</summary>
    public static async Task CancelPendingAsync()
    {
        // Captured before ClearPending empties it, so the message can still name the version.
        var version = Settings.PendingUpdateVersion;
        ClearPending();
        await CancelInstallTriggerAsync().ConfigureAwait(false);
        string msg = string.IsNullOrEmpty(version)
            ? "AutoUpdate: naplanovana aktualizacia zrusena."
            : "AutoUpdate: naplanovana aktualizacia " + version + " zrusena (technik).";
        LogTools.LogInfo(Tag, msg);
        LogToSarah(msg);
    }

    /// <summary>Technik odlozi aktualizaciu o 24 hodin. Vrati novy planovany cas.</summary>
    public static async Task<DateTime> PostponeAsync()
    {
        // The new time is 24 hours after the later of the stored plan and now. A plan at 09:00
        // tomorrow moves to 09:00 the day after, and a missing or overdue plan moves to now plus
        // 24 hours. The result is not fitted to the install window, and version and URL are left
        // as they are.
        var current = Settings.PendingUpdatePlannedAtTicks > 0
            ? new DateTime(Settings.PendingUpdatePlannedAtTicks)
            : DateTime.Now;
        if (current < DateTime.Now) current = DateTime.Now;

        var plannedAt = current.AddHours(24);
        Settings.PendingUpdatePlannedAtTicks = plannedAt.Ticks;

        await ScheduleInstallTriggerAsync(plannedAt).ConfigureAwait(false);

        string msg = $"Aktualizacia {Settings.PendingUpdateVersion} odlozena na {plannedAt:dd.MM. HH:mm}.";
        LogTools.LogInfo(Tag, msg);
        LogToSarah(msg);

        WeakReferenceMessenger.Default.Send(new UpdateScheduledMessage(Settings.PendingUpdateVersion, plannedAt));
        return plannedAt;
    }

    /// <summary>
    /// Volane jednorazovym triggerom InstallUpdateJob o planovanom case.
    /// True = aplikacia sa restartuje do novej verzie.
    /// </summary>
    public static async Task<bool> TryInstallDueAsync()
        => await AttemptInstallAsync().ConfigureAwait(false) == AutoUpdateAttemptOutcome.Restarting;

    /// <summary>
    /// Manualny okamzity install (technik si vynuti update aj mimo planovaneho casu).
    /// Ignoruje naplanovany cas, stale vyzaduje prazdnu frontu Sarah.
    /// </summary>
    public static Task<AutoUpdateAttemptOutcome> InstallNowAsync() => AttemptInstallAsync();

    /// <summary>
    /// Shared by the trigger path and the manual path. The checks run in a fixed order: support and
    /// pending data first, then the single-run flag, then the queue check before the attempt limit.
    /// A busy queue therefore postpones the install without using up an attempt.
    /// </summary>
    private static async Task<AutoUpdateAttemptOutcome> AttemptInstallAsync()
    {
        if (!IsSupported) return AutoUpdateAttemptOutcome.NotSupported;
        if (string.IsNullOrEmpty(Settings.PendingUpdateVersion)
            || string.IsNullOrEmpty(Settings.PendingUpdateUrl))
            return AutoUpdateAttemptOutcome.NothingPending;

        // Jedna instalacia naraz
        if (Interlocked.CompareExchange(ref _installingFlag, 1, 0) != 0)
            return AutoUpdateAttemptOutcome.AlreadyRunning;

        try
        {
            // A busy queue re-arms the trigger RetryMinutes ahead but leaves the attempt counter
            // and the stored plan time unchanged.
            if (IsQueueBusy(out var busy))
            {
                string msg = $"AutoUpdate: cakam na dokoncenie {busy} uloh vo fronte Sarah, skusim znova o {RetryMinutes} min.";
                LogTools.LogInfo(Tag, msg);
                LogToSarah(msg);
                await ScheduleInstallTriggerAsync(DateTime.Now.AddMinutes(RetryMinutes)).ConfigureAwait(false);
                return AutoUpdateAttemptOutcome.QueueBusy;
            }

            // The counter is raised below by failed deployments, failed restarts and exceptions.
            if (Settings.PendingUpdateAttempts >= MaxAttempts)
            {
                string msg = $"AutoUpdate: aktualizacia {Settings.PendingUpdateVersion} zlyhala {MaxAttempts}x, dalsi pokus az pri dalsej zistenej verzii.";
                LogTools.LogWarning(Tag, msg);
                LogToSarah(msg);
                ClearPending();
                await CancelInstallTriggerAsync().ConfigureAwait(false);
                return AutoUpdateAttemptOutcome.AttemptsExceeded;
            }

            var services = App.Services;
            // A missing App.Services returns Failed without counting an attempt or rescheduling.
            if (services == null) return AutoUpdateAttemptOutcome.Failed;

            var url = Settings.PendingUpdateUrl!;
            var version = Settings.PendingUpdateVersion!;
            LogTools.LogInfo(Tag, $"AutoUpdate: nasadzujem {version} (pokus {Settings.PendingUpdateAttempts + 1}/{MaxAttempts}).");
            // The first deployment runs without graceful shutdown. PendingRestart means the
            // package is in place and this code must restart the app. RestartRequired means the
            // deployment needs the app closed and is retried below.
            var result = await services.InstallAppUpdateAsync(url, gracefulShutdown: false).ConfigureAwait(false);

            if (result == AppUpdateInstallResult.PendingRestart)
            {
                // Druhy check fronty: Sarah medzitym mohla spustit novu ulohu.
                if (IsQueueBusy(out busy))
                {
                    string msg = $"AutoUpdate: balik {version} je nasadeny, ale fronta Sarah medzitym nie je prazdna ({busy}) — restart skusim pri dalsom behu.";
                    LogTools.LogInfo(Tag, msg);
                    LogToSarah(msg);
                    await ScheduleInstallTriggerAsync(DateTime.Now.AddMinutes(RetryMinutes)).ConfigureAwait(false);
                    return AutoUpdateAttemptOutcome.QueueBusy;
                }

                string restartMsg = "AutoUpdate: restartujem do verzie " + version + ".";
                LogTools.LogInfo(Tag, restartMsg);
                LogToSarah(restartMsg);
                await MainThread.InvokeOnMainThreadAsync(App.SaveWindowStateNow).ConfigureAwait(false);
                // A false result keeps the old process running; it counts as an attempt and stores
                // an error, but sets no new trigger or plan time.
                if (!await AppRestartHelper.RestartAsync().ConfigureAwait(false))
                {
                    LogTools.LogError(Tag, "AutoUpdate: restart sa nepodaril, aplikacia bezi dalej.");
                    Settings.PendingUpdateLastError = "Restart po nasadeni sa nepodaril";
                    Settings.PendingUpdateAttempts++;
                    return AutoUpdateAttemptOutcome.Failed;
                }
                return AutoUpdateAttemptOutcome.Restarting;
            }

            if (result == AppUpdateInstallResult.RestartRequired)
            {
                // Nasadenie vyzaduje zatvorenie aplikacie — najprv sa korektne zastavi Sarah
                string msg = "AutoUpdate: balik " + version + " vyzaduje zatvorenie aplikacie (Windows < 2004) — appka sa po nasadeni sama znova nespusti.";
                LogTools.LogWarning(Tag, msg);
                LogToSarah(msg);
                // The state is read before stopping, so that if the graceful deployment does not
                // return PendingRestart, Sarah is started again only if it was running.
                bool sarahWasStarted = services.SarahServiceState() == ServiceStateEnum.Started;
                await SarahShutdownHelper.StopGracefullyAsync().ConfigureAwait(false);
                await MainThread.InvokeOnMainThreadAsync(App.SaveWindowStateNow).ConfigureAwait(false);
                // The deployment closes the app when it succeeds; a failure goes on to the retry below,
                // with Sarah started again if it ran.
                result = await services.InstallAppUpdateAsync(url, gracefulShutdown: true).ConfigureAwait(false);
                if (result == AppUpdateInstallResult.PendingRestart)
                    return AutoUpdateAttemptOutcome.Restarting;
                if (sarahWasStarted)
                    services.SarahServiceAction(ServiceAction.Start);
            }

            // Zlyhanie nasadenia — znova v okne nasledujuceho dna
            Settings.PendingUpdateLastError = result.ToString();
            Settings.PendingUpdateAttempts++;
            string failMsg = $"AutoUpdate: nasadenie {version} zlyhalo ({result}), skusim znova v najblizsom okne.";
            LogTools.LogWarning(Tag, failMsg);
            LogToSarah(failMsg);
            // The next slot is searched from the start of tomorrow, not from now. If the planner
            // returns null, the old plan time stays stored and no trigger is set.
            var next = PlanFrom(DateTime.Today.AddDays(1));
            if (next != null)
            {
                Settings.PendingUpdatePlannedAtTicks = next.Value.Ticks;
                await ScheduleInstallTriggerAsync(next.Value).ConfigureAwait(false);
            }
            return AutoUpdateAttemptOutcome.Failed;
        }
        catch (Exception ex)
        {
            // An unexpected exception counts as an attempt, stores its message, and does not
            // re-arm the trigger.
            LogTools.LogError(Tag, "AttemptInstallAsync zlyhalo. " + ex);
            Settings.PendingUpdateLastError = ex.Message;
            Settings.PendingUpdateAttempts++;
            return AutoUpdateAttemptOutcome.Failed;
        }
        finally
        {
            Volatile.Write(ref _installingFlag, 0);
        }
    }

    /// <summary>
    /// Moves the single install time by unscheduling the fixed key and then scheduling anew, so
    /// repeated calls never add triggers. A null accessor or a null scheduler only logs, and the
    /// time stays in Settings.
    /// </summary>
    private static async Task ScheduleInstallTriggerAsync(DateTime plannedAt)
    {
        try
        {
            var scheduler = SchedulerAccessor?.Invoke();
            if (scheduler is null)
            {
                LogTools.LogInfo(Tag, "ScheduleInstallTriggerAsync: scheduler este nie je k dispozicii, trigger sa doplni pri RestoreScheduleOnStartup.");
                return;
            }

            await scheduler.UnscheduleJob(InstallTriggerKey).ConfigureAwait(false);

            // new DateTimeOffset treats the Unspecified DateTime rebuilt from stored ticks as
            // local time. Quartz needs InstallUpdateJob to be stored in the scheduler already;
            // otherwise the exception is only logged.
            ITrigger trigger = TriggerBuilder.Create()
                .WithIdentity(InstallTriggerKey)
                .ForJob(Wrap.Jobs.InstallUpdateJob.Key)
                .StartAt(new DateTimeOffset(plannedAt))
                .WithSimpleSchedule(x => x.WithMisfireHandlingInstructionFireNow()) // vypadnuty cas (appka dlho nebezala) -> spusti sa hned
                .Build();

            await scheduler.ScheduleJob(trigger).ConfigureAwait(false);
            LogTools.LogInfo(Tag, $"AutoUpdate trigger naplanovany na {plannedAt:dd.MM.yyyy HH:mm}.");
        }
        catch (Exception ex)
        {
            LogTools.LogError(Tag, "ScheduleInstallTriggerAsync zlyhalo. " + ex);
        }
    }

    /// <summary>
    /// Unscheduling a key that has no trigger just returns false in Quartz, so callers run this
    /// whenever pending state is cleared.
    /// </summary>
    private static async Task CancelInstallTriggerAsync()
    {
        try
        {
            var scheduler = SchedulerAccessor?.Invoke();
            if (scheduler is null) return;
            await scheduler.UnscheduleJob(InstallTriggerKey).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            LogTools.LogError(Tag, "CancelInstallTriggerAsync zlyhalo. " + ex);
        }
    }

    /// <summary>Naplanuje trigger iba ak este neexistuje.</summary>
    private static async Task EnsureTriggerScheduledAsync(DateTime plannedAt)
    {
        try
        {
            var scheduler = SchedulerAccessor?.Invoke();
            if (scheduler is null) return;
            // A trigger that already exists keeps its own time, even one moved by a busy-queue
            // retry that differs from the stored ticks.
            if (await scheduler.GetTrigger(InstallTriggerKey).ConfigureAwait(false) is null)
                await ScheduleInstallTriggerAsync(plannedAt).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            LogTools.LogError(Tag, "EnsureTriggerScheduledAsync zlyhalo. " + ex);
        }
    }

    /// <summary>
    /// Window bounds fall back to 08:30 and 11:00 when the setting text doesn't parse as h:mm or
    /// hh:mm, and each plan gets a new Random for the planner's delay.
    /// </summary>
    private static DateTime? PlanNow() => PlanFrom(DateTime.Now);

    /// <summary>Najblizsi cas instalacie v okne z nastaveni od zadaneho casu.</summary>
    private static DateTime? PlanFrom(DateTime basis)
        => AppAutoUpdatePlanner.PlanInstallTime(
            basis,
            ParseTime(Settings.AutoUpdateWindowStart, new TimeSpan(8, 30, 0)),
            ParseTime(Settings.AutoUpdateWindowEnd, new TimeSpan(11, 0, 0)),
            Settings.AutoUpdateWorkdaysOnly,
            Settings.AutoUpdateRandomDelayMinutes,
            new Random());

    /// <summary>True ak je v lokalnej fronte Sarah nieco rozpracovane alebo caka.</summary>
    private static bool IsQueueBusy(out int count)
    {
        count = 0;
        try
        {
            var jobQueue = Sarah.GlobalSarah.ServerManager?.JobQueue;
            // A missing server manager or queue counts as idle.
            if (jobQueue is null) return false;
            // The active item counts as one: two queued plus one running gives 3 and reports busy.
            count = jobQueue.QueueLength + (jobQueue.ActiveItem is not null ? 1 : 0);
            return count > 0;
        }
        catch (Exception ex)
        {
            LogTools.LogWarning(Tag, "IsQueueBusy: stav fronty sa nepodarilo zistit, povazuje sa za prazdnu. " + ex);
            return false; // nezistena fronta neblokuje update navzdy
        }
    }

    private static void LogToSarah(string message)
    {
        try
        {
            // Journal writes are best effort; any exception becomes a warning, so logging never
            // stops planning or installing.
            Sarah.GlobalSarah.ServerManager.LogAction(message);
        }
        catch (Exception ex)
        {
            LogTools.LogWarning(Tag, "Zapis do Sarah denniku zlyhal. " + ex);
        }
    }

    private static Version? CurrentVersion()
    {
        // Any failure reading or parsing AppInfo.VersionString gives null, which makes callers
        // skip their already-installed checks.
        try { return new Version(Microsoft.Maui.ApplicationModel.AppInfo.VersionString); }
        catch { return null; }
    }

    /// <summary>Parsuje verziu; pri neplatnom texte vrati null.</summary>
    private static Version? ParseVersion(string? s)
        => Version.TryParse(s, out var v) ? v : null;

    /// <summary>Cas (HH:mm) z nastaveni s bezpecnym defaultom.</summary>
    private static TimeSpan ParseTime(string? s, TimeSpan fallback)
        => TimeSpan.TryParseExact(s, new[] { @"hh\:mm", @"h\:mm" }, null, out var t) ? t : fallback;
}
