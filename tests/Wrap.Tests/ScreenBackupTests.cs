/*
 * Drives the backup page of the started program the way a user does, and checks the backup,
 * restore and automatic-backup jobs against a cloud server started in-process on a free loopback
 * port. Setup records the process-wide state the tests or a restore change: the logger, the active
 * tenant, Sarah's profile and running state, and the URL preferences. It then writes a one-store
 * users.json and points the settings at the server. Each test signs in, navigates the Shell to
 * Settings → Backup, runs view-model commands on the main thread, and reads results from the
 * page's labels and from the lines the host has shown. Dialog and picker answers are queued on
 * HostUi.Answers before the command that asks for them. Disposal puts the recorded state back.
 */
using System.IO.Compression;
using Artemis.Shared.Api;
using Artemis.Shared.Data;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;
using Quartz;
using SQLite;
using Wrap.Helpers;
using Wrap.Jobs;
using Wrap.Platforms.Windows;
using Wrap.Platforms.Windows.Services;
using Wrap.Properties;
using Wrap.Services;
using Wrap.ViewModels;
using Wrap.Views;
using WindowsHost;
using static Wrap.Tests.Loopback;

namespace Wrap.Tests;

/// <summary>
/// Backup, restore and the automatic backup of the background jobs on the started program: a user signed in to a new store opens
/// Settings → Backup and works the page (and its chooser and preview pages) against the cloud stand-in (backup
/// store, Google Drive and its OAuth). A restore ends in App.CloseApp: on the host stand-in Application.Quit only
/// completes Host.Exited; each test puts back Sarah (its profile and running state), the tray's exit flag, the active store
/// and the cloud settings; App.CloseAppAsync's LogTools.FlushLogsForShutdown closes only a forwarder put before the file logger.
/// </summary>
[Collection("Program")]
public sealed class ScreenBackupTests : IAsyncLifetime
{
    /// <summary>
    /// Local backups go here. xUnit creates a new class instance for each test, so each test gets
    /// its own empty folder, and disposal deletes it.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("wrap-backup").FullName;
    /// <summary>
    /// Holds the server's users.json. The server also writes uploaded archives here, under
    /// backups/&lt;store&gt;, which the cloud tests count.
    /// </summary>
    private readonly string _cloudDir = Directory.CreateTempSubdirectory("wrap-backup-cloud").FullName;
    /// <summary>
    /// "bk" plus 8 hex digits, unique per test. It serves as the store's appIdent and name and in
    /// the admin's e-mail, so stores from earlier tests in the same process never match.
    /// </summary>
    private readonly string _cloudStore = "bk" + Guid.NewGuid().ToString("N")[..8];
    /// <summary>
    /// Preference values as they were before the test, with null where a key was absent, so
    /// disposal can remove those keys instead of leaving them set.
    /// </summary>
    private readonly Dictionary<string, string> _urls = new();
    private WebApplication _cloud;
    private string _previousTenant, _sarahProfile;
    private bool _sarahWasStarted;
    private Serilog.ILogger _fileLogger;

    private static IServiceProvider Services => ProgramStart.Services;

    public async Task InitializeAsync()
    {
        ProgramStart.Wait();
        // A restore's App.CloseApp closes Serilog's Log.Logger (the process would end): the program's file logger is
        // kept behind a forwarder there, which the close disposes without it, so later tests still log to the file.
        _fileLogger = Serilog.Log.Logger;
        // The forwarder's minimum level is Verbose, so it filters nothing and the level stays with
        // the file logger it writes to.
        Serilog.Log.Logger = new Serilog.LoggerConfiguration().MinimumLevel.Verbose().WriteTo.Logger(_fileLogger).CreateLogger();
        // Waits up to 20 s for the Windows service to start with all six jobs of the "backup"
        // group. The job and trigger keys the tests use belong to that group. If it times out,
        // setup fails.
        Assert.True(SpinWait.SpinUntil(() => WrapServiceWindows.IsStarted && WrapServiceWindows.Jobs.Count(j => j.Group == "backup") == 6, 20000));
        // Restored at disposal only when non-empty, because a sign-in here makes another tenant
        // active.
        _previousTenant = Services.GetRequiredService<ITenantContext>().ActiveTenantId;
        // Recorded because a successful restore's App.CloseApp stops Sarah. Disposal restarts it
        // only if it ran before.
        _sarahWasStarted = WrapServiceWindows.SarahServiceState() == ServiceStateEnum.Started;
        _sarahProfile = Settings.Sarah.Profile;
        // The keys the setup below writes, or that the tests and the restores they run may change,
        // so no test's addresses or support e-mail reach a later test.
        foreach (var key in new[] { "artemisApiUrl", "serviceURL", "webCoreProtocol", "webApiUrl", "webBasicCoreDomain", "appIdent", "subDomain", "supportEmail" })
            _urls[key] = Microsoft.Maui.Storage.Preferences.Get(key, null);

        // One store with one active admin. The password "secret" is what OpenAsCloudAdminAsync
        // signs in with. In the $$ raw string the JSON braces are literal and {{…}} interpolates.
        File.WriteAllText(Path.Combine(_cloudDir, "users.json"), $$"""
            {"stores":[{"appIdent":"{{_cloudStore}}","name":"{{_cloudStore}}","venueName":"Bistro","legislative":"SK",
              "users":[{"guid":"u-{{_cloudStore}}","name":"Admin","email":"admin@{{_cloudStore}}.test","password":"secret","pin":"1234","active":true}]}]}
            """);
        // Port 0 lets the OS choose the port. Address then reads the one the server actually took.
        _cloud = CloudServer.CloudServerApp.Build(["--urls", "http://127.0.0.1:0", "--data", _cloudDir]);
        await _cloud.StartAsync();
        var url = new Uri(Address(_cloud));
        Settings.ArtemisApiUrl = url.ToString().TrimEnd('/');
        Settings.WebCoreProtocol = "http://";
        Settings.WebApiUrl = "127.0.0";
        Settings.WebBasicCoreDomain = "1:" + url.Port;
    }

