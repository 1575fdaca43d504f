using Callisto.Api.Data;
using CommunityToolkit.Maui.Converters;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.Graphics;
using Sarah;
using Galviren.Comm.Mss;
using Sarah.License;
using Sarah.ProcessingData;
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Maui.Markup;
using System.IO;
using Callisto.Api.Core;
using Wrap.Helpers;
using Wrap.Properties;

namespace Wrap.Components;

/// <summary>
/// Adaptive panel for displaying device status - adapts to phone, tablet, and desktop layouts
/// </summary>
public partial class DevicesStatusPanel : ContentView
{
    private bool serverRunning;

    public static readonly BindableProperty HasDevicesProperty =
        BindableProperty.Create(nameof(HasDevices), typeof(bool), typeof(DevicesStatusPanel), false);

    /// <summary>
    /// Whether devices are configured
    /// </summary>
    public bool HasDevices
    {
        get => (bool)GetValue(HasDevicesProperty);
        set => SetValue(HasDevicesProperty, value);
    }

    /// <summary>
    /// Initializes a new instance of the DevicesStatusPanel class.
    /// The InitializeComponent method is called to load the XAML file.
    /// </summary>
    public DevicesStatusPanel()
    {
        InitializeComponent();
    }
    
    /// <summary>
    /// Creates a command for testing a device with proper weak reference handling
    /// </summary>
    private static AsyncRelayCommand CreateTestDeviceCommand(OutputDevice device)
    {
        var weakDevice = new WeakReference<OutputDevice>(device);
        
        // The command holds the device only weakly, so a card left in the grid does not keep a
        // removed device alive; the test runs on a worker thread so the UI is not blocked while it
        // waits.
        return new AsyncRelayCommand(() => Task.Run(() =>
        {
            // If the device has been collected, tapping the icon does nothing.
            if (!weakDevice.TryGetTarget(out var targetDevice))
            {
                return; // Device was garbage collected, exit early
            }
            
            try
            {
                targetDevice.TestDeviceReady(force: true, showResult: true, ignoreOutputModeDisabled: true);
            }
            catch (Exception ex)
            {
                // Failures are reported here rather than left to fault the command's task.
                GlobalSarah.HandleException(ex);
            }
        }));
    }

    /// <summary>
    /// Updates device status
    /// </summary>
    /// <param name="devices">List of devices</param>
    /// <param name="isServerRunning">Whether the server is running</param>
    public void UpdateDevicesStatus(List<OutputDevice> devices, bool isServerRunning)
    {
        // Stored before rendering because the cards read it while they are built.
        serverRunning = isServerRunning;

        // Null and empty lists both hide the panel and drop any cards left from an earlier update.
        if (devices == null || devices.Count == 0)
        {
            HasDevices = false;
            ClearDevices();
            return;
        }

        HasDevices = true;
        RenderDevices(devices);
    }

    /// <summary>
    /// Clears all devices from the UI
    /// </summary>
    private void ClearDevices()
    {
        devicesGrid.Children.Clear();
        devicesGrid.RowDefinitions.Clear();
        
        devicesGridTablet.Children.Clear();
        devicesGridTablet.RowDefinitions.Clear();
    }

    /// <summary>
    /// Renders device cards
    /// </summary>
    private void RenderDevices(List<OutputDevice> devices)
    {
        // Grids are rebuilt from scratch on every update, so calling this repeatedly never
        // duplicates cards or rows.
        ClearDevices();

        int phoneRow = 0;
        int tabletRow = 0;
        int tabletCol = 0;

        foreach (var device in devices)
        {
            // Devices without a configuration or a state are skipped and take no row, so the
            // numbering of later cards stays contiguous.
            if (device?.ConfigDevice == null || device.DeviceState == null)
                continue;

            // Get device name
            var deviceName = device.ConfigDevice.Codes?.Count > 0
                ? string.Join(", ", device.ConfigDevice.Codes)
                : AppResources.Device;
            // Example: codes "A" and "B" give "A, B (name)"; with no codes the localized generic
            // device label is used.
            deviceName = $"{deviceName} ({device.GetDeviceName()})";

            // Create test command for this device using the helper method
            var testCommand = CreateTestDeviceCommand(device);

            // Add to phone grid (1 column)
            var phoneCard = new DeviceStatusCard
            {
                DeviceName = deviceName,
                TapIconCommand = testCommand
            };
            // Both layouts are built every time and the idiom bindings only hide one, so each card
            // gets its own view while both share one test command.
            phoneCard.UpdateFromDeviceState(device.DeviceState, serverRunning, device.ConfigDevice.Dynamic);
            
            devicesGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetRow(phoneCard, phoneRow);
            Grid.SetColumn(phoneCard, 0);
            devicesGrid.Children.Add(phoneCard);
            phoneRow++;

            // Add to tablet grid (2 columns)
            if (tabletCol == 0)
            {
                // A row is added only when a new pair starts, so five devices give three rows with
                // the last right column empty.
                devicesGridTablet.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            }
            
            var tabletCard = new DeviceStatusCard
            {
                DeviceName = deviceName,
                TapIconCommand = testCommand
            };
            tabletCard.UpdateFromDeviceState(device.DeviceState, serverRunning, device.ConfigDevice.Dynamic);
            
            Grid.SetRow(tabletCard, tabletRow);
            Grid.SetColumn(tabletCard, tabletCol);
            devicesGridTablet.Children.Add(tabletCard);
            tabletCol++;
            // Wraps after the second column: device indices 0,1 go to row 0, indices 2,3 to row 1.
            if (tabletCol >= 2)
            {
                tabletCol = 0;
                tabletRow++;
            }
        }
    }

    /// <summary>
    /// Refreshes device status from global
    /// </summary>
    public void RefreshDevicesStatus()
    {
        try
        {
            var devices = GlobalSarah.OutputDevices;
            // With no server manager the servers count as not running.
            var isServerRunning = GlobalSarah.ServerManager?.AnyServerIsRunning ?? false;
            
            UpdateDevicesStatus(devices, isServerRunning);
        }
        catch (Exception ex)
        {
            GlobalSarah.HandleException(ex);
        }
    }
}
