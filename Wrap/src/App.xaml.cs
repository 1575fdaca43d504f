/*
 * Runs the application's Windows startup, window and shutdown logic. The constructor merges style
 * dictionaries, adjusts every Switch handler and applies the saved theme. CreateWindow builds the
 * window from the DI-resolved shell and waits for its Created event before it restores the saved
 * geometry and hooks Closing. Closing hides the window to the tray until CloseAppAsync marks an
 * exit, and only then is geometry saved to Settings. FactoryInitialize runs the communication and
 * device factory Init calls once, guarded by a static flag.
 */
using System.Diagnostics;
using System.Linq;
using AsyncAwaitBestPractices;
using CommunityToolkit.Mvvm.Messaging;
using HelloMaui.Resources.Styles;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Controls;
using Microsoft.UI.Windowing;
using Sarah;
using Galviren.Comm.HttpServer;
using Galviren.Comm.Mss;
using Galviren.Comm.SignalR;
using Galviren.Devices.Aegas;
using Galviren.Devices.Display;
using Galviren.Devices.Efox;
using Galviren.Devices.FiskalPRO;
using Galviren.Devices.PayOnepos;
using Galviren.Devices.PayTeya;
using Galviren.Devices.PayTerm;
using Galviren.Devices.PC3000;
using Galviren.Devices.Printers;
using Galviren.Devices.ScaleWeight;
using Galviren.Devices.Scanner;
using Windows.Graphics;
using Wrap.Platforms.Windows;
using Wrap.Services;
using Wrap.Helpers;
using AppServices = Wrap.Helpers.AppServices;
using IServiceState = Wrap.Helpers.IServiceState;

namespace Wrap;