    public async Task DisposeAsync()
    {
        // Removes whatever backup triggers the test scheduled, so the next test starts with none.
        await WrapServiceWindows.UnscheduleAllBackupsJobsAsync();
        // Drops the Drive tokens the Google Drive test obtained, so later tests see Drive as not
        // connected.
        Services.GetRequiredService<IGoogleOAuthTokenProvider>().ClearTokens();
        // What App.CloseApp left: the tray's exit flag set, Sarah stopped and Log.Logger closed.
        Serilog.Log.Logger = _fileLogger;
        // The property isn't public, so it is reached through reflection with NonPublic | Static.
        // It is set back to false, the value it had before a restore's close set it.
        typeof(TrayIconHost).GetProperty(nameof(TrayIconHost.ExitRequested), System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)!.SetValue(null, false);
        if (!string.IsNullOrEmpty(_previousTenant))
            Services.GetRequiredService<ITenantContext>().SetActive(_previousTenant);
        foreach (var (key, value) in _urls)
        {
            // A key absent before the test is removed, not set to null.
            if (value == null) Microsoft.Maui.Storage.Preferences.Remove(key);
            else Microsoft.Maui.Storage.Preferences.Set(key, value);
        }
        Settings.Sarah.Profile = _sarahProfile;
        if (_sarahWasStarted && WrapServiceWindows.SarahServiceState() != ServiceStateEnum.Started)
        {
            // ReloadConfig runs after the profile is put back and before Start. The wait after it
            // is bounded to 10 s and does not assert.
            WrapServiceWindows.SarahServiceAction(ServiceAction.ReloadConfig);
            WrapServiceWindows.SarahServiceAction(ServiceAction.Start);
            SpinWait.SpinUntil(() => WrapServiceWindows.SarahServiceState() == ServiceStateEnum.Started, 10000);
        }
        // The server is disposed before its data folder is deleted, because it writes into that
        // folder.
        await _cloud.DisposeAsync();
        Directory.Delete(_folder, true);
        Directory.Delete(_cloudDir, true);
    }

    // --- the user's steps ---

    /// <summary>The admin of a new local store signs in on the sign-in page (as StartTests) and opens Settings → Backup.</summary>
    private static async Task<(SetupBackupPage page, SetupBackupPageViewModel vm)> OpenAsLocalAdminAsync()
    {
        // A new store with a random "Bk"+6-hex name, so each call creates a tenant no earlier test
        // used.
        var store = WrapDataFixture.Store("Bk" + Guid.NewGuid().ToString("N")[..6]);
        using (var scope = Services.CreateScope())
        {
            // LocalTenantInitializer is resolved from a scope created for it, and the scope ends
            // once the tenant is active. SetActive returns whether the switch succeeded.
            var created = await scope.ServiceProvider.GetRequiredService<LocalTenantInitializer>().CreateLocalTenantAsync(store);
            Assert.True(Services.GetRequiredService<ITenantContext>().SetActive(created!.TenantId));
        }
        // OnMain needs a Task<T>; the 0 is only there to satisfy that.
        await ProgramStart.OnMain(async () =>
        {
            var vm = await ScreenState.SignInPageAsync();
            vm.Login = store.AdminLogin;
            vm.Password = store.AdminPassword;
            await vm.LoginUserCommand.ExecuteAsync(null);
            return 0;
        });
        // The sign-in must have reached //HomePage, which OpenBackupPageAsync asserts first.
        return await OpenBackupPageAsync();
    }

    /// <summary>The admin of the cloud store signs in with his e-mail on the sign-in page and opens Settings → Backup.</summary>
    private async Task<(SetupBackupPage page, SetupBackupPageViewModel vm)> OpenAsCloudAdminAsync()
    {
        await ProgramStart.OnMain(async () =>
        {
            var vm = await ScreenState.SignInPageAsync();
            // The store name picks the cloud store. The assert below checks that signing in made
            // it the active tenant.
            vm.Name = _cloudStore;
            vm.Login = $"admin@{_cloudStore}.test";
            vm.Password = "secret";
            await vm.LoginUserCommand.ExecuteAsync(null);
            return 0;
        });
        Assert.Equal(_cloudStore, Services.GetRequiredService<ITenantContext>().ActiveTenantId);
        return await OpenBackupPageAsync();
    }

