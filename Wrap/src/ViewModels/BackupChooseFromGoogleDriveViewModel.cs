using CommunityToolkit.Mvvm.Input;
using Wrap.Helpers;
using Wrap.Properties;
using Wrap.Services;

namespace Wrap.ViewModels;

/// <summary>
/// The backups in the Google Drive backup folder, a page at a time. A chosen backup goes back to
/// the backup page ("googleDriveFilePicked") once the user confirms the restore.
/// </summary>
public partial class BackupChooseFromGoogleDriveViewModel : BackupChooseViewModel<GoogleDriveBackupDisplayItem>
{
    public BackupChooseFromGoogleDriveViewModel()
    {
        Title = AppResources.TitleBackupChooseFromGoogleDrive;
    }

    protected override async Task<IReadOnlyList<GoogleDriveBackupDisplayItem>> ListPageAsync(IBackupDataService backups, int take, int skip)
        => (await backups.ListGoogleDriveBackupsAsync(take, skip)).Select(file => new GoogleDriveBackupDisplayItem(file)).ToList();

    [RelayCommand]
    private async Task ChooseBackup()
    {
        if (SelectedBackup is null) return;
        if (!await DisplayConfirmSafeAsync(AppResources.FrmBackupRestoreConfirmTitle, AppResources.FrmBackupRestoreConfirmMessage,
                AppResources.FrmBackupRestoreConfirmYes, AppResources.FrmBackupRestoreConfirmNo))
            return;
        await NavigationService.GoBackAsync(
            new NavigationParameters { { "command", NavigationCommand.New }, { "googleDriveFilePicked", SelectedBackup.FileId } });
    }
}
