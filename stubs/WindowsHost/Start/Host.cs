// Stands in for the WinUI start and MAUI's Windows application (Microsoft.UI.Xaml.Application,
// Microsoft.Maui.MauiWinUIApplication), headless: the main-thread dispatcher and Essentials,
// CreateMauiApp(), the IApplication, its window through IApplication.CreateWindow on a platform
// window, handlers that draw nothing, Created/Activated (App.OnStart), and the Shell shown as a
// Shell handler would: the current page is made and put on the platform, each navigation logged.
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Hosting;

namespace WindowsHost
{
    public static class Host
    {
        private static readonly TaskCompletionSource _exited = new(TaskCreationOptions.RunContinuationsAsynchronously);

        /// <summary>Completes when the app ends (Application.Exit, Application.Quit).</summary>
        public static Task Exited => _exited.Task;

        /// <summary>
        /// Starts the app as Application.Start does, without blocking: the callback creates the
        /// Application on the main thread, then it is launched. Completes once its window is
        /// activated.
        /// </summary>
        public static Task<Microsoft.UI.Xaml.Application> StartAsync(Microsoft.UI.Xaml.ApplicationInitializationCallback callback, string[]? args = null)
        {
            Essentials.Install();
            // The terminal's host hands the Pegas device to the Aegas drivers before Sarah starts.
            PegasTerminalHost.Install();
            var started = new TaskCompletionSource<Microsoft.UI.Xaml.Application>(TaskCreationOptions.RunContinuationsAsynchronously);
            Essentials.MainDispatcher!.Dispatch(() =>
            {
                try
                {
                    callback(new Microsoft.UI.Xaml.ApplicationInitializationCallbackParams());
                    var app = Microsoft.UI.Xaml.Application.Current ?? throw new InvalidOperationException("The start callback created no Application.");
                    app.Launch(new Microsoft.UI.Xaml.LaunchActivatedEventArgs(string.Join(" ", args ?? Environment.GetCommandLineArgs().Skip(1))));
                    started.TrySetResult(app);
                }
                catch (Exception ex)
                {
                    Log("start failed: " + ex);
                    started.TrySetException(ex);
                }
            });
            return started.Task;
        }

        internal static void Exit()
        {
            Log("exit");
            _exited.TrySetResult();
        }

        internal static void Log(string line) => HostUi.Log(line);

        /// <summary>What MauiWinUIApplication.OnLaunched does on Windows, headless.</summary>
        internal static IApplication Launch(Func<MauiApp> createMauiApp, Action<IServiceProvider> built)
        {
            var mauiApp = createMauiApp();
            built(mauiApp.Services);
            var context = new MauiContext(new HostServices(mauiApp.Services));
            HostWebView.Install();
            var application = mauiApp.Services.GetRequiredService<IApplication>();
            if (application is Element appElement)
            {
                var handler = new HostApplicationHandler(Exit);
                handler.SetMauiContext(context);
                appElement.Handler = handler;
                handler.SetVirtualView(appElement);
            }

            var window = application.CreateWindow(new ActivationState(context));
            if (window is Window w)
            {
                HostHandler.Attach(w, context);
                if (w.Page is Shell shell)
                    ShowShell(shell, context);
                else if (w.Page != null)
                    ShowPage(w.Page, context);
            }
            window.Created();
            window.Activated();
            Log("window created and activated");
            return application;
        }

        private static void ShowShell(Shell shell, IMauiContext context)
        {
            HostHandler.Attach(shell, context);
            void Realize()
            {
                if (shell.CurrentItem?.CurrentItem?.CurrentItem is IShellContentController content)
                    content.GetOrCreateContent();
                if (shell.CurrentPage is { } page)
                    ShowPage(page, context);
            }
            shell.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(Shell.CurrentItem))
                    Realize();
            };
            shell.Navigated += (_, e) =>
            {
                Log($"navigated to {e.Current?.Location} ({e.Source})");
                Realize();
            };
            Realize();
        }

        private static void ShowPage(Page page, IMauiContext context)
        {
            if (page.Handler != null) return;
            HostHandler.Attach(page, context);
            foreach (var child in page.GetVisualTreeDescendants().OfType<Element>())
                HostHandler.Attach(child, context);
            page.DescendantAdded += (_, e) => HostHandler.Attach(e.Element, context);
            // the window lays the page out in its client area (the host window's 1280x800)
            ((IView)page).Measure(1280, 800);
            ((IView)page).Arrange(new Microsoft.Maui.Graphics.Rect(0, 0, 1280, 800));
        }
    }
}

namespace Microsoft.UI.Xaml
{
    public delegate void ApplicationInitializationCallback(ApplicationInitializationCallbackParams p);

    public class ApplicationInitializationCallbackParams
    {
    }

    public class LaunchActivatedEventArgs(string arguments)
    {
        public string Arguments { get; } = arguments;
    }

    public class Application
    {
        protected Application()
        {
            Current = this;
        }

        public static Application? Current { get; private set; }

        /// <summary>Runs the app on the host until it exits (the WinUI message loop).</summary>
        public static void Start(ApplicationInitializationCallback callback)
        {
            WindowsHost.Host.StartAsync(callback).GetAwaiter().GetResult();
            WindowsHost.Host.Exited.GetAwaiter().GetResult();
        }

        protected virtual void OnLaunched(LaunchActivatedEventArgs args)
        {
        }

        internal void Launch(LaunchActivatedEventArgs args) => OnLaunched(args);

        public void Exit() => WindowsHost.Host.Exit();
    }
}

namespace Microsoft.Maui
{
    using Microsoft.Maui.Hosting;

    public abstract class MauiWinUIApplication : Microsoft.UI.Xaml.Application, IPlatformApplication
    {
        public static new MauiWinUIApplication Current => (MauiWinUIApplication)Microsoft.UI.Xaml.Application.Current!;

        public IServiceProvider Services { get; protected set; } = null!;

        public IApplication Application { get; protected set; } = null!;

        protected abstract MauiApp CreateMauiApp();

        protected override void OnLaunched(Microsoft.UI.Xaml.LaunchActivatedEventArgs args)
        {
            IPlatformApplication.Current = this;
            Application = WindowsHost.Host.Launch(CreateMauiApp, services => Services = services);
        }
    }
}
