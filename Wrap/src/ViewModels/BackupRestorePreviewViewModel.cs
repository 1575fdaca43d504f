/*
 * Shows the restore preview of one server backup and decides whether it may be restored.
 * OnNavigatedTo keeps the backup passed as "backup" and starts LoadAsync without awaiting it.
 * LoadAsync fetches the preview for that backup's id, turns its metadata into display strings and
 * sets CanRestore from the issues' severities. ConfirmRestore then needs that loaded backup and
 * CanRestore, while GoBackToList returns with NoChange so the list is not refreshed.
 */
using Artemis.Shared.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Wrap.Helpers;
using Wrap.Properties;
using Wrap.Services;

namespace Wrap.ViewModels;

/// <summary>
/// What restoring a server backup would meet: its metadata and the issues found in it. An error
/// blocks the restore; after a confirmation the backup goes back to the backup page
/// ("backupPicked"), past the list it was chosen from.
/// </summary>
public partial class BackupRestorePreviewViewModel : BaseViewModel
{
    private BackupMetadataDto? _backup;

    public override string HelpKeyRef => HelpKeys.ForSlug("setup-backup");

    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private bool _loadFailed;
    [ObservableProperty] private bool _isLoaded;
    [ObservableProperty] private bool _hasIssues;
    [ObservableProperty] private bool _canRestore;
    [ObservableProperty] private string _backupName = string.Empty;
    [ObservableProperty] private string _backupDeviceId = string.Empty;
    [ObservableProperty] private string _backupCreatedAt = string.Empty;
    [ObservableProperty] private string _backupSize = string.Empty;
    [ObservableProperty] private string _backupAppVersion = string.Empty;
    [ObservableProperty] private string _backupSchemaVersion = string.Empty;
    [ObservableProperty] private IEnumerable<BackupRestoreIssue> _issues = [];

    public BackupRestorePreviewViewModel()
    {
        Title = AppResources.TitleBackupRestorePreview;
    }

    public override void OnNavigatedTo(INavigationParameters parameters)
    {
        base.OnNavigatedTo(parameters);
        var backup = parameters.GetValue<BackupMetadataDto>("backup");
        // Parameters without a backup start no load and leave _backup and the shown values as they
        // were.
        if (backup != null)
        {
            _backup = backup;
            _ = LoadAsync();
        }
    }

    private async Task LoadAsync()
    {
        // Each load starts from a cleared state, so a failed or unfinished load cannot leave
        // CanRestore true from an earlier preview.
        IsBusy = true;
        IsLoaded = false;
        LoadFailed = false;
        CanRestore = false;
        try
        {
            using var scope = AppServices.ServiceProvider!.CreateScope();
            var preview = await scope.ServiceProvider.GetRequiredService<IBackupDataService>()
                .GetCloudApiRestorePreviewAsync(_backup!.Id!, CancellationToken.None);
            // A null preview counts as a failed load, like an exception, but nothing is logged for
            // it.
            if (preview is null)
            {
                LoadFailed = true;
                return;
            }
            // The name and device id prefer the preview's metadata and fall back to the list
            // entry's values when these are null.
            BackupName = preview.Metadata.Name ?? _backup.Name;
            BackupDeviceId = preview.Metadata.DeviceId ?? _backup.DeviceId;
            // Creation time and size come only from the list entry; "g" gives the current
            // culture's short date and short time.
            BackupCreatedAt = _backup.CreatedAt.ToLocalTime().ToString("g");
            BackupSize = _backup.SizeInfo;
            BackupAppVersion = preview.Metadata.AppVersion;
            BackupSchemaVersion = preview.Metadata.DbSchemaVersion.ToString();
            Issues = preview.Issues;
            HasIssues = preview.Issues.Count > 0;
            // Issues of any other severity still allow the restore: HasIssues is true and
            // CanRestore stays true, while a single Error issue makes CanRestore false.
            CanRestore = !preview.Issues.Any(i => i.Severity == BackupRestoreIssueSeverity.Error);
            IsLoaded = true;
        }
        catch (Exception ex)
        {
            LogTools.LogError(nameof(BackupRestorePreviewViewModel), $"Nahlad zalohy sa nepodarilo nacitat: {ex}", ex);
            LoadFailed = true;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private Task GoBackToList() =>
        NavigationService.GoBackAsync(new NavigationParameters { { "command", NavigationCommand.NoChange } });

    [RelayCommand]
    private async Task ConfirmRestore()
    {
        // The command has no CanExecute, so this check is what stops a restore while a load is
        // pending, after a failed load, or when the preview reported an Error.
        if (_backup is null || !CanRestore) return;
        if (!await DisplayConfirmSafeAsync(AppResources.FrmBackupRestoreConfirmTitle, AppResources.FrmBackupRestoreConfirmMessage,
                AppResources.FrmBackupRestoreConfirmYes, AppResources.FrmBackupRestoreConfirmNo))
            return;
        await NavigationService.NavigateToAsync("../..",
            new NavigationParameters { { "command", NavigationCommand.New }, { "backupPicked", _backup } });
    }
}
