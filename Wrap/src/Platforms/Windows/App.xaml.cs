using Microsoft.UI.Xaml;
using Wrap.Platforms.Windows;

namespace Wrap.WinUI;

/// <summary>
/// Windows head of the app: the WinUI application that hosts MAUI (no WinUI App.xaml; the
/// generated Program.Main is in Program.cs). Before MAUI starts it claims the single instance and
/// decides whether the window starts hidden in the tray.
/// </summary>
public partial class App : MauiWinUIApplication
{
    /// <summary>True when started with -min or by the StartupTask: Wrap.App hides the window to the tray.</summary>
    public static bool StartMinimizedToTray { get; private set; }

    protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        var arguments = (args.Arguments ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries);

        // Another instance runs and has been asked to show itself: this process ends.
        if (!SingleInstanceGuard.TryAcquire(arguments))
        {
            Exit();
            return;
        }

        StartMinimizedToTray = SingleInstanceGuard.ShouldStartMinimized(arguments);
        base.OnLaunched(args);
    }
}
