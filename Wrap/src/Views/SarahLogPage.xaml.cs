/*
 * A MAUI page that shows server and output-device status next to controls and logs. It lays them
 * out in two columns in landscape and as two tabs in portrait. The constructor sets a
 * SarahLogPageViewModel as binding context and adds three secondary toolbar items: import
 * settings, open the logs folder, and run connection diagnostics. OnNavigatedTo subscribes to a
 * messenger status message and two GlobalSarah device events, and each of them refreshes both
 * status panels on the main thread. Leaving or hiding the page removes those subscriptions. The
 * fields _isLandscape and _selectedTab carry layout state between size changes and tab taps.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Messaging;
using Sarah;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Sarah.ProcessingData;
using Wrap.Components;
using Wrap.Helpers;
using Wrap.ModelsMessages;
using Wrap.Properties;
using Wrap.ViewModels;

namespace Wrap.Views;

public partial class SarahLogPage : BaseContentPage
{
    /// <summary>
    /// Because this starts false, a first portrait allocation returns early in OnSizeAllocated, so
    /// the portrait arrangement comes from the XAML until the first switch to landscape.
    /// </summary>
    private bool _isLandscape = false;
    /// <summary>
    /// This is kept across orientation changes, and ApplyTabSelection reapplies it whenever the
    /// layout returns to portrait.
    /// </summary>
    private int _selectedTab = 0; // 0 = controls, 1 = logs
    
    public SarahLogPage()
    {
        InitializeComponent();
        
        // Nastavit ViewModel pro bindings
        BindingContext = new SarahLogPageViewModel();
        
        // Přidat toolbar button pro Import Settings
        AddImportSettingsToolbarItem();
        
        // Přidat toolbar button pro otevření složky logů
        AddOpenLogsFolderToolbarItem();
        
        AddConnectionDiagnosticsToolbarItem();
    }

    /// <summary>
    /// Přidá toolbar button pro import SarahSettings z JSON souboru
    /// </summary>
    private void AddImportSettingsToolbarItem()
    {
        // Copying the page's BindingContext lets the ImportSettingsCommand binding resolve against
        // the view model. It relies on the constructor setting BindingContext before this method
        // runs.
        var importSettingsButton = new ToolbarItem
        {
            Text = AppResources.SarahImportSettings,
            Order = ToolbarItemOrder.Secondary,
            Priority = 7,
            BindingContext = BindingContext
        };
        
        // Binding na Command v ViewModelu
        importSettingsButton.SetBinding(MenuItem.CommandProperty, new Binding("ImportSettingsCommand"));
        
        ToolbarItems.Add(importSettingsButton);
    }
    
    /// <summary>
    /// Přidá toolbar button pro otevření složky s logy
    /// </summary>
    private void AddOpenLogsFolderToolbarItem()
    {
        // Priority sets the order within the secondary menu: import is 7, logs folder is 16 and
        // diagnostics is 17.
        var openLogsFolderButton = new ToolbarItem
        {
            Text = AppResources.LogsFolder,
            Order = ToolbarItemOrder.Secondary,
            Priority = 16
        };
        
        // Přímé přiřazení event handleru
        openLogsFolderButton.Clicked += (s, e) => FolderTools.OpenLogsFolder();
        
        ToolbarItems.Add(openLogsFolderButton);
    }
    
    private void AddConnectionDiagnosticsToolbarItem()
    {
        var diagnosticsButton = new ToolbarItem
        {
            Text = AppResources.ConnectionDiagnostics,
            Order = ToolbarItemOrder.Secondary,
            Priority = 17
        };
        // The async lambda acts as a fire-and-forget handler, so RunConnectionDiagnosticsAsync
        // must catch its own exceptions.
        diagnosticsButton.Clicked += async (s, e) => await RunConnectionDiagnosticsAsync();
        ToolbarItems.Add(diagnosticsButton);
    }
    
    private async Task RunConnectionDiagnosticsAsync()
    {
        try
        {
            // Only httpCode reaches the user; it is shown above the detail hint text.
            var (httpOk, httpCode) = await SarahConnectionDiagnostics.RunAsync();
            // The alert goes through the main thread so it is raised on the UI thread wherever the
            // previous await resumed.
            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                await DisplayAlert(
                    AppResources.ConnectionDiagnostics,
                    $"{httpCode}\n\n{AppResources.ConnectionDiagnosticsDetailHint}",
                    AppResources.DialogOK);
            });
            // After the alert is dismissed, the same refresh command as the refresh button runs.
            // The null-conditional call skips it when the command is null.
            if (BindingContext is SarahLogPageViewModel vm)
                vm.RefreshDataCommand?.Execute(null);
        }
        catch (Exception ex)
        {
            // Diagnostics and dialog failures go to the global handler instead of escaping the
            // event lambda.
            GlobalSarah.HandleException(ex, true);
        }
    }

    protected override void OnNavigatedTo(NavigatedToEventArgs args)
    {
        base.OnNavigatedTo(args);
        // Subscriptions are renewed on every arrival, and both panels are redrawn at once because
        // events raised while the page was away were not received.
        RegisterEvents();
        UpdateServerStatus();
        UpdateDevicesStatus();
        // These enabled states are re-read from Settings on each navigation, so settings changed
        // elsewhere take effect when the page is shown again.
        TblAdd3.IsEnabled = Settings.Sarah.CountryCode == 0;
        TblAdd500.IsEnabled = Settings.Sarah.IsPortos;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
    }

    // Handles both initial layout and device rotation / window resize.
    protected override void OnSizeAllocated(double width, double height)
    {
        base.OnSizeAllocated(width, height);
        // Layout can report zero or negative sizes before real measurement, and these are ignored
        // rather than classified.
        if (width <= 0 || height <= 0)
            return;
        // A square window counts as portrait. For example, 800×600 gives landscape and 600×600
        // gives portrait.
        bool landscape = width > height;
        // The grid is rebuilt only when orientation flips, so resizing within one orientation
        // keeps the current layout.
        if (landscape == _isLandscape)
            return;
        _isLandscape = landscape;
        ApplyLayout(landscape);
    }
    
    private void ApplyLayout(bool landscape)
    {
        if (landscape)
        {
            // Landscape: 2 columns, full header spanning both
            mainGrid.ColumnDefinitions = new ColumnDefinitionCollection
            {
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = GridLength.Star }
            };
            // Row 0 sizes to the status header, and row 1 takes the rest for both panels.
            mainGrid.RowDefinitions = new RowDefinitionCollection
            {
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Star }
            };

            // Server Status - spans both columns at the top
            Grid.SetColumn(serverStatusBorder, 0);
            Grid.SetRow(serverStatusBorder, 0);
            // The span of 2 stretches the header across both columns. Portrait resets it to 1,
            // because attached grid values persist across switches.
            Grid.SetColumnSpan(serverStatusBorder, 2);

            // Hide tab bar in landscape
            tabBar.IsVisible = false;

            // Left panel: controls (devices + actions)
            Grid.SetColumn(leftPanel, 0);
            Grid.SetRow(leftPanel, 1);
            // Spans are set explicitly every time so that no value left over from the other layout
            // survives.
            Grid.SetRowSpan(leftPanel, 1);
            Grid.SetColumnSpan(leftPanel, 1);
            // Both panels are forced visible here, overriding whichever one the portrait tabs had
            // hidden.
            leftPanel.IsVisible = true;

            // Right panel: logs
            Grid.SetColumn(rightPanel, 1);
            Grid.SetRow(rightPanel, 1);
            Grid.SetRowSpan(rightPanel, 1);
            Grid.SetColumnSpan(rightPanel, 1);
            rightPanel.IsVisible = true;
        }
        else
        {
            // Portrait: 1 column with tabs
            mainGrid.ColumnDefinitions = new ColumnDefinitionCollection
            {
                new ColumnDefinition { Width = GridLength.Star }
            };
            // The rows are header, tab bar and content. Both panels share the content row, and
            // visibility decides which one shows.
            mainGrid.RowDefinitions = new RowDefinitionCollection
            {
                new RowDefinition { Height = GridLength.Auto }, // Server status
                new RowDefinition { Height = GridLength.Auto }, // Tab bar
                new RowDefinition { Height = GridLength.Star }  // Content
            };

            // Server Status - full width at top
            Grid.SetColumn(serverStatusBorder, 0);
            Grid.SetRow(serverStatusBorder, 0);
            Grid.SetColumnSpan(serverStatusBorder, 1);

            // Show tab bar
            tabBar.IsVisible = true;
            Grid.SetRow(tabBar, 1);

            // Left panel
            Grid.SetColumn(leftPanel, 0);
            Grid.SetRow(leftPanel, 2);
            Grid.SetRowSpan(leftPanel, 1);
            Grid.SetColumnSpan(leftPanel, 1);

            // Right panel
            Grid.SetColumn(rightPanel, 0);
            Grid.SetRow(rightPanel, 2);
            Grid.SetRowSpan(rightPanel, 1);
            Grid.SetColumnSpan(rightPanel, 1);

            // Apply current tab selection
            ApplyTabSelection();
        }
    }
    
    private void ApplyTabSelection()
    {
        // In landscape only the field changes, and the stored tab takes effect when ApplyLayout
        // next switches to portrait.
        if (_isLandscape)
        {
            // In landscape, both are always visible
            return;
        }

        leftPanel.IsVisible = _selectedTab == 0;
        rightPanel.IsVisible = _selectedTab == 1;

        // Update tab styling
        var isDark = Microsoft.Maui.Controls.Application.Current?.RequestedTheme == AppTheme.Dark;
        var primaryColor = Color.FromArgb("#2196F3");
        var cardBg       = isDark ? Color.FromArgb("#374151") : Color.FromArgb("#E5E7EB");
        var whiteColor   = Colors.White;
        var inactiveText = isDark ? Color.FromArgb("#D1D5DB") : Color.FromArgb("#374151");

        // The selected tab gets the primary background and white text. The other tab gets
        // theme-dependent grey tones.
        tab1Border.BackgroundColor = _selectedTab == 0 ? primaryColor : cardBg;
        tab2Border.BackgroundColor = _selectedTab == 1 ? primaryColor : cardBg;
        tab1Label.TextColor = _selectedTab == 0 ? whiteColor : inactiveText;
        tab2Label.TextColor = _selectedTab == 1 ? whiteColor : inactiveText;
    }
    
    private void OnTab1Tapped(object sender, TappedEventArgs e)
    {
        _selectedTab = 0;
        ApplyTabSelection();
    }
    
    private void OnTab2Tapped(object sender, TappedEventArgs e)
    {
        _selectedTab = 1;
        ApplyTabSelection();
    }
    
    private void RegisterEvents()
    {
        // Unregistering first keeps a repeated OnNavigatedTo, without a leave in between, from
        // attaching each handler twice.
        UnregisterEvents();
        
        // Registrace CommunityToolkit WeakReferenceMessenger pro SarahGlobalEvents
        IMessengerExtensions.Register<SarahStatusChangedMessage>(
            WeakReferenceMessenger.Default, 
            this, 
            (s, e) => {
                // The message payload is passed through as the state change. The handler ignores
                // it and redraws everything.
                SarahEvents_ServerStateChanged(s, e.Value);
            });
        
        // Registrace SarahEvents
        GlobalSarah.SarahEvents.OutputDevicesReloaded += SarahEvents_OutputDevicesReloaded;
        GlobalSarah.SarahEvents.OutputDeviceChangeState += SarahEvents_OutputDeviceChangeState;
    }
    
    private void UnregisterEvents()
    {
        // Odregistrace CommunityToolkit WeakReferenceMessenger
        WeakReferenceMessenger.Default.UnregisterAll(this);
        
        // Odregistrace SarahEvents
        GlobalSarah.SarahEvents.OutputDevicesReloaded -= SarahEvents_OutputDevicesReloaded;
        GlobalSarah.SarahEvents.OutputDeviceChangeState -= SarahEvents_OutputDeviceChangeState;
    }
    
    protected override void OnNavigatingFrom(NavigatingFromEventArgs args)
    {
        base.OnNavigatingFrom(args);
        // Both OnNavigatingFrom and OnDisappearing unsubscribe, so whichever runs first stops
        // updates. OnAppearing does not resubscribe; only OnNavigatedTo does.
        UnregisterEvents();
    }
    
    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        UnregisterEvents();
    }
    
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
    
    private void UpdateDevicesStatus()
    {
        try
        {
            List<OutputDevice> outputDevices = GlobalSarah.OutputDevices;
            // A null ServerManager is treated as no server running.
            bool serverIsRunning = GlobalSarah.ServerManager?.AnyServerIsRunning ?? false;
            
            devicesStatusPanel?.UpdateDevicesStatus(outputDevices, serverIsRunning);
            
            // Hide devices border if no devices
            devicesStatusBorder.IsVisible = devicesStatusPanel?.HasDevices ?? false;
        }
        catch (Exception ex)
        {
            GlobalSarah.HandleException(ex);
        }
    }
    
    private void SarahEvents_ServerStateChanged(object sender, SarahGlobalEvents.StateChange e)
    {
        // Events may arrive off the UI thread, so the refresh is marshalled. The returned task is
        // not awaited, so the handler returns before the redraw happens.
        MainThread.InvokeOnMainThreadAsync(() =>
        {
            UpdateServerStatus();
            UpdateDevicesStatus();
        });
    }
    
    private void SarahEvents_OutputDevicesReloaded(object sender, EventArgs e)
    {
        MainThread.InvokeOnMainThreadAsync(() =>
        {
            UpdateServerStatus();
            UpdateDevicesStatus();
        });
    }
    
    private void SarahEvents_OutputDeviceChangeState(IOutputDevice sender, DeviceState4 state)
    {
        // Sender and state are ignored, and any single device change redraws both panels in full.
        MainThread.InvokeOnMainThreadAsync(() =>
        {
            UpdateServerStatus();
            UpdateDevicesStatus();
        });
    }
    
    private async void OnServerStartStopClicked(object sender, EventArgs e)
    {
        try
        {
            // Check if service is started
            if (App.Services.SarahServiceState() == ServiceStateEnum.Started)
            {
                App.Services.SarahServiceAction(ServiceAction.Stop);
            }
            else
            {
                App.Services.SarahServiceAction(ServiceAction.Start);
            }
            
            // Wait a bit for the state to update
            await Task.Delay(500);
            UpdateServerStatus();
            UpdateDevicesStatus();
        }
        catch (Exception ex)
        {
            GlobalSarah.HandleException(ex, true);
        }
    }
    
    private void OnRefreshLogsClicked(object sender, EventArgs e)
    {
        // Trigger RefreshDataCommand in ViewModel
        if (BindingContext is SarahLogPageViewModel viewModel)
        {
            // This is the same command that runs after connection diagnostics. A null command does
            // nothing.
            viewModel.RefreshDataCommand?.Execute(null);
        }
    }
}
