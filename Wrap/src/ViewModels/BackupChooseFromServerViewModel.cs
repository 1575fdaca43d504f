using Artemis.Shared.Data;
using CommunityToolkit.Mvvm.Input;
using Wrap.Helpers;
using Wrap.Properties;
using Wrap.Services;

namespace Wrap.ViewModels;

/// <summary>
/// The store's backups on the server, a page at a time. A chosen backup opens its restore
/// preview; the preview hands it back to the backup page ("backupPicked").
/// </summary>
public partial class BackupChooseFromServerViewModel : BackupChooseViewModel<BackupMetadataDto>
{
    public BackupChooseFromServerViewModel()
    {
        Title = AppResources.TitleBackupChooseFromServer;
    }

    protected override Task<IReadOnlyList<BackupMetadataDto>> ListPageAsync(IBackupDataService backups, int take, int skip)
        => backups.ListCloudApiBackupsAsync(take, skip);

    [RelayCommand]
    private async Task ChooseBackup()
    {
        if (SelectedBackup is null) return;
        await NavigationService.NavigateToAsync(nameof(Views.BackupRestorePreviewPage),
            new NavigationParameters { { "command", NavigationCommand.New }, { "backup", SelectedBackup } });
    }
}
