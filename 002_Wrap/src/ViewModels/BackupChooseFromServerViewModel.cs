using System.Collections.ObjectModel;
using Artemis.Shared.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Wrap.Helpers;
using Wrap.Properties;
using Wrap.Services;

namespace Wrap.ViewModels;

/// <summary>
/// The store's backups on the server, a page at a time. A chosen backup opens its restore
/// preview; the preview hands it back to the backup page ("backupPicked").
/// </summary>
public partial class BackupChooseFromServerViewModel : BaseViewModel
{
    private const int PageSize = 20;

    public override string HelpKeyRef => HelpKeys.ForSlug("setup-backup");

    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private bool _isRefreshing;
    [ObservableProperty] private bool _hasMore;
    [ObservableProperty] private BackupMetadataDto? _selectedBackup;

    public ObservableCollection<BackupMetadataDto> Backups { get; } = [];

    public BackupChooseFromServerViewModel()
    {
        Title = AppResources.TitleBackupChooseFromServer;
    }

    public override void OnNavigatedTo(INavigationParameters parameters)
    {
        base.OnNavigatedTo(parameters);
        // Back from the preview the list stays as it was.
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
                .ListCloudApiBackupsAsync(PageSize, Backups.Count);
            foreach (var backup in list)
                Backups.Add(backup);
            HasMore = list.Count == PageSize;
        }
        catch (Exception ex)
        {
            LogTools.LogError(nameof(BackupChooseFromServerViewModel), $"Zoznam zaloh sa nepodarilo nacitat: {ex}", ex);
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
        await NavigationService.NavigateToAsync(nameof(Views.BackupRestorePreviewPage),
            new NavigationParameters { { "command", NavigationCommand.New }, { "backup", SelectedBackup } });
    }
}