    private static async Task<(SetupBackupPage page, SetupBackupPageViewModel vm)> OpenBackupPageAsync()
    {
        var page = await ProgramStart.OnMain(async () =>
        {
            // Fails when the sign-in left the Shell anywhere else than the home page.
            Assert.StartsWith("//HomePage", Shell.Current.CurrentState.Location.OriginalString);
            await Shell.Current.GoToAsync("//HomePage/SetupHomePage");
            // The Backup page is reached through the setup home page's own command, as its button
            // does, not by a direct route.
            await ((SetupHomePageViewModel)Shell.Current.CurrentPage.BindingContext).NavBackupCommand.ExecuteAsync(null);
            return Assert.IsType<SetupBackupPage>(Shell.Current.CurrentPage);
        });
        // The view model is the page's binding context, read after navigation returns.
        return (page, (SetupBackupPageViewModel)page.BindingContext);
    }

    /// <summary>
    /// Wraps a synchronous read of UI state so it runs on the main thread through
    /// ProgramStart.OnMain.
    /// </summary>
    private static Task<T> OnMain<T>(Func<T> read) => ProgramStart.OnMain(() => Task.FromResult(read()));

    /// <summary>
    /// A missing or hidden label reads as "". A message the page has hidden therefore counts as not
    /// shown.
    /// </summary>
    private static Task<string> Label(Page page, string name) => OnMain(() => page.FindByName<Label>(name) is { IsVisible: true } l ? l.Text : "");

