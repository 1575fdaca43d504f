using CommunityToolkit.Mvvm.Messaging;
using Sarah;
using Wrap.Helpers;
using Wrap.ModelsMessages;
using Wrap.Properties;
using Wrap.ViewModels;

namespace Wrap.Views;

public partial class HomePage : BaseContentPage
{
    private bool _isPageActive;
    private CancellationTokenSource? _deferredLoadCts;

    public HomePage()
	{
		InitializeComponent();
        BindingContext = new HomePageViewModel();

        if (DeviceInfo.Idiom == DeviceIdiom.Phone)
        {
            // Move setup item to the secondary menu on phone
            TblSetup.Order = ToolbarItemOrder.Secondary;
        }
    }

    /// <summary>
    /// Prevents back navigation from HomePage
    /// </summary>
    /// <returns>True to prevent back navigation, False to allow back navigation</returns>
    protected override bool OnBackButtonPressed()
    {
        // Return true to prevent back navigation from HomePage
        return true;
    }

    /// <summary>
    /// Handles navigation TO the HomePage.
    /// Optimized for fast UI response - heavy init deferred to after page is visible.
    /// </summary>
    /// <param name="args">Event arguments containing navigation details</param>
    protected override void OnNavigatedTo(NavigatedToEventArgs args)
    {
        base.OnNavigatedTo(args);

        _isPageActive = true;

        // Quick UI updates only
        if (DeviceInfo.Platform == DevicePlatform.WinUI || Settings.UnattendMode)
        {
            // WinUI and unattended mode share the alternate logo; all other platforms use the
            // default one.
            logoTop.Source = "bghome_logo2.png";
        }
        else
        {
            logoTop.Source = "bghome_logo.png";
        }

        // Fast path: register events and defer heavy work
        if (Settings.HomePageDisplaySarahStatus)
        {
            // Registering twice for the same message type on the same recipient throws in
            // WeakReferenceMessenger, so any earlier registration is cleared first.
            WeakReferenceMessenger.Default.UnregisterAll(this);
            WeakReferenceMessenger.Default.Register<SarahStatusChangedMessage>(this, (s, e) =>
            {
                SarahEvents_ServerStateChanged(s, e.Value);
            });

            // Register events immediately (lightweight) - use Remove first to avoid duplicate subscriptions
            GlobalSarah.SarahEvents.OutputDevicesReloaded -= SarahEvents_OutputDevicesReloaded;
            // The -= before += keeps exactly one subscription even when OnNavigatedTo runs again
            // without a matching unregister in between.
            GlobalSarah.SarahEvents.OutputDevicesReloaded += SarahEvents_OutputDevicesReloaded;
            GlobalSarah.SarahEvents.OutputDeviceChangeState -= SarahEvents_OutputDeviceChangeState;
            GlobalSarah.SarahEvents.OutputDeviceChangeState += SarahEvents_OutputDeviceChangeState;

            // Show progress frame immediately if AutoStart
            // Don't wait for UI update - show immediately to prevent visual jump
            if (Settings.Sarah.AutoStart)
            {
                frameProgress.IsVisible = true;
                frameProgressTablet.IsVisible = true;
            }

            // Defer heavy initialization until page is fully rendered
            _deferredLoadCts?.Cancel();
            _deferredLoadCts = new CancellationTokenSource();
            // Fire-and-forget on purpose: the method is async void, so OnNavigatedTo returns at
            // once and the page renders before the panels load. Cancelling the previous source
            // first means a quick re-entry cannot leave two loads racing to set the same panels.
            LoadStatusPanelsDeferredAsync(_deferredLoadCts.Token);

            // Update server status immediately - critical for UI state
            // Skip for firstInitialization - deferred load handles it
            if (!firstInitialization)
            {
                GetServerStateUI();
            }
        }
        else
        {
            // With the status display turned off no events are subscribed and the whole status
            // section stays hidden.
            statusSectionBorder.IsVisible = false;
        }
    }

    private bool firstInitialization = true;