public partial class App : Application
  {
    /// <summary>
    /// Set from constructor injection, and separate from the static ApiService below, which
    /// resolves its own instance through the service provider.
    /// </summary>
    public ApiServices ApiServices { get; private set; }

    /// <summary>
    /// Resolved on first access and cached in the backing field; if GetService returns null, the
    /// ??= tries again on the next access.
    /// </summary>
    internal static ApiServices ApiService => _apiServices ??= AppServices.ServiceProvider.GetService<ApiServices>();
    private static ApiServices _apiServices;
    internal static IServiceState Services => _services ??= AppServices.ServiceProvider.GetService<IServiceState>();
    private static IServiceState _services;
    public static ILogger Log => LogTools.Log;

    /// <summary>
    /// Lower bounds used both when saving and when restoring geometry, so a stored size never goes
    /// below 640x480.
    /// </summary>
    private const int WindowMinWidth = 640;
    private const int WindowMinHeight = 480;

    /// <summary>
    /// Set only after every Init call has returned, so if one throws, the next FactoryInitialize
    /// call repeats the whole sequence.
    /// </summary>
    private static bool factoryInitialized = false;

    public App(ApiServices apiServices, IDeviceIdService deviceIdService )
    {
      InitializeComponent();

      ApiServices = apiServices;
      
      Resources.MergedDictionaries.Add(new HelloMaui.Resources.Styles.Colors());
      Resources.MergedDictionaries.Add(new Styles());

      // The mapper is static, so this runs for every Switch handler created from now on, after the
      // built-in mapping.
      Microsoft.Maui.Handlers.SwitchHandler.Mapper.AppendToMapping("WinUISwitchMinWidth",  // maže WinUI3 Switch minimum
        static (handler, view) => { if (handler.PlatformView is Microsoft.UI.Xaml.Controls.ToggleSwitch sw) sw.MinWidth = 0; });

      // A preference of 1 maps to light and 2 to dark; 0 or any other stored value follows the
      // system theme.
      UserAppTheme = Settings.AppThemePreference switch
      {
        1 => AppTheme.Light,
        2 => AppTheme.Dark,
        _ => AppTheme.Unspecified  // System default
      };

      Log?.LogInformation("App initialized with theme: " + UserAppTheme.ToString());
      Trace.WriteLine(
        $"Display: idiom={DeviceInfo.Idiom} density={DeviceDisplay.MainDisplayInfo.Density} " +
        $"{DeviceDisplay.MainDisplayInfo.Width}x{DeviceDisplay.MainDisplayInfo.Height}px | " +
        $"FontSizeDefault={StyleRes.FontSize("FontSizeDefault", -1)} FontSizeMicro={StyleRes.FontSize("FontSizeMicro", -1)}");
    }

    protected override Window CreateWindow(IActivationState? activationState)
    {
      try
      {
        // The shell comes from the container, so its constructor dependencies are injected.
        var shell = activationState.Context.Services.GetRequiredService<AppShell>();
        var window = new Window(shell);

        // The native AppWindow is reached through Handler.PlatformView, which only exists once the
        // window is created, so restore and the Closing hook wait for this event.
        window.Created += (s, e) =>
        {
          RestoreWindowState(window);

          GetAppWindow(window).Closing += (a, b) =>
          {
            // While no exit is marked, the close button cancels the close and hides to the tray,
            // so geometry is saved only on a real exit.
            if (!TrayIconHost.ExitRequested)
            {
              b.Cancel = true;
              TrayIconHost.HideToTray();
              return;
            }

            SaveWindowState(window);
          };

          TrayIconHost.Initialize(window, WinUI.App.StartMinimizedToTray);
          DesktopShortcutHelper.EnsureCreatedOnce();
        };

        return window;
      }
      catch (Exception ex)
      {
        Log?.LogError(ex, "Error creating window", nameof(App));
        throw;
      }
    }

    internal static void SaveWindowStateNow()
    {
      try
      {
        // Takes the first window and returns quietly when there is none or its platform view is
        // gone. Errors are written to the raw log rather than rethrown, because this runs during
        // shutdown.
        var window = Application.Current?.Windows?.FirstOrDefault();
        if (window?.Handler?.PlatformView == null) return;
        SaveWindowState(window);
      }
      catch (Exception ex)
      {
        LogTools.AppendRawLog("SaveWindowStateNow zlyhalo: " + ex);
      }
    }

    private static void SaveWindowState(Window window)
    {
      var nativeWindow = GetAppWindow(window);
      // Minimized and tray-hidden states are skipped, so the stored values keep the last visible
      // placement.
      if (nativeWindow.Presenter is OverlappedPresenter { State: OverlappedPresenterState.Minimized })
      {
        Trace.WriteLine("*****Windows Size Save preskocene - okno je minimalizovane*****");
        return;
      }

      if (TrayIconHost.IsHidden)
      {
        Trace.WriteLine("*****Windows Size Save preskocene - okno je schovane v trayi*****"); // okno schovane v trayi - poziciu neukladat
        return;
      }

      // True only for the FullScreen presenter kind, which matches how RestoreWindowState
      // reapplies it. Any overlapped window that is not minimized goes to the size branch.
      Settings.WindowIsMaximized = nativeWindow.Presenter.Kind == AppWindowPresenterKind.FullScreen;

      if (!Settings.WindowIsMaximized)
      {
        var size = nativeWindow.Size;
        var position = nativeWindow.Position;

        // Below-minimum sizes are raised before storing; a 500x300 window is saved as 640x480.
        Settings.WindowWidth = Math.Max(size.Width, WindowMinWidth);
        Settings.WindowHeight = Math.Max(size.Height, WindowMinHeight);
        Settings.WindowX = position.X;
        Settings.WindowY = position.Y;
        Trace.WriteLine($"*****Windows Size Save {size.Width}x{size.Height} @ {position.X},{position.Y}*****");
      }
      else
      {
        Trace.WriteLine("*****Windows Size Maximized Save*****");
      }
    }

    private static void RestoreWindowState(Window window)
    {
      try
      {
        var nativeWindow = GetAppWindow(window);
        if (Settings.WindowIsMaximized)
        {
          nativeWindow.SetPresenter(AppWindowPresenterKind.FullScreen);
          Trace.WriteLine("*****Windows Size Maximized*****");
          return;
        }

        var rect = GetValidatedWindowRect(nativeWindow);
        nativeWindow.MoveAndResize(rect);
        Trace.WriteLine($"*****Windows Size Set {rect.Width}x{rect.Height} @ {rect.X},{rect.Y}*****");
      }
      catch (Exception ex)
      {
        Log?.LogError(ex, "RestoreWindowState zlyhalo", nameof(App));
      }
    }

    private static RectInt32 GetValidatedWindowRect(AppWindow appWindow)
    {
      // Stored values are rounded to whole pixels before validation.
      var width = (int)Math.Round(Settings.WindowWidth);
      var height = (int)Math.Round(Settings.WindowHeight);
      var x = (int)Math.Round(Settings.WindowX);
      var y = (int)Math.Round(Settings.WindowY);

      if (width < WindowMinWidth)
      {
        width = WindowMinWidth;
      }

      if (height < WindowMinHeight)
      {
        height = WindowMinHeight;
      }

      // ulozeny monitor uz nemusi existovat - okno sa presunie na aktivny monitor
      var displayArea = DisplayArea.GetFromRect(new RectInt32(x, y, width, height),
        DisplayAreaFallback.None);
      // With the None fallback, GetFromRect returns null when the saved rectangle touches no
      // current display. The window's own display is then used, falling back to the primary one.
      var useActiveDisplay = displayArea == null;
      if (displayArea == null)
      {
        displayArea = DisplayArea.GetFromWindowId(appWindow.Id, DisplayAreaFallback.Primary);
        LogTools.AppendRawLog($"RestoreWindowState: ulozeny monitor pre pozíciu {x},{y} neexistuje — okno sa presuva na aktivny monitor.");
      }

      var workArea = displayArea.WorkArea;

      // Capping to the work area keeps the clamp bounds below in order, so Math.Clamp never
      // receives a minimum larger than its maximum.
      width = Math.Min(width, workArea.Width);
      height = Math.Min(height, workArea.Height);

      if (useActiveDisplay)
      {
        // Centres on the fallback display; a 1280x720 window in a work area at 0,0 of 1920x1040
        // lands at 320,160.
        x = workArea.X + (workArea.Width - width) / 2;
        y = workArea.Y + (workArea.Height - height) / 2;
      }
      else
      {
        // Keeps the saved position but pulls it fully inside; x=1800 with width 640 on a 1920-wide
        // area at X=0 becomes 1280.
        x = Math.Clamp(x, workArea.X, workArea.X + workArea.Width - width);
        y = Math.Clamp(y, workArea.Y, workArea.Y + workArea.Height - height);
      }

      return new RectInt32(x, y, width, height);
    }

    /// <summary>
    /// Maps the MAUI window to its HWND, then to a WindowId and then to the AppWindow. It requires
    /// Handler to be set.
    /// </summary>
    public static AppWindow GetAppWindow(Window window)
    {
      var windowHandle = WinRT.Interop.WindowNative.GetWindowHandle(window.Handler.PlatformView!);
      var windowId = Microsoft.UI.Win32Interop.GetWindowIdFromWindow(windowHandle);
      return AppWindow.GetFromWindowId(windowId);
    }

    private SizeInt32 GetMaxScreenSize(Window window)
    {
      var nativeWindow = GetAppWindow(window);
      // Uses the display holding the window, or the primary one, and returns its work area rather
      // than the full screen.
      var displayArea = DisplayArea.GetFromWindowId(nativeWindow.Id, DisplayAreaFallback.Primary);
      return new SizeInt32(displayArea.WorkArea.Width, displayArea.WorkArea.Height);
    }

    protected override void OnStart()
    {
      base.OnStart();
      Trace.WriteLine("*****App Started*****");
      try
      {
        // Starts the service only when its reported state equals the default value of its type. A
        // failure is logged so that startup continues.
        if (Platforms.Windows.Services.WrapServiceWindows.WrapServiceState() == default)
        {
          Platforms.Windows.Services.WrapServiceWindows.StartService();
        }
      }
      catch (Exception ex)
      {
        Log?.LogError(ex, "Windows WrapService start failed", nameof(App));
      }
    }

    /// <summary>
    /// Fires when the app is resumed.
    /// </summary>
    public static event EventHandler? AppResumed;

    protected override void OnResume()
    {
      base.OnResume();
      Trace.WriteLine("*****App Resumed*****");
      try
      {
        // Handlers run inside the same try, so if a handler throws, the LAN discovery refresh is
        // skipped and the error is logged.
        AppResumed?.Invoke(this, EventArgs.Empty);
        GlobalSarah.RequestLanDiscoveryRefresh();
      }
      catch (Exception ex) { Log?.LogError(ex, "AppResumed handler failed", nameof(App)); }
    }

    protected override void OnSleep()
    {
      base.OnSleep();
      Trace.WriteLine("*****App Backgrounded*****");
    }

    public static void FactoryInitialize()
    {
      if (!factoryInitialized)
      {
        Log?.LogInformation("Sarah inicializing Devices");
        GlobalSarah.Embedded = true;
        // The lambda reads Settings.Storage each time the provider is called, not once at
        // registration.
        StoragePersistVariables.RegisterStoragePersistVariablesProvider(() => Settings.Storage);
          
        // The communication factories are initialised first and the device factories after them,
        // each in the listed order.
        Galviren.Comm.SignalR.Factory.Init();
        Galviren.Comm.Mss.Factory.Init();
        Galviren.Comm.Http.Factory.Init();
        Galviren.Comm.HttpServer.Factory.Init();
        Galviren.Comm.mDNS.Factory.Init();
        
        // Device
        Galviren.Devices.Efox.Factory.Init();
        Galviren.Devices.Display.Factory.Init();
        Galviren.Devices.FiskalPRO.Factory.Init();
        Galviren.Devices.Aegas.Factory.Init();
        Galviren.Devices.Printers.Factory.Init();
        Galviren.Devices.PayTerm.Factory.Init();
        Galviren.Devices.PayTeya.Factory.Init();
        Galviren.Devices.Scanner.Factory.Init();
        Galviren.Devices.PC3000.Factory.Init();
        Galviren.Devices.Drawer.Factory.Init();
        Galviren.Devices.PayOnepos.Factory.Init();
        Galviren.Devices.ScaleWeight.Factory.Init();

        Log?.LogInformation("Sarah inicializing Devices end");
        factoryInitialized = true;
      }
    }

    internal static string LoggedInTenantId { get; set; }

    internal static string BootTenantId { get; set; }

    internal static void CloseApp()
    {
      // Returns immediately; any exception from the asynchronous shutdown goes to the raw log.
      CloseAppAsync().SafeFireAndForget(ex => LogTools.AppendRawLog("CloseApp zlyhal: " + ex));
    }

    internal static async System.Threading.Tasks.Task CloseAppAsync()
    {
      // Marked first, so any Closing raised during shutdown passes through instead of hiding to
      // the tray.
      TrayIconHost.MarkExitRequested();
      // ConfigureAwait(false) may leave the rest off the UI thread, which is why the window work
      // below is marshalled back to the main thread.
      await SarahShutdownHelper.StopGracefullyAsync().ConfigureAwait(false);
      LogTools.FlushLogsForShutdown();
      await Microsoft.Maui.ApplicationModel.MainThread.InvokeOnMainThreadAsync(() =>
      {
        // Geometry is saved before Quit, while the window and its platform view still exist.
        SaveWindowStateNow();
        Application.Current?.Quit();
      });
    }

}
