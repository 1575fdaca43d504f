/*
 * Drives the backup settings page: the user picks a backup mode from none, Google Drive, a local
 * folder and, when the tenant is not local, the server. The page saves that choice and the local
 * schedule settings, and tracks the Google Drive sign-in state. Each backup or restore command
 * finds a job by key name in the Windows service's "backup" group and passes it to
 * TriggerJobAsync, which hooks up progress reporting and fires the job through the Quartz
 * scheduler with a JobDataMap. Completion arrives later as messenger messages registered in the
 * constructor. JobFinished and CheckIfDone then clear the busy flag, report the result through the
 * shared _wasJobError flag, record the last backup time, and after a successful restore show an
 * alert and close the app. OnNavigatedTo reloads saved state and starts a restore when a picker
 * page returns with a chosen backup.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Artemis.Shared.Api;
using Artemis.Shared.Data;
using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Maui.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Storage;
using Quartz;
using Quartz.Impl.Matchers;
using Wrap.Helpers;
using Wrap.Jobs;
using Wrap.Maui.Data;
using Wrap.Models;
using Wrap.ModelsMessages;
using Wrap.Properties;
using Wrap.Services;

namespace Wrap.ViewModels;

public partial class SetupBackupPageViewModel: BaseViewModel
{
    public override string HelpKeyRef => HelpKeys.ForSlug("setup-backup");

    /// <summary>
    /// Set while a job started from this page counts as running, and the job commands return early
    /// while it is true. It is cleared by CheckIfDone once no backup-group job reports IsRunning,
    /// or at once when the trigger fails.
    /// </summary>
    [ObservableProperty] private bool _isBusyJobs;
    /// <summary>
    /// Blocks ConnectGoogleDrive from starting again while a sign-in is in progress, and shows that
    /// busy state to the UI.
    /// </summary>
    [ObservableProperty] private bool _isBusyGoogleDrive;
    [ObservableProperty] private bool _isGoogleDriveConnected;

    [ObservableProperty] private string _lastBackupInfo = string.Empty;
    [ObservableProperty] private string _googleDriveStatusText = string.Empty;

    /// <summary>
    /// Backing field for SelectedMode; all the Is* mode properties read it directly.
    /// </summary>
    private BackupMode _selectedMode;

    public BackupMode SelectedMode
    {
        get => _selectedMode;
        set
        {
            // SetProperty returns false when the value is unchanged, so LastBackupMode and the
            // notifications only run on a real change. Any new property computed from
            // _selectedMode must be raised here or its bindings will not refresh.
            if(SetProperty(ref _selectedMode, value))
            {
                Settings.LastBackupMode = (int)value;
                OnPropertyChanged(nameof(SelectedBackupModeItem));
                OnPropertyChanged(nameof(IsModeCloude));
                OnPropertyChanged(nameof(IsModeLocal));
                OnPropertyChanged(nameof(IsModeGoogleDrive));
                OnPropertyChanged(nameof(IsAutomaticBackup));
                OnPropertyChanged(nameof(IsAutomaticLocal));
                OnPropertyChanged(nameof(IsAutomaticGoogleDrive));
                OnPropertyChanged(nameof(IsBackupIncludeLogsVisible));
            }
        }
    }

    public List<BackupModeItem> BackupModeItems { get; }

    private static string LocalModeText => AppResources.FrmSetupBackupModeLocalFolder;

    public BackupModeItem SelectedBackupModeItem
    {
        // If the current mode is not in BackupModeItems, as with Cloud on a local tenant,
        // FirstOrDefault yields null.
        get => BackupModeItems.FirstOrDefault(x => x.Value == _selectedMode)!;
        set
        {
            // A null assignment is ignored so the mode stays as it is instead of throwing on
            // value.Value.
            if (value is null) return;
            SelectedMode = value.Value;
        }
    }

    public bool IsModeCloude => _selectedMode == BackupMode.Cloud;
    public bool IsModeLocal => _selectedMode == BackupMode.Local;
    public bool IsModeGoogleDrive => _selectedMode == BackupMode.GoogleDrive;

    /// <summary>
    /// True for the two modes whose automatic-backup settings are on this page: Google Drive and
    /// Local.
    /// </summary>
    public bool IsAutomaticBackup => _selectedMode == BackupMode.GoogleDrive
        || _selectedMode == BackupMode.Local;

    /// <summary>
    /// True exactly when the mode is Local, because IsAutomaticBackup already holds for Local.
    /// SaveLocalSettings uses it to require a folder.
    /// </summary>
    public bool IsAutomaticLocal => _selectedMode == BackupMode.Local && IsAutomaticBackup;
    public bool IsAutomaticGoogleDrive => _selectedMode == BackupMode.GoogleDrive && IsAutomaticBackup;

    /// <summary>
    /// Each service is resolved on first access and cached. Because ??= only stores a non-null
    /// result, a failed resolution is retried on the next access.
    /// </summary>
    private ProgressSink ProgressSink => _progressSink ??= Helpers.AppServices.GetService<ProgressSink>();
    private IGoogleOAuthTokenProvider GoogleTokenProvider => _googleTokenProvider ??= Helpers.AppServices.GetService<IGoogleOAuthTokenProvider>();
    private GoogleOAuthFlowService GoogleFlowService => _googleFlowService ??= Helpers.AppServices.GetService<GoogleOAuthFlowService>();

    public record BackupModeItem(string Text, BackupMode Value);

    public IEnumerable<JobDetailState> Jobs
    {
        // Queried again on every access, so each lookup by job name sees the service's current job
        // list, filtered to the "backup" group.
        get { return Platforms.Windows.Services.WrapServiceWindows.Jobs.Where(j => j.Group == "backup"); }
    }

    /// <summary>
    /// Created on the first trigger and reused for all later ones; its token is passed to
    /// TriggerJob.
    /// </summary>
    private CancellationTokenSource _cts;
    private ProgressSink _progressSink;
    private IGoogleOAuthTokenProvider _googleTokenProvider;
    private GoogleOAuthFlowService _googleFlowService;

    /// <summary>
    /// Key under which TriggerJobAsync passes the progress UUID in the job data. It is the same
    /// UUID registered with ProgressSink.
    /// </summary>
    private const string ProgressIdKey = "progress_id";

    public SetupBackupPageViewModel()
    {
        Title = AppResources.TitleSetupBackup;

        // None, Google Drive and Local are always offered, and Cloud is added only for tenants
        // that are not local. A saved mode can therefore name an entry that is missing from this
        // list.
        BackupModeItems =
        [
            new BackupModeItem(AppResources.FrmSetupBackupModeNone, BackupMode.None),
            new BackupModeItem(AppResources.FrmSetupBackupModeGoogleDrive, BackupMode.GoogleDrive),
            new BackupModeItem(LocalModeText, BackupMode.Local)
        ];

        if (!IsLocalTenant)
        {
            BackupModeItems.Add(new BackupModeItem(AppResources.FrmSetupBackupModeServer, BackupMode.Cloud));
        }

        // The messenger holds these registrations weakly, so they do not keep the view model
        // alive. JobFinished and JobVetoed send their UI work to MainThread.
        WeakReferenceMessenger.Default.Register<JobStartedMessage>(this, (r, m) => JobStarted(m.Value));
        WeakReferenceMessenger.Default.Register<JobVetoedMessage>(this, (r, m) => JobVetoed(m.Value));
        WeakReferenceMessenger.Default.Register<JobFinishedMessage>(this, (r, m) => JobFinished(m.Value, m.JobDetailState, m.JobEx));
    }

    public override void OnNavigatedTo(INavigationParameters parameters)
    {
        // Saved state is loaded first, then the saved mode is applied, and only then are restore
        // requests passed back from a picker page started.
        base.OnNavigatedTo(parameters);

        RefreshLastBackupInfo();
        LoadLocalSettings();
        RefreshGoogleDriveStatus();
        // Fire-and-forget. The synchronous refresh above may run before the token provider has
        // loaded, so the status is refreshed again once its initialization completes.
        _ = WaitForGoogleDriveInitThenRefreshAsync();

        var savedMode = Settings.LastBackupMode;
        // A saved None leaves the default mode in place. A saved Cloud on a local tenant is not in
        // the list and falls back to None, and because the setter saves its value, the stored mode
        // is then overwritten with None.
        if (savedMode != (int)BackupMode.None)
        {
            var savedModeEnum = (BackupMode)savedMode;
            SelectedMode = BackupModeItems.Any(x => x.Value == savedModeEnum) ? savedModeEnum : BackupMode.None;
        }

        // A backupPicked parameter starts a server restore right away; googleDriveFilePicked below
        // does the same for Google Drive.
        var backupMeta = parameters.GetValue<BackupMetadataDto>("backupPicked");
        if (backupMeta != null)
        {
            RunRestoreCloudJobCommand.Execute(backupMeta);
        }

        var googleFileId = parameters.GetValue<string>("googleDriveFilePicked");
        if (!string.IsNullOrEmpty(googleFileId))
        {
            RunRestoreGoogleDriveJobCommand.Execute(googleFileId);
        }
    }

    private void RefreshLastBackupInfo()
    {
        // DateTime.MinValue marks "never backed up". Otherwise the UTC time written by JobFinished
        // is shown in local time with the short "g" pattern.
        var last = Settings.LastBackupAt;
        LastBackupInfo = last == DateTime.MinValue
            ? AppResources.FrmSetupBackupNever
            : last.ToLocalTime().ToString("g");
    }

    [ObservableProperty] private bool _localBackupAutoEnabled;
    [ObservableProperty] private string _localBackupFolderDisplay = string.Empty;
    /// <summary>
    /// Defaults that apply only until LoadLocalSettings replaces them from Settings.
    /// </summary>
    [ObservableProperty] private int _localBackupIntervalDays = 7;
    [ObservableProperty] private string _localBackupTime = "02:00";
    [ObservableProperty] private int _localBackupKeepCount = 5;
    [ObservableProperty] private bool _backupIncludeLogs;
    /// <summary>
    /// Blocks the write-back in OnBackupIncludeLogsChanged while LoadLocalSettings assigns the
    /// stored value.
    /// </summary>
    private bool _loadingBackupIncludeLogs;

    public bool IsBackupIncludeLogsVisible => _selectedMode != BackupMode.None;

    private void LoadLocalSettings()
    {
        LocalBackupAutoEnabled = Settings.LocalBackupAutoEnabled;
        LocalBackupIntervalDays = Settings.LocalBackupIntervalDays;
        LocalBackupTime = Settings.LocalBackupTime;
        LocalBackupKeepCount = Settings.LocalBackupKeepCount;
        RefreshFolderDisplay();
        // The flag around this assignment keeps loading from writing the same value back. The
        // other fields need no guard because only SaveLocalSettings saves them.
        _loadingBackupIncludeLogs = true;
        BackupIncludeLogs = Settings.BackupIncludeLogs;
        _loadingBackupIncludeLogs = false;
    }

    partial void OnLocalBackupAutoEnabledChanged(bool value)
    {
        // Re-raises the automatic-mode properties so bindings that use them re-evaluate when the
        // toggle changes.
        OnPropertyChanged(nameof(IsAutomaticBackup));
        OnPropertyChanged(nameof(IsAutomaticLocal));
        OnPropertyChanged(nameof(IsAutomaticGoogleDrive));
    }

    partial void OnBackupIncludeLogsChanged(bool value)
    {
        // Unlike the other local settings, this toggle is saved as soon as it changes, except
        // during loading.
        if (_loadingBackupIncludeLogs) return;
        Settings.BackupIncludeLogs = value;
    }

    private void RefreshFolderDisplay()
    {
        var folder = Settings.LocalBackupFolder;
        // An empty setting means the default folder: the display text shows the Documents path
        // while Settings keeps the empty value.
        LocalBackupFolderDisplay = string.IsNullOrWhiteSpace(folder)
            ? string.Format(AppResources.FrmSetupBackupFolderDefault, GetDefaultBackupFolder())
            : folder;
    }

    [RelayCommand]
    private async Task PickLocalBackupFolder()
    {
        // Without a Shell there is nowhere to show the fallback action sheet or prompt, so the
        // command does nothing.
        var shell = Shell.Current;
        if (shell is null) return;

        // Try the folder picker first; falls back to Shell options if it fails
        if (await PickLocalBackupFolderWindowsAsync())
            return;

        // The fallback offers Documents plus a Custom entry that asks for a typed path.
        var options = GetFolderOptions();
        var displayNames = options.Select(o => o.Display).ToArray();

        var choice = await shell.DisplayActionSheet(
            AppResources.FrmSetupBackupPickFolderTitle,
            AppResources.FrmBackupRestoreConfirmNo,
            null,
            displayNames);

        // Pressing cancel returns the FrmBackupRestoreConfirmNo text, and dismissing the sheet
        // returns null or empty; both end the command.
        if (string.IsNullOrEmpty(choice) || choice == AppResources.FrmBackupRestoreConfirmNo) return;

        var selected = options.FirstOrDefault(o => o.Display == choice);
        if (selected is null) return;

        string targetPath;
        if (selected.IsCustom)
        {
            // The prompt starts with the saved folder, or with Documents when none is set. The
            // text entered is stored as typed, with no check that the folder exists.
            var current = Settings.LocalBackupFolder;
            if (string.IsNullOrWhiteSpace(current))
                current = GetDefaultBackupFolder();
            var entered = await shell.DisplayPromptAsync(
                AppResources.FrmSetupBackupFolderCustom,
                AppResources.FrmSetupBackupFolderCustomHint,
                "OK", "Cancel",
                initialValue: current, keyboard: Keyboard.Url);
            if (string.IsNullOrWhiteSpace(entered)) return;
            targetPath = entered;
        }
        else
        {
            targetPath = selected.Path;
        }

        Settings.LocalBackupFolder = targetPath;
        RefreshFolderDisplay();
    }

    private async Task<bool> PickLocalBackupFolderWindowsAsync()
    {
        var current = Settings.LocalBackupFolder;
        // The picker opens in the saved folder only if that folder still exists; otherwise it
        // opens in Documents.
        if (string.IsNullOrWhiteSpace(current) || !System.IO.Directory.Exists(current))
            current = GetDefaultBackupFolder();

        try
        {
            // Both a pick and a cancel return true so the caller stops here. Only an exception
            // returns false and leads to the Shell fallback.
            var result = await FolderPicker.Default.PickAsync(current, CancellationToken.None);
            if (!result.IsSuccessful || string.IsNullOrWhiteSpace(result.Folder?.Path))
                return true; // cancelled — don't fall through

            Settings.LocalBackupFolder = result.Folder.Path;
            RefreshFolderDisplay();
            return true;
        }
        catch (Exception ex)
        {
            App.Log?.LogWarning(ex, "Windows FolderPicker failed");
            return false; // fall through to Shell options
        }
    }

    [RelayCommand]
    private async Task SaveLocalSettings()
    {
        // Every value is written to Settings before validation. If a check below stops the save,
        // the values stay saved and only the reschedule and success message are skipped.
        Settings.LocalBackupAutoEnabled = LocalBackupAutoEnabled;
        Settings.LocalBackupMode = (int)SelectedMode;
        Settings.LocalBackupIntervalDays = LocalBackupIntervalDays;
        // NormalizeTime turns "7:05" into "07:05" and replaces unparseable text with "02:00".
        Settings.LocalBackupTime = NormalizeTime(LocalBackupTime);
        Settings.LocalBackupKeepCount = LocalBackupKeepCount;
        Settings.LocalGoogleDriveConnected = IsGoogleDriveConnected;

        // An automatic local backup needs a folder set explicitly; the Documents default shown in
        // the display is not accepted here.
        if (IsAutomaticLocal && string.IsNullOrWhiteSpace(Settings.LocalBackupFolder))
        {
            OnDisplayMessage(AppResources.FrmSetupBackupLocalSettingsNoFolder, TraceEventType.Error, TimeSpan.FromSeconds(4));
            return;
        }

        if (IsAutomaticGoogleDrive && !IsGoogleDriveConnected)
        {
            OnDisplayMessage(AppResources.FrmSetupBackupGoogleDriveNotConnected, TraceEventType.Error, TimeSpan.FromSeconds(4));
            return;
        }

        // Reached only when both checks pass.
        await Platforms.Windows.Services.WrapServiceWindows.RescheduleLocalBackupAsync();
        OnDisplayMessage(AppResources.FrmSetupBackupLocalSettingsSaved, TraceEventType.Information, TimeSpan.FromSeconds(2));
    }

    // --- Google Drive OAuth ---

    private void RefreshGoogleDriveStatus()
    {
        // A provider that could not be resolved counts as disconnected.
        var connected = GoogleTokenProvider?.IsConnected ?? false;
        IsGoogleDriveConnected = connected;
        GoogleDriveStatusText = connected
            ? AppResources.FrmSetupBackupGoogleDriveStatusConnected
            : AppResources.FrmSetupBackupGoogleDriveStatusDisconnected;
    }

    private async Task WaitForGoogleDriveInitThenRefreshAsync()
    {
        try
        {
            // Only the concrete provider exposes InitializationTask. Any other implementation
            // skips the wait and keeps the status from the synchronous refresh.
            if (GoogleTokenProvider is Services.GoogleOAuthTokenProvider prov)
            {
                // After ConfigureAwait(false) the code may continue off the UI thread, so the
                // refresh that updates bound properties is sent back to the main thread.
                await prov.InitializationTask.ConfigureAwait(false);
                await Microsoft.Maui.ApplicationModel.MainThread.InvokeOnMainThreadAsync(RefreshGoogleDriveStatus);
            }
        }
        catch (Exception ex)
        {
            App.Log?.LogWarning("WaitForGoogleDriveInitThenRefresh: {ex}", ex);
        }
    }

    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task ConnectGoogleDrive()
    {
        if (GoogleFlowService is null || IsBusyGoogleDrive) return;
        try
        {
            IsBusyGoogleDrive = true;
            // Clears the earlier error and success texts before a new sign-in.
            OnDisplayMessage(nameof(EntErrorMsg), string.Empty);
            OnDisplayMessage(nameof(EntFinalMsg), string.Empty);

            var ok = await GoogleFlowService.SignInAsync();
            // The status is refreshed whether or not sign-in succeeded, so it shows the provider's
            // actual IsConnected state.
            RefreshGoogleDriveStatus();

            if (ok)
            {
                OnDisplayMessage(nameof(EntFinalMsg), AppResources.FrmSetupBackupGoogleDriveConnectOk, TimeSpan.FromSeconds(3));
            }
            else
            {
                OnDisplayMessage(nameof(EntErrorMsg), AppResources.FrmSetupBackupGoogleDriveConnectFailed);
            }
        }
        catch (Exception ex)
        {
            App.Log?.LogError("Google Drive connect error {ex}", ex);
            OnDisplayMessage(nameof(EntErrorMsg), AppResources.FrmSetupBackupGoogleDriveConnectFailed);
        }
        finally
        {
            IsBusyGoogleDrive = false;
        }
    }

    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task DisconnectGoogleDrive()
    {
        // Clears both the saved connected flag and the provider's tokens, then reads IsConnected
        // again to update the status text.
        Settings.LocalGoogleDriveConnected = false;
        GoogleTokenProvider?.ClearTokens();
        RefreshGoogleDriveStatus();
        OnDisplayMessage(nameof(EntFinalMsg), AppResources.FrmSetupBackupGoogleDriveDisconnected, TimeSpan.FromSeconds(2));
    }

    // --- Generic Run for persisted mode ---

    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task RunBackup()
    {
        // Chooses the action from the saved mode, which the SelectedMode setter updates on every
        // change.
        var mode = (BackupMode)Settings.LastBackupMode;
        if (mode == BackupMode.GoogleDrive)
        {
            await RunBackupGoogleDrive();
        }
        else if (mode == BackupMode.Local)
        {
            await RunBackupLocal();
        }
        else if (mode == BackupMode.Cloud)
        {
            await RunBackupApi();
        }
        else
        {
            OnDisplayMessage(AppResources.FrmSetupBackupNoModeSelected, TraceEventType.Warning, TimeSpan.FromSeconds(2));
        }
    }

    // --- Google Drive Backup/Restore ---

    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task RunBackupGoogleDrive()
    {
        if (IsBusyJobs) return;
        // Each command finds its job by key name in the backup group. If the service has no job by
        // that name, the command quietly does nothing.
        var job = Jobs.FirstOrDefault(j => j.JobKey?.Name == "BackupGoogleDriveDataJob");
        if (job == null) return;
        await TriggerJobAsync(job);
    }

    [RelayCommand]
    private async Task ChooseRestoreGoogleDrive()
    {
        if (!IsGoogleDriveConnected)
        {
            OnDisplayMessage(nameof(EntErrorMsg), AppResources.FrmSetupBackupGoogleDriveNotConnected);
            return;
        }
        // Opens the Google Drive picker page; a file id that comes back as googleDriveFilePicked
        // is handled in OnNavigatedTo.
        var nextParam = new NavigationParameters { { "command", NavigationCommand.New } };
        await NavigationService.NavigateToAsync(nameof(Views.BackupChooseFromGoogleDrivePage), nextParam);
    }

    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task RunRestoreGoogleDriveJob(string fileId)
    {
        if (string.IsNullOrEmpty(fileId)) return;
        var job = Jobs.FirstOrDefault(j => j.JobKey?.Name == "RestoreGoogleDriveDataJob");
        if (job == null || IsBusyJobs) return;
        // The file id reaches the job under the FileId key, next to the progress id that
        // TriggerJobAsync adds.
        var jobDataMap = new JobDataMap { { "FileId", fileId } };
        await TriggerJobAsync(job, jobDataMap);
    }

    // --- Cloud/API Backup/Restore ---

    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task RunBackupApi()
    {
        var jobState = Jobs.FirstOrDefault(j => j.JobKey?.Name == "BackupCloudDataJob");
        if (jobState == null || IsBusyJobs) return;
        await TriggerJobAsync(jobState);
    }

    [RelayCommand]
    private async Task ChooseRestoreBackupApi()
    {
        var nextParam = new NavigationParameters { { "command", NavigationCommand.New } };
        await NavigationService.NavigateToAsync(nameof(Views.BackupChooseFromServerPage), nextParam);
    }

    // --- Local folder Backup/Restore ---

    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task RunBackupLocal()
    {
        if (IsBusyJobs) return;

        // Unlike SaveLocalSettings, a manual local backup accepts an empty folder setting and uses
        // Documents.
        var folder = Settings.LocalBackupFolder;
        if (string.IsNullOrWhiteSpace(folder))
        {
            folder = GetDefaultBackupFolder();
        }

        var job = Jobs.FirstOrDefault(j => j.JobKey?.Name == "BackupLocalDataJob");
        if (job == null || IsBusyJobs) return;
        var jobDataMap = new JobDataMap { { "DestFolderPath", folder } };
        await TriggerJobAsync(job, jobDataMap);
    }

    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task ChooseRestoreLocal()
    {
        if (IsBusyJobs) return;

        FileResult res;
        string fileName;

        try
        {
            // Each platform gets its own filter type: MIME types on Android, a file extension on
            // Windows and a uniform type identifier on iOS.
            var pickOptions = new PickOptions
            {
                PickerTitle = AppResources.FrmSetupBackupBtnRestoreLocal,
                FileTypes = new FilePickerFileType(new Dictionary<DevicePlatform, IEnumerable<string>>
                {
                    { DevicePlatform.Android, ["application/zip", "application/octet-stream"] },
                    { DevicePlatform.WinUI, [".zip"] },
                    { DevicePlatform.iOS, ["public.zip-archive"] },
                })
            };
            res = await FilePicker.Default.PickAsync(pickOptions);
        }
        catch (Exception ex)
        {
            App.Log?.LogWarning(ex, "FilePicker failed");
            OnDisplayMessage(nameof(EntErrorMsg), ex.Message);
            return;
        }

        // A null result means the picker was cancelled.
        if (res == null) return;

        fileName = res.FileName ?? string.Empty;
        // Only names matching backup.*.zip, in any case, are accepted. For example
        // "Backup.main.zip" passes and so does "backup.zip", where prefix and suffix overlap,
        // while "data.zip" shows the no-file error.
        if (!fileName.StartsWith("backup.", StringComparison.OrdinalIgnoreCase) ||
            !fileName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
        {
            OnDisplayMessage(nameof(EntErrorMsg), AppResources.FrmSetupBackupLocalNoFile);
            return;
        }

        // Calls the restore method directly rather than through its command, passing the picked
        // file's full path.
        await RunRestoreLocalJob(res.FullPath).ConfigureAwait(false);
    }

    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task RunRestoreLocalJob(string filePath)
    {
        var job = Jobs.FirstOrDefault(j => j.JobKey?.Name == "RestoreLocalDataJob");
        if (job == null || IsBusyJobs) return;
        var jobDataMap = new JobDataMap { { "ZipFilePath", filePath } };
        await TriggerJobAsync(job, jobDataMap);
    }

    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task RunRestoreCloudJob(BackupMetadataDto backup)
    {
        // A missing backup or missing Id ends the command before any job lookup.
        if (backup?.Id == null) return;
        var job = Jobs.FirstOrDefault(j => j.JobKey?.Name == "RestoreCloudDataJob");
        if (job == null || IsBusyJobs) return;
        var jobDataMap = new JobDataMap { { "BackupId", backup.Id } };
        await TriggerJobAsync(job, jobDataMap);
    }

    private async Task TriggerJobAsync(JobDetailState jobState, JobDataMap? extraData = null)
    {
        try
        {
            // The token source is created on first use and shared by all later triggers.
            _cts ??= new CancellationTokenSource();
            // Resets the per-run error flag that JobFinished and CheckIfDone read to choose
            // between error and success messages.
            _wasJobError = false;
            IsBusyJobs = true;
            OnDisplayMessage(nameof(EntErrorMsg), string.Empty);
            OnDisplayMessage(nameof(EntFinalMsg), string.Empty);
            OnDisplayMessage(nameof(EntProgressMsg), AppResources.FrmSyncSyncPrgStart);

            var scheduler = Platforms.Windows.Services.WrapServiceWindows.GetScheduler();
            // With no scheduler the busy flag is cleared again, and the start text stays in the
            // progress field.
            if (scheduler is null)
            {
                IsBusyJobs = false;
                return;
            }

            // The job state supplies the progress object and the UUID it reports under.
            // Subscribing before the trigger lets early updates reach EntProgressMsg, and
            // JobFinished removes the handler.
            var (progress, destUuid) = jobState.GetProgressInfo();
            progress.ProgressChanged += ProgressInfo_ProgressChanged;
            ProgressSink?.Register(progress, destUuid);

            // The job data always carries the progress id. Extra entries are copied on top of it,
            // so a caller key equal to progress_id would replace it.
            var jobDataMap = new JobDataMap { { ProgressIdKey, destUuid.ToString() } };
            if (extraData is not null)
            {
                foreach (var kvp in extraData)
                {
                    jobDataMap[kvp.Key] = kvp.Value;
                }
            }

            // TriggerJob only starts the run and completion arrives later through the messenger,
            // so IsBusyJobs stays true here until CheckIfDone clears it.
            await scheduler.TriggerJob(jobState.JobKey, jobDataMap, _cts.Token);
        }
        catch (Exception ex)
        {
            // A trigger failure clears the busy state at once. It also marks the run as failed, so
            // later finish messages do not show success over this error.
            IsBusyJobs = false;
            _wasJobError = true;
            App.Log?.LogError("Backup/Restore job trigger error {ex}", ex);
            OnDisplayMessage(nameof(EntErrorMsg), ex.Message);
        }
    }

    private void ProgressInfo_ProgressChanged(object? sender, ProgressInfo? e)
    {
        if (e is null) return;
        // The lock keeps progress events that arrive at the same time from writing to the progress
        // message at once.
        lock (_lockProgress)
        {
            OnDisplayMessage(nameof(EntProgressMsg), e.ToString() ?? string.Empty);
        }
    }

    #region - Messages from Job Executions -
    private void JobStarted(IJobDetail value)
    {
        // no progress.
    }

    private void JobVetoed(IJobDetail value)
    {
        // A vetoed job does not run, so the busy state is checked again here.
        MainThread.InvokeOnMainThreadAsync(CheckIfDone);
    }

    /// <summary>
    /// Shared by TriggerJobAsync, JobFinished and CheckIfDone. Once set, success texts and the done
    /// message are suppressed until the next trigger resets it.
    /// </summary>
    private bool _wasJobError;
    private readonly object _lockProgress = new();

    private void JobFinished(IJobDetail value, JobDetailState jobDetailState, JobExecutionException jobEx)
    {
        // provjera da je Main Job ovaj/ponovo koristen
        var jobState = Jobs.FirstOrDefault(j => j.JobKey?.Equals(value.Key) ?? false);
        // Messages for jobs outside the backup group are ignored.
        if (jobState == null) return;

        if (jobDetailState is not null)
        {
            // Removes the handler added in TriggerJobAsync so that repeated runs do not pile up
            // subscriptions.
            jobDetailState.GetProgressInfo().Item1.ProgressChanged -= ProgressInfo_ProgressChanged;

            if (jobEx != null)
            {
                // Only the first error of a run is reported, both in the error field and as a
                // five-second message.
                if (!_wasJobError)
                {
                    OnDisplayMessage(nameof(EntErrorMsg), string.Format(AppResources.FrmSyncJobFinishedError, value.Description, jobEx.GetBaseException().Message));
                    OnDisplayMessage(string.Format(AppResources.FrmSyncJobFinishedError, value.Description, jobEx.GetBaseException().Message), TraceEventType.Error, TimeSpan.FromSeconds(5));
                    _wasJobError = true;
                }
            }
            else
            {
                // Only successful backup jobs update LastBackupAt. It is stored in UTC, and the
                // display text is rebuilt on the main thread.
                if (value.Key.Equals(BackupCloudDataJob.JobKey) || value.Key.Equals(BackupLocalDataJob.JobKey) || value.Key.Equals(BackupGoogleDriveDataJob.JobKey))
                {
                    Settings.LastBackupAt = DateTime.UtcNow;
                    MainThread.BeginInvokeOnMainThread(RefreshLastBackupInfo);
                }

                var isRestoreJob = value.Key.Equals(RestoreLocalDataJob.JobKey) || value.Key.Equals(RestoreCloudDataJob.JobKey) || value.Key.Equals(RestoreGoogleDriveDataJob.JobKey);

                if (!_wasJobError)
                {
                    OnDisplayMessage(nameof(EntFinalMsg), string.Format(AppResources.FrmSyncJobFinishedOk, value.Description));
                    OnDisplayMessage(string.Format(AppResources.FrmSyncJobFinishedOk, value.Description), TraceEventType.Information, TimeSpan.FromSeconds(3));
                }

                // A successful restore shows an alert and then closes the app. Returning here
                // skips CheckIfDone, so IsBusyJobs stays set until the app closes.
                if (isRestoreJob && !_wasJobError)
                {
                    MainThread.InvokeOnMainThreadAsync(async () =>
                    {
                        await Shell.Current.DisplayAlert(AppResources.FrmSetupBackupRestoreSuccessTitle, AppResources.FrmSetupBackupRestoreSuccessMsg, AppResources.DialogOK);
                        App.CloseApp();
                    });
                    return;
                }
            }
        }

        // Every other path ends here to clear the busy state once no backup-group job is running.
        MainThread.InvokeOnMainThreadAsync(CheckIfDone);
    }

    private void CheckIfDone()
    {
        // Checks every backup-group job, not only the one that finished, so overlapping runs keep
        // the page busy until the last one ends.
        if (!Jobs.Any(j => j.IsRunning))
        {
            IsBusyJobs = false;
            if (!_wasJobError)
            {
                OnDisplayMessage(nameof(EntProgressMsg), AppResources.FrmSyncJobProgressDone, TimeSpan.FromSeconds(2));
            }
        }
    }

    /// <summary>
    /// Always exactly two entries: Documents, and a Custom entry with an empty path that leads to
    /// the prompt.
    /// </summary>
    private static List<FolderOption> GetFolderOptions()
    {
        var list = new List<FolderOption>();

        var docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        list.Add(new FolderOption(AppResources.FrmSetupBackupFolderDocuments, docs));

        list.Add(new FolderOption(AppResources.FrmSetupBackupFolderCustom, "", IsCustom: true));

        return list;
    }

    private record FolderOption(string Display, string Path, bool IsCustom = false);

    private static string GetDefaultBackupFolder()
    {
        // The same Documents path as the first fallback option; used wherever the folder setting
        // is empty or the folder no longer exists.
        return Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
    }

    private static string NormalizeTime(string input)
    {
        // Tries two-digit hours, then one-digit hours, and formats the result as two-digit hours
        // and minutes. For example " 9:30 " is trimmed to "9:30", fails the first pattern, matches
        // h\:mm and returns "09:30". Null, empty or out-of-range input such as "25:00" returns
        // "02:00".
        if (TimeSpan.TryParseExact(input?.Trim(), @"hh\:mm", null, out var ts) ||
            TimeSpan.TryParseExact(input?.Trim(), @"h\:mm", null, out ts))
        {
            return $"{ts.Hours:D2}:{ts.Minutes:D2}";
        }
        // This fallback is the same value as the LocalBackupTime default.
        return "02:00";
    }
    #endregion
}
