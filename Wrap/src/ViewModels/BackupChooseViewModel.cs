using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Wrap.Helpers;
using Wrap.Services;

namespace Wrap.ViewModels;

/// <summary>
/// A list of backups read a page at a time (refresh, load more); the server and Google Drive
/// lists each say where a page comes from and what choosing a backup does.
/// </summary>
public abstract partial class BackupChooseViewModel<TItem> : BaseViewModel where TItem : class
{
    private const int PageSize = 20;

    public override string HelpKeyRef => HelpKeys.ForSlug("setup-backup");

    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private bool _isRefreshing;
    [ObservableProperty] private bool _hasMore;
    [ObservableProperty] private TItem? _selectedBackup;

    public ObservableCollection<TItem> Backups { get; } = [];

    /// <summary>At most take backups, after the first skip.</summary>
    protected abstract Task<IReadOnlyList<TItem>> ListPageAsync(IBackupDataService backups, int take, int skip);

    public override void OnNavigatedTo(INavigationParameters parameters)
    {
        base.OnNavigatedTo(parameters);
        // Back from the preview or a refused restore the list stays as it was.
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
            var list = await ListPageAsync(scope.ServiceProvider.GetRequiredService<IBackupDataService>(), PageSize, Backups.Count);
            foreach (var backup in list)
                Backups.Add(backup);
            HasMore = list.Count == PageSize;
        }
        catch (Exception ex)
        {
            LogTools.LogError(GetType().Name, $"Zoznam zaloh sa nepodarilo nacitat: {ex}", ex);
            HasMore = false;
        }
        finally
        {
            IsBusy = false;
        }
    }
}