    /// <summary>
    /// Called when the page appears on screen.
    /// </summary>
    protected override void OnAppearing()
    {
        base.OnAppearing();
    }

    /// <summary>
    /// Loads heavy status panels after page is visible with low priority.
    /// </summary>
    private async void LoadStatusPanelsDeferredAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Wait for navigation animation to complete
            // For first initialization, wait longer (1500ms) as UI was just created
            await Task.Delay(firstInitialization ? 1500 : 100, cancellationToken);
            // Cleared only after the delay completes, so a load cancelled during the long first
            // wait keeps the 1500 ms wait for the next navigation, and OnNavigatedTo keeps
            // skipping GetServerStateUI until a deferred load has finished.
            firstInitialization = false;

            // Check if page is still active and cancellation requested
            if (!_isPageActive || cancellationToken.IsCancellationRequested)
                return;

            // Now load the heavy status panels at low priority
            var showServerStatus = (Settings.Sarah.HttpServer || Settings.Sarah.SignalRServer)
                                   && Settings.HomePageDisplaySarahStatus;
            var showDevicesStatus = showServerStatus && Settings.HomePageDisplayDevicesStatus;

            serverStatusPanel.IsVisible = showServerStatus;
            devicesStatusPanel.IsVisible = showDevicesStatus;
            statusSectionBorder.IsVisible = serverStatusPanel.IsVisible || devicesStatusPanel.IsVisible;

            // Update with one batch call - minimal operations
            UpdateServerStatus();

            if (showDevicesStatus)
            {
                UpdateDevicesStatus();
            }

            // Update button states based on current server state
            GetServerStateUI();

