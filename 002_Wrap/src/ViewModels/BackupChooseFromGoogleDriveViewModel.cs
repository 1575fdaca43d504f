using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Wrap.Helpers;
using Wrap.Properties;
using Wrap.Services;

namespace Wrap.ViewModels;

/// <summary>
/// The backups in the Google Drive backup folder, a page at a time. A chosen backup goes back to
/// the backup page ("googleDriveFilePicked") once the user confirms the restore.
/// </summary>
public partial class BackupChooseFromGoogleDriveViewModel : BaseViewModel
{
    private const int PageSize = 20;

    public override string HelpKeyRef => HelpKeys.ForSlug("setup-backup");

    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private bool _isRefreshing;
    [ObservableProperty] private bool _hasMore;
    [ObservableProperty] private GoogleDriveBackupDisplayItem? _selectedBackup;

    public ObservableCollection<GoogleDriveBackupDisplayItem> Backups { get; } = [];

    public BackupChooseFromGoogleDriveViewModel()
    {
        Title = AppResources.TitleBackupChooseFromGoogleDrive;
    }

    public override void OnNavigatedTo(INavigationParameters parameters)
    {
        base.OnNavigatedTo(parameters);
        if (parameters.GetNavigationCommand() == NavigationCommand.New || Backups.Count == 0)
            _ = RefreshData();
    }

    [RelayCommand]
    private async Task RefreshData()
    {
        Backups.Clear();
        await LoadPageAsync();
        IsRefreshing = false;
    }

    [RelayCommand]
    private Task LoadMore() => LoadPageAsync();

    private async Task LoadPageAsync()
    {
        if (IsBusy) return;
        IsBusy = true;
        try
        {
            using var scope = AppServices.ServiceProvider!.CreateScope();
            var list = await scope.ServiceProvider.GetRequiredService<IBackupDataService>()
                .ListGoogleDriveBackupsAsync(PageSize, Backups.Count);
            foreach (var file in list)
                Backups.Add(new GoogleDriveBackupDisplayItem(file));
            HasMore = list.Count == PageSize;
        }
        catch (Exception ex)
        {
            LogTools.LogError(nameof(BackupChooseFromGoogleDriveViewModel), $"Zoznam zaloh na Google Drive sa nepodarilo nacitat: {ex}", ex);
            HasMore = false;
        }
        finally
        {
            IsBusy = false;
        }
    }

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
