/*
 * Backs a page that shows one row per app permission, keeps those rows in sync with the permission
 * state, and lets the user grant each one in the app or through the system settings. RefreshAsync
 * asks PermissionsGate for the current states and merges them into Items on the main thread, then
 * raises change notices for the summary properties. The page's initial read, the monitoring loop,
 * the Refresh command and the Action command all go through RefreshAsync. When a permission can
 * only be granted in the system settings, Action starts a monitoring loop that re-reads every 900
 * ms. The loop runs until everything is granted, ten minutes pass, or StopMonitoring cancels it.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.ApplicationModel;
using Wrap.Helpers;
using Wrap.Models;
using Wrap.Properties;
using Wrap.Services;
using System.Collections.ObjectModel;

namespace Wrap.ViewModels;

/// <summary>
///   Multi-level permission check page: lists every app permission, its
///   state and — when missing — how the user can grant it. A monitoring
///   loop re-reads the permissions while waiting and stops once all of
///   them are granted, after a timeout, or when the page is left.
/// </summary>
public partial class PermissionsCheckPageViewModel : BaseViewModel
{
    private static readonly TimeSpan MonitorInterval = TimeSpan.FromMilliseconds(900);
    /// <summary>
    /// The deadline is fixed once when the loop starts, so at most about 666 re-reads (600 000 ms /
    /// 900 ms) happen per loop.
    /// </summary>
    private static readonly TimeSpan MonitorTimeout = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Used with a zero timeout. A refresh that arrives while another is running is dropped, not
    /// queued.
    /// </summary>
    private readonly SemaphoreSlim _refreshLock = new(1, 1);
    private CancellationTokenSource? _monitorCts;
    /// <summary>
    /// Holds the last state line that was written to the log, so LogStateChange can skip lines that
    /// are unchanged.
    /// </summary>
    private string? _lastLoggedState;

    /// <summary>
    /// The toolkit generates the IsBusy property from this field. Action uses it to ignore taps
    /// while a request is running.
    /// </summary>
    [ObservableProperty]
    private bool isBusy;

    public override string? HelpKeyRef => HelpKeys.ForSlug("setup-permissions");

    /// <summary>
    ///   One row per application permission, in display order.
    /// </summary>
    public ObservableCollection<PermissionCheckItem> Items { get; } = [];

    public PermissionsCheckPageViewModel()
    {
        Title = AppResources.PermissionsCheckTitle;
    }

    // ------------------------------------------------------------------
    // Summary state for the XAML
    // ------------------------------------------------------------------

    public bool AllGranted => Items.All(i => i.IsGranted);

    public bool HasMissingCritical => Items.Any(i => i.IsCritical && !i.IsGranted);

    public string DoneButtonText => AllGranted
        ? AppResources.PermissionsCheckBtnDone
        : AppResources.PermissionsCheckBtnContinue;

    public bool ShowAllOkMessage => Items.Count > 0 && AllGranted;

    public bool ShowIntro => Items.Count > 0 && !AllGranted;

    // ------------------------------------------------------------------
    // Lifecycle
    // ------------------------------------------------------------------

    public override void OnNavigatedTo(INavigationParameters? parameters)
    {
        base.OnNavigatedTo(parameters);
        // First read right away; the periodic re-check starts only when the
        // user taps an action button and leaves for the system settings.
        RefreshAsync();
    }

    /// <summary>
    ///   Starts the periodic permission re-check.
    /// </summary>
    public void StartMonitoring()
    {
        // Cancels any earlier loop first, so at most one loop is tracked at a time.
        StopMonitoring();

        _monitorCts = new CancellationTokenSource();
        MonitorAsync(_monitorCts.Token);
    }

    /// <summary>
    ///   Stops the periodic permission re-check.
    /// </summary>
    public void StopMonitoring()
    {
        try
        {
            _monitorCts?.Cancel();
            // Cancel comes before Dispose so that the running loop sees the cancellation. The
            // finally block clears the field even if either call throws.
            _monitorCts?.Dispose();
        }
        catch (Exception ex)
        {
            LogTools.LogError(nameof(PermissionsCheckPageViewModel), $"Zastavenie sledovania prav zlyhalo: {ex}", ex);
        }
        finally
        {
            _monitorCts = null;
        }
    }

    private async Task MonitorAsync(CancellationToken ct)
    {
        try
        {
            DateTime deadline = DateTime.UtcNow + MonitorTimeout;
            while (!ct.IsCancellationRequested && DateTime.UtcNow < deadline)
            {
                // When the token is cancelled, Task.Delay throws OperationCanceledException, which
                // the empty catch below absorbs quietly.
                await Task.Delay(MonitorInterval, ct).ConfigureAwait(false);
                if (ct.IsCancellationRequested) return;

                await RefreshAsync().ConfigureAwait(false);
                // AllGranted is read after RefreshAsync has updated Items. A refresh that was
                // dropped by the lock leaves the earlier rows in place.
                if (AllGranted)
                {
                    LogTools.LogInfo(nameof(PermissionsCheckPageViewModel), "Vsetky prava su udelene — sledovanie stavu ukoncene.");
                    return;
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            LogTools.LogError(nameof(PermissionsCheckPageViewModel), $"Sledovanie stavu prav zlyhalo: {ex}", ex);
        }
    }

    /// <summary>
    /// The toolkit generates RefreshCommand from this method for the view to bind to.
    /// </summary>
    [RelayCommand]
    private async Task Refresh()
    {
        await RefreshAsync();
    }

    public override void OnNavigatedFrom(INavigationParameters? parameters)
    {
        StopMonitoring();

        // Remember the outcome: all granted, or the user left with
        // something missing.
        if (AllGranted)
            PermissionsGate.MarkReviewDone();
        else
            PermissionsGate.MarkReviewSkipped();

        base.OnNavigatedFrom(parameters);
    }

    // ------------------------------------------------------------------
    // Refresh
    // ------------------------------------------------------------------

    public async Task RefreshAsync()
    {
        if (!await _refreshLock.WaitAsync(0).ConfigureAwait(false))
            return;

        try
        {
            // The states are evaluated off the UI thread. Only the collection changes below are
            // marshalled to the main thread, because Items is bound to the view.
            IReadOnlyList<AppPermissionState> states = await PermissionsGate.EvaluateAsync().ConfigureAwait(false);

            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                // remove rows the current settings no longer list
                for (int i = Items.Count - 1; i >= 0; i--)
                {
                    if (!states.Any(s => s.Kind == Items[i].Kind))
                        Items.RemoveAt(i);
                }

                // add new ones, update the existing
                foreach (AppPermissionState state in states)
                {
                    PermissionCheckItem? row = Items.FirstOrDefault(a => a.Kind == state.Kind);
                    if (row is null)
                        Items.Add(new PermissionCheckItem(state));
                    else
                        row.Update(state);
                }

                // The summary properties have no backing fields and are computed from Items, so
                // the view only sees new values once these notices are raised.
                NotifySummaryChanged();
            });

            LogStateChange(states);
        }
        catch (Exception ex)
        {
            LogTools.LogError(nameof(PermissionsCheckPageViewModel), $"Prepocet stavu prav zlyhal: {ex}", ex);
        }
        finally
        {
            _refreshLock.Release();
        }
    }

    // ------------------------------------------------------------------
    // Actions
    // ------------------------------------------------------------------

    [RelayCommand]
    private async Task Action(PermissionCheckItem? item)
    {
        // If a refresh fails, the exception is logged and the lock is still released in the
        // finally block.
        if (item is null || IsBusy)
            return;

        try
        {
            IsBusy = true;

            PermissionRequestOutcome outcome = await PermissionsGate.RequestAsync(item.Kind).ConfigureAwait(false);
            // This permission can no longer be requested in the app, so its row is switched to the
            // settings path. Monitoring then picks up the change the user makes outside the app.
            // There is no immediate refresh on this path.
            if (outcome == PermissionRequestOutcome.NeedsSystemSettings)
            {
                await MainThread.InvokeOnMainThreadAsync(() => item.CanRequestInApp = false);
                PermissionsGate.OpenSystemSettings(item.Kind, trackForReevaluation: false);
                StartMonitoring();
                return;
            }

            await RefreshAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            LogTools.LogError(nameof(PermissionsCheckPageViewModel), $"Ziadanie o pravo {item.Kind} zlyhalo: {ex}", ex);
        }
        finally
        {
            // Runs on every exit path, including the early return for system settings, so the
            // buttons are usable again.
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task Done()
    {
        try
        {
            // The user is asked to confirm only when a critical permission is still missing.
            // Non-critical gaps allow leaving straight away.
            if (HasMissingCritical)
            {
                bool leave = await ConfirmAsync(
                    AppResources.PermissionsCheckTitle,
                    AppResources.PermissionsCheckMissingCriticalMsg,
                    AppResources.PermissionsCheckBtnContinue,
                    AppResources.DialogCancel).ConfigureAwait(false);

                if (!leave) return;
            }

            // The loop is stopped before navigating back, so it does not go on refreshing a page
            // that is being left.
            StopMonitoring();
            await PermissionsGate.LogStateAsync("po kontrole prav uzivatelom").ConfigureAwait(false);
            await NavigationService.GoBackAsync(
                new NavigationParameters { { "command", NavigationCommand.None } }).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            LogTools.LogError(nameof(PermissionsCheckPageViewModel), $"Ukoncenie kontroly prav zlyhalo: {ex}", ex);
        }
    }

    // ------------------------------------------------------------------
    // Private helpers
    // ------------------------------------------------------------------

    /// <summary>
    ///   Adds a one-line summary to the log whenever the overall state
    ///   changes — avoids writing to the file every 0.9 s of monitoring.
    /// </summary>
    private void LogStateChange(IReadOnlyList<AppPermissionState> states)
    {
        // Builds one line such as "A=OK, B=CHYBA" in the order the states are given. A change to
        // any single permission produces a different line.
        string state = string.Join(", ", states.Select(s => $"{s.Kind}={(s.IsGranted ? "OK" : "CHYBA")}"));
        if (string.Equals(state, _lastLoggedState, StringComparison.Ordinal))
            return;

        _lastLoggedState = state;
        LogTools.LogInfo(nameof(PermissionsCheckPageViewModel), $"Stav prav: {state}.");
    }

    private void NotifySummaryChanged()
    {
        OnPropertyChanged(nameof(AllGranted));
        OnPropertyChanged(nameof(HasMissingCritical));
        OnPropertyChanged(nameof(DoneButtonText));
        OnPropertyChanged(nameof(ShowAllOkMessage));
        OnPropertyChanged(nameof(ShowIntro));
    }

    /// <summary>
    /// If there is no current Shell, no dialog is shown and the result is true, so Done goes ahead
    /// and leaves the page.
    /// </summary>
    private static Task<bool> ConfirmAsync(string title, string message, string accept, string cancel)
    {
        return MainThread.InvokeOnMainThreadAsync(() =>
            Shell.Current?.DisplayAlert(title, message, accept, cancel) ?? Task.FromResult(true));
    }
}