    private static async Task Until(Func<Task<bool>> condition, string what, int seconds = 30)
    {
        // Polls every 50 ms. The condition is checked before the deadline, so a condition that
        // becomes true at the last poll still passes. On timeout the assert fails with the awaited
        // thing's name.
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!await condition())
        {
            Assert.True(DateTime.UtcNow < end, "Timed out waiting for " + what);
            await Task.Delay(50);
        }
    }

    /// <summary>Runs a command of the page as a button does, then waits for the job's result on the page: its final message, or its error.</summary>
    private static async Task<(string final, string error)> RunJobAsync(SetupBackupPage page, Func<Task> press)
    {
        // Collects each distinct progress text seen while waiting. The assert below requires at
        // least one, so the job must have shown progress on the page.
        var progress = new List<string>();
        await ProgramStart.OnMain(async () => { await press(); return 0; });
        await Until(async () =>
        {
            if (await Label(page, "EntProgressMsg") is { Length: > 0 } p && !progress.Contains(p)) progress.Add(p);
            return await Label(page, "EntFinalMsg") != "" || await Label(page, "EntErrorMsg") != "";
        }, "the job's result");
        Assert.NotEmpty(progress);
        // Exactly one of the two is normally non-empty, and the tests assert that the other is "".
        return (await Label(page, "EntFinalMsg"), await Label(page, "EntErrorMsg"));
    }

    /// <summary>A marker in the host's log; the lines after it are what the user saw since.</summary>
    private static string Mark()
    {
        // A GUID keeps the marker unique in the host's log. HostUi.Log puts it among the shown
        // lines.
        var mark = "test mark " + Guid.NewGuid().ToString("N");
        HostUi.Log(mark);
        return mark;
    }

    /// <summary>
    /// Yields the marker and everything after it; yields nothing if the marker is missing.
    /// </summary>
    private static IEnumerable<string> ShownSince(string mark) => HostUi.Shown.SkipWhile(l => l != mark);

    /// <summary>A restore that succeeded: its dialog, then the app closed (the host's "exit").</summary>
    private static Task AppClosedAfterRestore(string mark) => Until(() => Task.FromResult(
        ShownSince(mark).SkipWhile(l => !l.Contains(AppResources.FrmSetupBackupRestoreSuccessTitle)).Contains("exit")), "the app to close", 40);

    // --- backup and restore: local folder ---

    [Fact]
    public async Task LocalFolderBackupFromThePageAndRestoreFromTheZipTheFileChooserPicks()
    {
        var (page, vm) = await OpenAsLocalAdminAsync();
        // a local store is not offered the server
        Assert.DoesNotContain(vm.BackupModeItems, i => i.Value == BackupMode.Cloud);
        Assert.Equal(AppResources.FrmSetupBackupNever, await Label(page, "BackupLastInfoLabel"));

        // Choosing the mode writes Settings.LastBackupMode at once, without any save.
        await OnMain(() => vm.SelectedBackupModeItem = vm.BackupModeItems.Single(i => i.Value == BackupMode.Local));
        Assert.Equal((int)BackupMode.Local, Settings.LastBackupMode);
        await OnMain(() => vm.BackupIncludeLogs = true);
        Assert.True(Settings.BackupIncludeLogs);
        // The folder picker takes this queued answer as the user's choice.
        HostUi.Answers.Enqueue(_folder);
        await ProgramStart.OnMain(async () => { await vm.PickLocalBackupFolderCommand.ExecuteAsync(null); return 0; });
        Assert.Equal(_folder, Settings.LocalBackupFolder);
        Assert.Equal(_folder, vm.LocalBackupFolderDisplay);

        // Values written before the backup; the restore must bring them back.
        Settings.LocalCompanyName = "Pred zalohou";
        Settings.SupportEmail = "pred@zaloha.test";
        var (final, error) = await RunJobAsync(page, () => vm.RunBackupCommand.ExecuteAsync(null));
        Assert.Equal("", error);
        Assert.Equal(string.Format(AppResources.FrmSyncJobFinishedOk, BackupLocalDataJob.Description), final);
        Assert.NotEqual(AppResources.FrmSetupBackupNever, await Label(page, "BackupLastInfoLabel"));
        // The backup writes exactly one archive named backup.*.zip into the empty folder.
        var zip = Assert.Single(Directory.GetFiles(_folder, "backup.*.zip"));
        using (var archive = ZipFile.OpenRead(zip))
            Assert.Contains(archive.Entries, e => e.FullName.StartsWith("logs/"));

        // the restore: the file chooser gives the zip; the store's data and the app's settings come back and the app closes
        Settings.LocalCompanyName = "Po zalohe";
        Settings.SupportEmail = "po@zaloha.test";
        var mark = Mark();
        HostUi.Answers.Enqueue(zip);
        await ProgramStart.OnMain(async () => { await vm.ChooseRestoreLocalCommand.ExecuteAsync(null); return 0; });
        await AppClosedAfterRestore(mark);
        // Values from the archive, read after the app's close, replace the ones set after the
        // backup.
        Assert.Equal("Pred zalohou", Settings.LocalCompanyName);
        Assert.Equal("pred@zaloha.test", Settings.SupportEmail);
    }

    // --- backup: the automatic backup the page schedules ---

    [Fact]
    public async Task AutomaticBackupIsScheduledFromThePageOnlyWithAFolderOrAConnectedDrive()
    {
        var (page, vm) = await OpenAsLocalAdminAsync();
        var scheduler = WrapServiceWindows.GetScheduler();
        // Automatic triggers are keyed "<job>-auto" in the "backup" group; each assert looks up
        // one by key.
        var local = new TriggerKey("BackupLocalDataJob-auto", "backup");
        var drive = new TriggerKey("BackupGoogleDriveDataJob-auto", "backup");
        // Clears any trigger, so a null lookup below reflects only this test's saves.
        await WrapServiceWindows.UnscheduleAllBackupsJobsAsync();

        // no folder chosen yet: the settings are kept, the user is told, nothing is scheduled
        var mark = Mark();
        await ProgramStart.OnMain(async () =>
        {
            vm.SelectedBackupModeItem = vm.BackupModeItems.Single(i => i.Value == BackupMode.Local);
            vm.LocalBackupAutoEnabled = true;
            vm.LocalBackupIntervalDays = 2;
            vm.LocalBackupTime = "7:05";
            vm.LocalBackupKeepCount = 3;
            await vm.SaveLocalSettingsCommand.ExecuteAsync(null);
            return 0;
        });
        // The typed "7:05" is stored as "07:05". Interval and keep count are saved even without a
        // folder.
        Assert.Equal("07:05", Settings.LocalBackupTime);
        Assert.Equal(3, Settings.LocalBackupKeepCount);
        await Until(() => Task.FromResult(ShownSince(mark).Any(l => l.Contains(AppResources.FrmSetupBackupLocalSettingsNoFolder))), "the no-folder message");
        // Without a folder, no trigger exists.
        Assert.Null(await scheduler.GetTrigger(local));

        // the folder chosen: the trigger fires at 07:05 every 2nd day
        HostUi.Answers.Enqueue(_folder);
        await ProgramStart.OnMain(async () =>
        {
            await vm.PickLocalBackupFolderCommand.ExecuteAsync(null);
            await vm.SaveLocalSettingsCommand.ExecuteAsync(null);
            return 0;
        });
        var trigger = Assert.IsAssignableFrom<ICronTrigger>(await scheduler.GetTrigger(local));
        // Quartz cron fields: second 0, minute 5, hour 7, every 2nd day of the month starting on
        // the 1st, any month, day of week unset.
        Assert.Equal("0 5 7 1/2 * ?", trigger.CronExpressionString);
        Assert.Equal(BackupLocalDataJob.JobKey, trigger.JobKey);
        // its run, as the trigger fires the job (no job data): the backup goes to the chosen folder
        await scheduler.TriggerJob(BackupLocalDataJob.JobKey);
        // The page shows the job's result even though the scheduler, not the page, started it.
        await Until(async () => await Label(page, "EntFinalMsg") != "", "the automatic backup");
        Assert.Equal(string.Format(AppResources.FrmSyncJobFinishedOk, BackupLocalDataJob.Description), await Label(page, "EntFinalMsg"));
        // The triggered run wrote its archive to the chosen folder.
        Assert.Single(Directory.GetFiles(_folder, "backup.*.zip"));

        // Google Drive not connected: the user is told, the folder's trigger stays as it was, none for the Drive
        mark = Mark();
        await ProgramStart.OnMain(async () =>
        {
            vm.SelectedBackupModeItem = vm.BackupModeItems.Single(i => i.Value == BackupMode.GoogleDrive);
            await vm.SaveLocalSettingsCommand.ExecuteAsync(null);
            return 0;
        });
        await Until(() => Task.FromResult(ShownSince(mark).Any(l => l.Contains(AppResources.FrmSetupBackupGoogleDriveNotConnected))), "the not-connected message");
        // The Drive trigger was not created, and the local one was not removed.
        Assert.Null(await scheduler.GetTrigger(drive));

        // switched off: no trigger left
        await ProgramStart.OnMain(async () =>
        {
            vm.SelectedBackupModeItem = vm.BackupModeItems.Single(i => i.Value == BackupMode.Local);
            vm.LocalBackupAutoEnabled = false;
            await vm.SaveLocalSettingsCommand.ExecuteAsync(null);
            return 0;
        });
        // Saving with automatic backup off removes the trigger.
        Assert.Null(await scheduler.GetTrigger(local));
    }

    // --- backup and restore: the cloud store's server ---

    [Fact]
    public async Task CloudBackupFromThePageAndRestoreFromTheServerListThroughItsPreview()
    {
        // Only a cloud sign-in offers the Cloud mode selected next.
        var (page, vm) = await OpenAsCloudAdminAsync();
        await OnMain(() => vm.SelectedBackupModeItem = vm.BackupModeItems.Single(i => i.Value == BackupMode.Cloud));
        Settings.LocalCompanyName = "Pred zalohou";
        var (final, error) = await RunJobAsync(page, () => vm.RunBackupCommand.ExecuteAsync(null));
        Assert.Equal("", error);
        Assert.Equal(string.Format(AppResources.FrmSyncJobFinishedOk, BackupCloudDataJob.Description), final);
        // The server stored one archive for this store.
        Assert.Single(Directory.GetFiles(Path.Combine(_cloudDir, "backups", _cloudStore), "*.zip"));

        Settings.LocalCompanyName = "Po zalohe";
        // Expects exactly the one backup just made.
        var list = await OpenServerListAsync(vm, 1);
        var preview = await OpenPreviewAsync(list, list.Backups[0]);
        Assert.True(preview.CanRestore);
        Assert.DoesNotContain(preview.Issues, i => i.Severity == BackupRestoreIssueSeverity.Error);
        // The archive carries this device's ID, so no device warning arises.
        Assert.Equal(Settings.DeviceID, preview.BackupDeviceId);

        var mark = Mark();
        // Confirming a restorable preview starts the restore, which ends in the app's close.
        await ProgramStart.OnMain(async () => { await preview.ConfirmRestoreCommand.ExecuteAsync(null); return 0; });
        await AppClosedAfterRestore(mark);
        Assert.Equal("Pred zalohou", Settings.LocalCompanyName);
    }

    // The restore checks of a server backup: another device's or app version's is a warning, a newer schema an error that blocks it in the
    // preview, and an archive that is not what the server measured is refused by the restore job.
    [Fact]
    public async Task ServerBackupPreviewShowsItsIssuesAndTheRestoreChecksTheChecksum()
    {
        var (page, vm) = await OpenAsCloudAdminAsync();
        await OnMain(() => vm.SelectedBackupModeItem = vm.BackupModeItems.Single(i => i.Value == BackupMode.Cloud));
        // The server backup command is run directly. Only the absence of an error is checked.
        Assert.Equal("", (await RunJobAsync(page, () => vm.RunBackupApiCommand.ExecuteAsync(null))).error);
        var stored = Assert.Single(Directory.GetFiles(Path.Combine(_cloudDir, "backups", _cloudStore), "*.zip"));
        var version = Services.GetRequiredService<IBuildInfoProps>().DatabaseVersion;
        // App version as "Version.Build", sent with the second upload so that only its schema
        // differs.
        var appVersion = Microsoft.Maui.ApplicationModel.AppInfo.VersionString + "." + Microsoft.Maui.ApplicationModel.AppInfo.BuildString;
        string otherDevice, newer;
        using (var scope = Services.CreateScope())
        {
            var api = scope.ServiceProvider.GetRequiredService<IApiBackupService>();
            // Uploads a copy of the stored archive with the given metadata and returns the ID the
            // server gave it.
            async Task<string> Upload(string deviceId, string fromVersion, int schema)
            {
                await using var zip = File.OpenRead(stored);
                return (await api.UploadBackupAsync(new BackupUploadMetadataDto { Name = Settings.DeviceName, DeviceId = deviceId, AppIdent = _cloudStore,
                    AppVersion = fromVersion, DbSchemaVersion = schema }, zip, "backup.zip")).Response.Id;
            }
            otherDevice = await Upload("other-till", "0.0.1.1", version);
            // This device and app version with schema version+1: a single blocking error.
            newer = await Upload(Settings.DeviceID, appVersion, version + 1);
        }
        // the page's own archive spoilt on the server after it measured it
        File.AppendAllText(stored, "x");

        // Three entries: the page's own archive and the two uploads. The spoilt file still lists,
        // because the list reads the server's metadata.
        var list = await OpenServerListAsync(vm, 3);
        var preview = await OpenPreviewAsync(list, list.Backups.Single(b => b.Id == otherDevice));
        // The codes must come in this order.
        Assert.Equal(new[] { "DeviceIdMismatch", "AppVersionMismatch" }, preview.Issues.Select(i => i.Code));
        Assert.All(preview.Issues, i => Assert.Equal(BackupRestoreIssueSeverity.Warning, i.Severity));
        Assert.True(preview.CanRestore);
        await ProgramStart.OnMain(async () => { await preview.GoBackToListCommand.ExecuteAsync(null); return 0; });

        preview = await OpenPreviewAsync(list, list.Backups.Single(b => b.Id == newer));
        var blocking = Assert.Single(preview.Issues);
        Assert.Equal(("SchemaTooNew", BackupRestoreIssueSeverity.Error), (blocking.Code, blocking.Severity));
        Assert.False(preview.CanRestore);
        // Confirm is pressed, but the preview page stays current: a blocked restore does not
        // start.
        await ProgramStart.OnMain(async () => { await preview.ConfirmRestoreCommand.ExecuteAsync(null); return 0; });
        Assert.IsType<BackupRestorePreviewPage>(await OnMain(() => Shell.Current.CurrentPage));
        await ProgramStart.OnMain(async () => { await preview.GoBackToListCommand.ExecuteAsync(null); return 0; });

        Settings.LocalCompanyName = "Zostava";
        // The only remaining entry is the page's own, now spoilt, archive.
        preview = await OpenPreviewAsync(list, list.Backups.Single(b => b.Id != otherDevice && b.Id != newer));
        Assert.True(preview.CanRestore);
        var mark = Mark();
        var (final, error) = await RunJobAsync(page, () => preview.ConfirmRestoreCommand.ExecuteAsync(null));
        Assert.Equal("", final);
        // The job reports the checksum mismatch through the page's error label.
        Assert.Equal(string.Format(AppResources.FrmSyncJobFinishedError, RestoreCloudDataJob.Description, AppResources.RestoreErrorChecksum), error);
        Assert.Equal("Zostava", Settings.LocalCompanyName);
        // A refused restore leaves the settings as they were and the app open.
        Assert.DoesNotContain("exit", ShownSince(mark));
    }

    private static async Task<BackupChooseFromServerViewModel> OpenServerListAsync(SetupBackupPageViewModel vm, int count)
    {
        var list = await ProgramStart.OnMain(async () =>
        {
            await vm.ChooseRestoreBackupApiCommand.ExecuteAsync(null);
            return (BackupChooseFromServerViewModel)Assert.IsType<BackupChooseFromServerPage>(Shell.Current.CurrentPage).BindingContext;
        });
        // Waits for loading to end and for the expected count, so a partial list is not mistaken
        // for the result.
        await Until(() => OnMain(() => !list.IsBusy && list.Backups.Count == count), "the server's list");
        return list;
    }

    private static async Task<BackupRestorePreviewViewModel> OpenPreviewAsync(BackupChooseFromServerViewModel list, BackupMetadataDto backup)
    {
        var preview = await ProgramStart.OnMain(async () =>
        {
            list.SelectedBackup = backup;
            await list.ChooseBackupCommand.ExecuteAsync(null);
            return (BackupRestorePreviewViewModel)Assert.IsType<BackupRestorePreviewPage>(Shell.Current.CurrentPage).BindingContext;
        });
        // Waits for either outcome, then asserts success, so a failed load fails here rather than
        // timing out.
        await Until(() => OnMain(() => preview.IsLoaded || preview.LoadFailed), "the preview");
        Assert.True(preview.IsLoaded);
        return preview;
    }

    // --- backup, restore and the automatic backup: Google Drive ---

    [Fact]
    public async Task GoogleDriveConnectBackupRestoreFromItsListAndDisconnect()
    {
        var (page, vm) = await OpenAsLocalAdminAsync();
        await OnMain(() => vm.SelectedBackupModeItem = vm.BackupModeItems.Single(i => i.Value == BackupMode.GoogleDrive));
        Assert.False(vm.IsGoogleDriveConnected);

        // the OAuth sign-in: the page opens the browser on the authorize address; the user's browser follows it back
        var mark = Mark();
        // OnMain returns the Task of the still-running command without awaiting it. This lets the
        // test play the browser while the connection waits for its callback.
        var connect = await OnMain(() => vm.ConnectGoogleDriveCommand.ExecuteAsync(null));
        string authorize = null;
        // The host shows "open <url>" when the page opens the browser. The authorize address is
        // the first such line after the marker.
        await Until(() => Task.FromResult((authorize = ShownSince(mark).FirstOrDefault(l => l.StartsWith("open ") && l.Contains("/oauth/authorize"))) != null), "the browser");
        using (var browser = new HttpClient())
            Assert.Contains("Signed in", await browser.GetStringAsync(authorize["open ".Length..]));
        // The connection finishes only after that callback.
        await connect;
        Assert.True(vm.IsGoogleDriveConnected);
        Assert.Equal(AppResources.FrmSetupBackupGoogleDriveStatusConnected, await Label(page, "GoogleDriveStatusLabel"));
        Assert.True(Settings.LocalGoogleDriveConnected);

        Settings.LocalCompanyName = "Pred zalohou";
        var (final, error) = await RunJobAsync(page, () => vm.RunBackupCommand.ExecuteAsync(null));
        Assert.Equal("", error);
        Assert.Equal(string.Format(AppResources.FrmSyncJobFinishedOk, BackupGoogleDriveDataJob.Description), final);

        // the automatic backup set with the page's own controls, shown in Drive mode: 07:05 every 2nd day, keep 1
        await ProgramStart.OnMain(async () =>
        {
            var views = page.GetVisualTreeDescendants().OfType<View>().ToList();
            // The page is expected to show one Switch, one Entry and a Save button. The first
            // Stepper sets the interval and the second the keep count.
            var (toggle, steppers, time, save) = (views.OfType<Switch>().Single(), views.OfType<Stepper>().ToList(), views.OfType<Entry>().Single(), views.OfType<Button>().Single(b => b.Text == AppResources.FrmSetupBackupBtnSave));
            // An element counts as shown when neither it nor any ancestor up to the page is
            // invisible.
            static bool Shown(Element e) => e is Page || e is not VisualElement { IsVisible: false } && Shown(e.Parent);
            Assert.All(new View[] { toggle, steppers[0], time, steppers[1], save }, v => Assert.True(Shown(v)));
            (toggle.IsToggled, steppers[0].Value, time.Text, steppers[1].Value) = (true, 2, "7:05", 1);
            // The Save button's command is run as a tap would run it.
            await ((CommunityToolkit.Mvvm.Input.IAsyncRelayCommand)save.Command).ExecuteAsync(null);
            return 0;
        });
        var trigger = Assert.IsAssignableFrom<ICronTrigger>(await WrapServiceWindows.GetScheduler().GetTrigger(new TriggerKey("BackupGoogleDriveDataJob-auto", "backup")));
        Assert.Equal(("0 5 7 1/2 * ?", BackupGoogleDriveDataJob.JobKey), (trigger.CronExpressionString, trigger.JobKey));
        // its run, as the trigger fires the job: a Drive backup; the one before it goes, beyond the kept 1
        mark = Mark();
        await WrapServiceWindows.GetScheduler().TriggerJob(trigger.JobKey);
        // The automatic run shows the same final message as the manual backup.
        await Until(() => Task.FromResult(ShownSince(mark).Any(l => l.Contains(final))), "the automatic Drive backup");

        Settings.LocalCompanyName = "Po zalohe";
        var list = await ProgramStart.OnMain(async () =>
        {
            await vm.ChooseRestoreGoogleDriveCommand.ExecuteAsync(null);
            return (BackupChooseFromGoogleDriveViewModel)Assert.IsType<BackupChooseFromGoogleDrivePage>(Shell.Current.CurrentPage).BindingContext;
        });
        // Only one archive is left, because keeping 1 removed the manual backup.
        await Until(() => OnMain(() => !list.IsBusy && list.Backups.Count == 1), "the Drive's list");
        mark = Mark();
        // Choosing an entry in the Drive list starts the restore directly, with no preview.
        await ProgramStart.OnMain(async () =>
        {
            list.SelectedBackup = list.Backups[0];
            await list.ChooseBackupCommand.ExecuteAsync(null);
            return 0;
        });
        await AppClosedAfterRestore(mark);
        Assert.Equal("Pred zalohou", Settings.LocalCompanyName);

        await ProgramStart.OnMain(async () => { await vm.DisconnectGoogleDriveCommand.ExecuteAsync(null); return 0; });
        Assert.False(vm.IsGoogleDriveConnected);
        Assert.False(Settings.LocalGoogleDriveConnected);
        // Disconnecting clears the view model's flag, the setting and the token provider.
        Assert.False(Services.GetRequiredService<IGoogleOAuthTokenProvider>().IsConnected);
    }

    // The keep count: the newest N archives of this store and device stay, other stores' and devices' are not touched.
    [Fact]
    public async Task LocalBackupKeepsTheNewestArchivesOfThisStoreAndDeviceOnly()
    {
        var (page, vm) = await OpenAsLocalAdminAsync();
        // Archives of this store and device share the prefix backup.<AppIdent>.<DeviceID>.
        var own = $"backup.{Settings.AppIdent}.{Settings.DeviceID}.";
        var old = new[] { "20240101000000", "20240102000000", "20240103000000" }.Select((t, i) => Path.Combine(_folder, own + t + ".zip")).ToList();
        var others = new[] { Path.Combine(_folder, "backup.other-store." + Settings.DeviceID + ".20240101000000.zip"), Path.Combine(_folder, $"backup.{Settings.AppIdent}.other-device.20240101000000.zip") };
        // Every file gets the content "x" and a write time of 1 Jan 2024 plus i % 3 days. The
        // three own archives get +0, +1 and +2 days; the other store's and device's files get +0
        // and +1.
        foreach (var (file, i) in old.Concat(others).Select((f, i) => (f, i)))
        {
            File.WriteAllText(file, "x");
            File.SetLastWriteTimeUtc(file, new DateTime(2024, 1, 1).AddDays(i % 3));
        }

        // the folder chooser fails (a path it can't take): the page's fallback, the sheet's own path typed in its prompt
        foreach (var answer in new[] { "\0", AppResources.FrmSetupBackupFolderCustom, _folder })
            HostUi.Answers.Enqueue(answer);
        await ProgramStart.OnMain(async () =>
        {
            vm.SelectedBackupModeItem = vm.BackupModeItems.Single(i => i.Value == BackupMode.Local);
            await vm.PickLocalBackupFolderCommand.ExecuteAsync(null);
            // Keep 2: the new backup plus three old ones make four own archives, two of which are
            // deleted.
            vm.LocalBackupKeepCount = 2;
            await vm.SaveLocalSettingsCommand.ExecuteAsync(null);
            return 0;
        });
        Assert.Equal(_folder, Settings.LocalBackupFolder);
        Assert.Equal("", (await RunJobAsync(page, () => vm.RunBackupLocalCommand.ExecuteAsync(null))).error);

        var left = Directory.GetFiles(_folder).Select(Path.GetFileName).ToList();
        Assert.Equal(2, left.Count(f => f.StartsWith(own)));
        // The newest of the old archives, by name and by write time, is the one kept beside the
        // new backup.
        Assert.Contains(Path.GetFileName(old[2]), left);
        // Archives of the other store and the other device are left alone whatever their age.
        Assert.All(others, o => Assert.Contains(Path.GetFileName(o), left));
    }

    // Restore checks on the archive the file chooser gives: each is refused with its message, the store's data stay and the app stays open.
    [Theory]
    [InlineData("schema-newer")]
    [InlineData("foreign")]
    [InlineData("other-store")]
    [InlineData("not-a-zip")]
    public async Task RestoreRefusesABadArchiveWithItsMessage(string fault)
    {
        var (page, vm) = await OpenAsLocalAdminAsync();
        HostUi.Answers.Enqueue(_folder);
        await ProgramStart.OnMain(async () =>
        {
            vm.SelectedBackupModeItem = vm.BackupModeItems.Single(i => i.Value == BackupMode.Local);
            await vm.PickLocalBackupFolderCommand.ExecuteAsync(null);
            return 0;
        });
        Assert.Equal("", (await RunJobAsync(page, () => vm.RunBackupLocalCommand.ExecuteAsync(null))).error);
        var zip = Assert.Single(Directory.GetFiles(_folder, "backup.*.zip"));
        var version = Services.GetRequiredService<IBuildInfoProps>().DatabaseVersion;
        // Spoils the page's own fresh archive and takes the message the restore must give for it.
        var expected = Spoil(zip, fault, version);

        Settings.LocalCompanyName = "Zostava";
        var mark = Mark();
        HostUi.Answers.Enqueue(zip);
        // The chooser's answer is the spoilt archive. The restore job's error shows on the page,
        // and there is no final message.
        var (final, error) = await RunJobAsync(page, () => vm.ChooseRestoreLocalCommand.ExecuteAsync(null));
        Assert.Equal("", final);
        Assert.Equal(string.Format(AppResources.FrmSyncJobFinishedError, RestoreLocalDataJob.Description, expected), error);
        Assert.Equal("Zostava", Settings.LocalCompanyName);
        Assert.DoesNotContain("exit", ShownSince(mark));
    }

    /// <summary>Spoils the archive as the fault says; returns the message the restore gives for it.</summary>
    private static string Spoil(string zip, string fault, int version)
    {
        if (fault == "not-a-zip")
        {
            // Overwrites the archive with 4096 zero bytes. The expected text is taken from
            // ZipFile's own failure to open it, so the test matches the runtime's wording.
            File.WriteAllBytes(zip, new byte[4096]);
            try { ZipFile.OpenRead(zip).Dispose(); } catch (InvalidDataException e) { return e.GetBaseException().Message; }
            return null;
        }
        // Update mode lets entries be read, deleted and added in place. The changes are written
        // when the archive is disposed.
        using var archive = ZipFile.Open(zip, ZipArchiveMode.Update);
        // The archive must hold exactly one database entry.
        var db = archive.Entries.Single(e => e.FullName.EndsWith(".db3"));
        switch (fault)
        {
            case "schema-newer":
                var manifest = archive.GetEntry("manifest.json")!;
                string json;
                using (var r = new StreamReader(manifest.Open())) json = r.ReadToEnd();
                // The entry is deleted and re-created rather than rewritten, so no bytes of the
                // longer old content remain.
                manifest.Delete();
                using (var w = new StreamWriter(archive.CreateEntry("manifest.json").Open()))
                    w.Write(System.Text.RegularExpressions.Regex.Replace(json, "\"DbSchemaVersion\":\\d+", $"\"DbSchemaVersion\":{version + 1}"));
                // The message gets the archive's schema version and then the program's own.
                return string.Format(AppResources.RestoreErrorSchemaIncompatible, version + 1, version);
            case "foreign":
                var tmp = Path.GetTempFileName();
                using (var s = db.Open()) using (var f = File.Create(tmp)) s.CopyTo(f);
                // The database is copied out to a temp file, where its SQLite application_id
                // header field is set, and then replaces the entry.
                using (var conn = new SQLiteConnection(tmp)) conn.Execute("PRAGMA application_id = 42");
                db.Delete();
                archive.CreateEntryFromFile(tmp, db.FullName);
                File.Delete(tmp);
                return AppResources.RestoreErrorSchemaIncompatibleForeign;
            default: // another store's archive: its DB has another name
                // The same database under another file name, which the restore refuses as the
                // wrong archive content.
                using (var s = db.Open()) using (var t = archive.CreateEntry("wrap_other_data.db3").Open()) s.CopyTo(t);
                db.Delete();
                return AppResources.RestoreErrorZipContent;
        }
    }
}