            // Final state update
            statusSectionBorder.IsVisible = serverStatusPanel.IsVisible || devicesStatusPanel.IsVisible;
        }
        catch (OperationCanceledException)
        {
            // Expected when page is navigated away quickly
        }
        catch (Exception ex)
        {
            GlobalSarah.HandleException(ex);
        }
    }

    /// <summary>
    /// Handles navigation FROM the HomePage
    /// </summary>
    /// <param name="args">Event arguments containing navigation details</param>
    protected override void OnNavigatingFrom(NavigatingFromEventArgs args)
    {
        base.OnNavigatingFrom(args);

        // Also called from OnDisappearing; running it twice is harmless because cancel,
        // UnregisterAll and -= are all repeatable.
        UnregisterEvents();
    }

    /// <summary>
    /// Unregisters all event handlers and cancels pending work
    /// </summary>
    private void UnregisterEvents()
    {
        // Cleared first so that handlers already queued on the main thread see the page as
        // inactive and return without touching the UI.
        _isPageActive = false;
        _deferredLoadCts?.Cancel();

        // Unregister all messages
        WeakReferenceMessenger.Default.UnregisterAll(this);

        // Only unsubscribes when the setting is on; if the setting is switched off while
        // subscribed, these handlers stay attached, and the _isPageActive checks in them are then
        // the only guard.
        if (Settings.HomePageDisplaySarahStatus)
        {
            GlobalSarah.SarahEvents.OutputDevicesReloaded -= SarahEvents_OutputDevicesReloaded;
            GlobalSarah.SarahEvents.OutputDeviceChangeState -= SarahEvents_OutputDeviceChangeState;
        }
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();

        UnregisterEvents();
    }

    private void GetServerStateUI()
    {
        // Only Started or Stopped can come out of here; the intermediate states are shown only
        // when pushed through SarahStatusChangedMessage.
        if (GlobalSarah.ServerManager.IsAnyServerListening)
        {
            UpdateUIForState(SarahGlobalEvents.StateChange.State.Started);
        }
        else
        {
            UpdateUIForState(SarahGlobalEvents.StateChange.State.Stopped);
        }
    }

    private void SetProgressActivity(bool running)
    {
        if (running)
        {
            progressIcon.Text = "sync";
            progressIcon2.Text = "sync";
        }
        else
        {
            progressIcon.Text = "sync_problem";
            progressIcon2.Text = "sync_problem";
        }
    }

    private void UpdateUIForState(SarahGlobalEvents.StateChange.State state)
    {
        var strState = string.Empty;
        var icon = string.Empty;

        switch (state)
        {
            case SarahGlobalEvents.StateChange.State.Starting:
                strState = AppResources.StateSarahServiceStarting;
                icon = "pending";
                break;
            case SarahGlobalEvents.StateChange.State.Started:
                strState = AppResources.StateSarahServiceRunning;
                icon = "check_circle";
                break;
            case SarahGlobalEvents.StateChange.State.Stoping:
                strState = AppResources.StateSarahServiceStoping;
                icon = "pending";
                break;
            case SarahGlobalEvents.StateChange.State.Stopped:
                strState = AppResources.StateSarahServiceStoped;
                icon = "sync_problem";
                break;
            case SarahGlobalEvents.StateChange.State.Error:
                // Falls back to a fixed text if the resource lookup returns null.
                strState = AppResources.StateSarahServiceError ?? "Error";
                icon = "error";
                break;
            default:
                // Covers any state added later to the enum, showing its name instead of leaving
                // the text blank.
                strState = $"{AppResources.SarahStatus} {state}";
                icon = "help";
                break;
        }

        // Update all status texts at once (avoid multiple UI updates)
        progressText.Text = strState;
        progressText2.Text = strState;
        progressIcon.Text = icon;
        progressIcon2.Text = icon;

        // Update visibility
        var shouldShow = state != SarahGlobalEvents.StateChange.State.Stopped || Settings.Sarah.AutoStart;
        frameProgress.IsVisible = shouldShow;
        frameProgressTablet.IsVisible = shouldShow;
    }


    private void SarahEvents_ServerStateChanged(object? sender, SarahGlobalEvents.StateChange e)
    {
        // Event may arrive on a worker thread; the early check avoids queueing UI work for an
        // inactive page, and the check inside repeats it because the page can be left before the
        // queued work runs.
        if (!_isPageActive) return;

        // Schedule UI update asynchronously
        MainThread.InvokeOnMainThreadAsync(() =>
        {
            if (!_isPageActive) return;

            UpdateUIForState(e.NewState);

            // Update status panels
            UpdateServerStatus();

            if (Settings.HomePageDisplayDevicesStatus)
            {
                UpdateDevicesStatus();
            }

            statusSectionBorder.IsVisible = true;

            // A state change always makes the frame visible, overriding the Stopped/AutoStart rule
            // just applied by UpdateUIForState.
            if (!frameProgress.IsVisible)
            {
                frameProgress.IsVisible = true;
                frameProgressTablet.IsVisible = true;
            }
        });
    }

    private void SarahEvents_OutputDevicesReloaded(object? sender, EventArgs e)
    {
        if (!_isPageActive)
            return;

        // Device events are ignored entirely when the devices panel is turned off, so neither
        // panel is refreshed for them.
        if (!Settings.HomePageDisplayDevicesStatus)
            return;

        MainThread.InvokeOnMainThreadAsync(() =>
        {
            if (!_isPageActive)
                return;

            UpdateServerStatus();
            UpdateDevicesStatus();
            statusSectionBorder.IsVisible = true;
        });
    }
    
    private void SarahEvents_OutputDeviceChangeState(IOutputDevice sender, DeviceState4 state)
    {
        if (!_isPageActive)
            return;

        if (!Settings.HomePageDisplayDevicesStatus)
            return;

        MainThread.InvokeOnMainThreadAsync(() =>
        {
            if (!_isPageActive)
                return;

            UpdateServerStatus();
            UpdateDevicesStatus();
            statusSectionBorder.IsVisible = true;
        });
    }
    

    /// <summary>
    /// Updates server status panel with detailed performance data
    /// </summary>
    private void UpdateServerStatus()
    {
        try
        {
            serverStatusPanel?.UpdateServerStatus();
        }
        catch (Exception ex)
        {
            GlobalSarah.HandleException(ex);
        }
    }

    /// <summary>
    /// Updates devices status panel with character ring and animations
    /// </summary>
    private void UpdateDevicesStatus()
    {
        try
        {
            // Get devices - if empty and server running, show error state
            var devices = GlobalSarah.OutputDevices;

            // Check if server is running
            var serverRunning = GlobalSarah.ServerManager?.AnyServerIsRunning ?? false;

            devicesStatusPanel?.UpdateDevicesStatus(devices, serverRunning);
        }
        catch (Exception ex)
        {
            GlobalSarah.HandleException(ex);
        }
    }

    /// <summary>
    /// Event handler for server restart button
    /// </summary>
    private async void OnServerStartStopClicked(object? sender, EventArgs e)
    {
        try
        {
            // Check Sarah state: if Running or Starting, stop it; otherwise, start it
            if (GlobalSarah.ServerManager?.AnyServerIsRunning ?? false)
            {
                App.Services.SarahServiceAction(Helpers.ServiceAction.Stop);
            }
            else
            {
                App.Services.SarahServiceAction(Helpers.ServiceAction.Start);
            }

            // Gives the service action time to change state before the panels are refreshed; later
            // changes still arrive through the state events.
            await Task.Delay(500);
            UpdateServerStatus();
            UpdateDevicesStatus();
        }
        catch (Exception ex)
        {
            GlobalSarah.HandleException(ex, true);
        }
    }

    /// <summary>
    /// Event handler for server logs button
    /// </summary>
    private void OnServerLogsClicked(object? sender, EventArgs e)
    {
        if (BindingContext is HomePageViewModel viewModel)
        {
            // Uses the same command as tapping the progress tile, so both routes open the service
            // logs.
            viewModel.NavLogsSarahCommand?.Execute(null);
        }
    }

    /// <summary>
    /// Simulates button tap with visual feedback (press effect)
    /// </summary>
    private async Task AnimateButtonTapSimple(Frame frame, System.Windows.Input.ICommand originalCommand, object? originalCommandParameter)
    {
        try
        {
            var originalColor = frame.BackgroundColor;

            // Execute animations on main thread
            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                // Tap feedback: the tile turns gray before the command runs and is restored 250 ms
                // later, whether or not the command navigated away.
                frame.BackgroundColor = Colors.Gray;
            });

            // Execute the original command
            if (originalCommand?.CanExecute(originalCommandParameter) == true)
            {
                originalCommand.Execute(originalCommandParameter);
            }

            // Not awaited, so the command's navigation is not held up by the color reset.
            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(250);
                    await MainThread.InvokeOnMainThreadAsync(() =>
                    {
                        frame.BackgroundColor = originalColor;
                    });
                }
                catch
                {
                    // Just in case reset doesn't arrive well
                }
            });
        }
        catch (Exception)
        {
        }
    }

    private void OnFrameTapped(object? sender, EventArgs e)
    {
        if (sender is Frame frame)
        {
            var viewModel = BindingContext as HomePageViewModel;
            if (viewModel != null)
            {
                System.Windows.Input.ICommand? commandToExecute = null;
                object? commandParameter = null;

                // Determine which command to execute based on frame (both standard and tablet)
                if (frame.StyleId == "frameSale" || frame.StyleId == "frameSaleTablet")
                {
                    commandToExecute = viewModel.NavSaleCommand;
                }
                else if (frame.StyleId == "frameProgress" || frame.StyleId == "frameProgressTablet")
                {
                    commandToExecute = viewModel.NavLogsSarahCommand;
                }
                else if (frame.StyleId == "frameSettings" || frame.StyleId == "frameSettingsTablet")
                {
                    commandToExecute = viewModel.NavSetupCommand;
                }
                else if (frame.StyleId == "frameHelp" || frame.StyleId == "frameHelpTablet")
                {
                    commandToExecute = viewModel.NavHelpCommand;
                }

                // Tiles with an unknown StyleId do nothing and get no tap animation.
                if (commandToExecute != null)
                {
                    _ = AnimateButtonTapSimple(frame, commandToExecute, commandParameter);
                }
            }
        }
    }
}
