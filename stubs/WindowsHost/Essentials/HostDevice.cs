// Stands in for MAUI's Windows DeviceInfo, DeviceDisplay and AppInfo: this machine as a Windows
// desktop with one landscape display, and the program's own assembly as the app.
using System;
using System.Reflection;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;

namespace WindowsHost;

internal sealed class HostDeviceInfo : IDeviceInfo
{
    public string Model => "PC";
    public string Manufacturer => string.Empty;
    public string Name => Environment.MachineName;
    public string VersionString => Environment.OSVersion.Version.ToString();
    public Version Version => Environment.OSVersion.Version;
    public DevicePlatform Platform => DevicePlatform.WinUI;
    public DeviceIdiom Idiom => DeviceIdiom.Desktop;
    public DeviceType DeviceType => DeviceType.Physical;
}

internal sealed class HostDeviceDisplay : IDeviceDisplay
{
    public bool KeepScreenOn { get; set; }

    public DisplayInfo MainDisplayInfo { get; } =
        new(1920, 1080, 1, DisplayOrientation.Landscape, DisplayRotation.Rotation0, 60);

    // One fixed display: it never changes.
    public event EventHandler<DisplayInfoChangedEventArgs> MainDisplayInfoChanged { add { } remove { } }
}

internal sealed class HostAppInfo : IAppInfo
{
    private static readonly AssemblyName App = (Assembly.GetEntryAssembly() ?? typeof(HostAppInfo).Assembly).GetName();

    public string PackageName => App.Name ?? "Wrap";
    public string Name => App.Name ?? "Wrap";
    public Version Version => App.Version ?? new Version(1, 0);
    public string VersionString => Version.ToString(3);
    public string BuildString => Math.Max(Version.Build, 0).ToString();
    public AppTheme RequestedTheme => AppTheme.Light;
    public AppPackagingModel PackagingModel => AppPackagingModel.Packaged;
    public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;

    // No settings app here.
    public void ShowSettingsUI()
    {
    }
}
