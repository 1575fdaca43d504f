/*
 * A MAUI ContentView that shows one device's status as a name, status text, color and icon, plus a
 * test-mode flag and a tap command. Each of these is a bindable property, so markup bindings and
 * UpdateFromDeviceState write through the same storage. UpdateFromDeviceState sets the values from
 * a DeviceState4 and a server-running flag. A stopped server takes precedence over everything
 * else; after that, the order of checks is ok, then warning, then error.
 */
using System.Diagnostics;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using System.Windows.Input;
using Sarah;
using Wrap.Helpers;
using Wrap.Properties;

namespace Wrap.Components;

/// <summary>
/// Tekrarlanan cihaz durum-kartı desenini soyutlayan bileşen.
/// </summary>
public partial class DeviceStatusCard : ContentView
{
    public static readonly BindableProperty DeviceNameProperty = BindableProperty.Create(
        nameof(DeviceName), typeof(string), typeof(DeviceStatusCard), string.Empty, BindingMode.OneWay);

    public static readonly BindableProperty StatusTextProperty = BindableProperty.Create(
        nameof(StatusText), typeof(string), typeof(DeviceStatusCard), string.Empty, BindingMode.OneWay);

    /// <summary>
    /// The error color here and the "sync_problem" icon default below give a new card the same look
    /// as the server-stopped case until it is first updated.
    /// </summary>
    public static readonly BindableProperty StatusColorProperty = BindableProperty.Create(
        nameof(StatusColor), typeof(Color), typeof(DeviceStatusCard), StatusColors.Error, BindingMode.OneWay);

    public static readonly BindableProperty StatusIconProperty = BindableProperty.Create(
        nameof(StatusIcon), typeof(string), typeof(DeviceStatusCard), "sync_problem", BindingMode.OneWay);

    public static readonly BindableProperty IsTestModeProperty = BindableProperty.Create(
        nameof(IsTestMode), typeof(bool), typeof(DeviceStatusCard), false, BindingMode.OneWay);

    /// <summary>
    /// Defaults to null, and nothing in this class invokes it.
    /// </summary>
    public static readonly BindableProperty TapIconCommandProperty = BindableProperty.Create(
        nameof(TapIconCommand), typeof(ICommand), typeof(DeviceStatusCard), null, BindingMode.OneWay);

    public string DeviceName
    {
        get => (string)GetValue(DeviceNameProperty);
        set => SetValue(DeviceNameProperty, value);
    }

    public string StatusText
    {
        get => (string)GetValue(StatusTextProperty);
        set => SetValue(StatusTextProperty, value);
    }

    public Color StatusColor
    {
        get => (Color)GetValue(StatusColorProperty);
        set => SetValue(StatusColorProperty, value);
    }

    public string StatusIcon
    {
        get => (string)GetValue(StatusIconProperty);
        set => SetValue(StatusIconProperty, value);
    }

    public bool IsTestMode
    {
        get => (bool)GetValue(IsTestModeProperty);
        set => SetValue(IsTestModeProperty, value);
    }

    public ICommand TapIconCommand
    {
        get => (ICommand)GetValue(TapIconCommandProperty);
        set => SetValue(TapIconCommandProperty, value);
    }

    public DeviceStatusCard()
    {
        InitializeComponent();
    }

    /// <summary>Cihaz durum state'inden bileşeni güncelle.</summary>
    public void UpdateFromDeviceState(DeviceState4 deviceState, bool serverRunning, bool isDynamic = false)
    {
        // A null state returns early and leaves every property as it was.
        if (deviceState == null)
            return;

        // Boşsa DeviceCodes'tan al
        if (string.IsNullOrEmpty(DeviceName) && deviceState.DeviceCodes != null && deviceState.DeviceCodes.Count > 0)
        {
            // This only fills an empty name, so a name that was already set is kept; for example,
            // codes ["A1", "B2"] become "A1, B2".
            DeviceName = string.Join(", ", deviceState.DeviceCodes);
        }

        // This is set before the server check so the test-mode flag is refreshed even when the
        // server is stopped.
        IsTestMode = deviceState.DeviceTestMode;

        if (!serverRunning)
        {
            StatusIcon = "sync_problem";
            StatusText = AppResources.ServerStopped;
            StatusColor = StatusColors.Error;
            return;
        }

        // Both conditions are needed: a connected device with Warning goes to the warning branch,
        // and a disconnected device with Information goes to the error branch.
        var isOk = deviceState.DeviceConnected && deviceState.EventType == TraceEventType.Information;
        var isWarn = deviceState.EventType == TraceEventType.Warning;

        if (isOk)
        {
            // isDynamic changes only the icon, and only in the ok case.
            StatusIcon = isDynamic ? "lan" : "check_circle";
            StatusColor = StatusColors.Ok;
            StatusText = string.IsNullOrEmpty(deviceState.EventText)
                ? AppResources.DeviceIsConnectedDesc
                : deviceState.EventText;
        }
        else if (isWarn)
        {
            StatusIcon = "pending";
            StatusColor = StatusColors.Warning;
            // A null event text becomes an empty string, whereas the ok branch falls back to a
            // resource description.
            StatusText = deviceState.EventText ?? string.Empty;
        }
        else
        {
            StatusIcon = "error";
            StatusColor = StatusColors.Error;
            StatusText = deviceState.EventText ?? string.Empty;
        }
    }
}
