// Stands in for the Windows App SDK types the app calls (Microsoft.UI, Microsoft.UI.Windowing,
// Microsoft.UI.Xaml.Window, Microsoft.Windows.AppLifecycle) and CsWinRT's WinRT.Interop and
// WinRT.CastExtensions: one headless window per MAUI window, with its handle, id and AppWindow.
using System;
using System.Collections.Concurrent;
using System.Reflection;
using System.Threading;
using Windows.Graphics;

namespace Microsoft.UI
{
    public readonly record struct WindowId(ulong Value);

    public static class Win32Interop
    {
        public static WindowId GetWindowIdFromWindow(IntPtr hwnd) => new((ulong)hwnd.ToInt64());
    }
}

namespace Microsoft.UI.Xaml
{
    /// <summary>The platform window behind a MAUI window (its handler's PlatformView): a handle and an AppWindow.</summary>
    public class Window
    {
        private static long _lastHandle;
        internal static readonly ConcurrentDictionary<IntPtr, Window> ByHandle = new();

        public Window()
        {
            Handle = new IntPtr(Interlocked.Increment(ref _lastHandle));
            AppWindow = new Microsoft.UI.Windowing.AppWindow(new Microsoft.UI.WindowId((ulong)Handle.ToInt64()));
            ByHandle[Handle] = this;
        }

        internal IntPtr Handle { get; }

        public Microsoft.UI.Windowing.AppWindow AppWindow { get; }
    }
}

namespace WinRT.Interop
{
    public static class WindowNative
    {
        public static IntPtr GetWindowHandle(object target) => target is Microsoft.UI.Xaml.Window w
            ? w.Handle
            : throw new ArgumentException("Not a window: " + target?.GetType().FullName, nameof(target));
    }
}

namespace WinRT
{
    /// <summary>
    /// As&lt;T&gt;() asks a WinRT object for another of its COM interfaces. Here: the object itself
    /// when it is a T, else a proxy of the interface T whose calls go to the object's methods of
    /// the same name (the stand-in object implements them).
    /// </summary>
    public static class CastExtensions
    {
        public static T As<T>(this object value) where T : class
        {
            if (value is T t) return t;
            if (!typeof(T).IsInterface) throw new InvalidCastException($"{value?.GetType().FullName} is not {typeof(T).FullName}");
            var proxy = DispatchProxy.Create<T, ForwardingProxy>();
            ((ForwardingProxy)(object)proxy).Target = value!;
            return proxy;
        }
    }

    public class ForwardingProxy : DispatchProxy
    {
        internal object Target = null!;

        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
        {
            var types = Array.ConvertAll(targetMethod!.GetParameters(), p => p.ParameterType);
            var method = Target.GetType().GetMethod(targetMethod.Name, types)
                ?? throw new InvalidCastException($"{Target.GetType().FullName} has no {targetMethod.Name}");
            return method.Invoke(Target, args);
        }
    }
}

namespace Microsoft.UI.Windowing
{
    public enum AppWindowPresenterKind { Default, CompactOverlay, FullScreen, Overlapped }

    public enum OverlappedPresenterState { Maximized, Minimized, Restored }

    public enum DisplayAreaFallback { None, Primary, Nearest }

    public class AppWindowPresenter
    {
        internal AppWindowPresenter(AppWindowPresenterKind kind) => Kind = kind;
        public AppWindowPresenterKind Kind { get; }
    }

    public class OverlappedPresenter : AppWindowPresenter
    {
        internal OverlappedPresenter() : base(AppWindowPresenterKind.Overlapped) { }
        public OverlappedPresenterState State { get; internal set; } = OverlappedPresenterState.Restored;
        public void Restore() => State = OverlappedPresenterState.Restored;
        public void Minimize() => State = OverlappedPresenterState.Minimized;
    }

    public class AppWindowClosingEventArgs : EventArgs
    {
        public bool Cancel { get; set; }
    }

    /// <summary>A window's size, position, presenter and visibility, kept as set.</summary>
    public class AppWindow
    {
        private static readonly ConcurrentDictionary<WindowId, AppWindow> ById = new();

        internal AppWindow(WindowId id)
        {
            Id = id;
            ById[id] = this;
        }

        public WindowId Id { get; }
        public AppWindowPresenter Presenter { get; private set; } = new OverlappedPresenter();
        public SizeInt32 Size { get; private set; } = new(1280, 800);
        public PointInt32 Position { get; private set; } = new(0, 0);
        public bool IsVisible { get; private set; } = true;

        public event global::Windows.Foundation.TypedEventHandler<AppWindow, AppWindowClosingEventArgs>? Closing;

        public static AppWindow? GetFromWindowId(WindowId id) => ById.TryGetValue(id, out var w) ? w : null;

        public void SetPresenter(AppWindowPresenterKind kind)
            => Presenter = kind == AppWindowPresenterKind.Overlapped ? new OverlappedPresenter() : new AppWindowPresenter(kind);

        public void MoveAndResize(RectInt32 rect)
        {
            Position = new PointInt32(rect.X, rect.Y);
            Size = new SizeInt32(rect.Width, rect.Height);
        }

        public void Hide() => IsVisible = false;
        public void Show() => IsVisible = true;

        /// <summary>What the close button does: asks the Closing handlers; true when the window may close.</summary>
        public bool RequestClose()
        {
            var args = new AppWindowClosingEventArgs();
            Closing?.Invoke(this, args);
            return !args.Cancel;
        }
    }

    /// <summary>One monitor of 1920x1080 with a task bar of 40 pixels.</summary>
    public class DisplayArea
    {
        private static readonly DisplayArea Primary = new();

        public RectInt32 OuterBounds { get; } = new(0, 0, 1920, 1080);
        public RectInt32 WorkArea { get; } = new(0, 0, 1920, 1040);

        public static DisplayArea? GetFromRect(RectInt32 rect, DisplayAreaFallback fallback)
        {
            var b = Primary.OuterBounds;
            bool inside = rect.X < b.X + b.Width && rect.X + rect.Width > b.X && rect.Y < b.Y + b.Height && rect.Y + rect.Height > b.Y;
            return inside || fallback != DisplayAreaFallback.None ? Primary : null;
        }

        public static DisplayArea? GetFromWindowId(WindowId id, DisplayAreaFallback fallback) => Primary;
    }
}

namespace Microsoft.Windows.AppLifecycle
{
    public enum ExtendedActivationKind { Launch = 0, StartupTask = 1006 }

    public enum AppRestartFailureReason { RestartPending, NotInForeground, InvalidUser, Other }

    public class AppActivationArguments
    {
        public ExtendedActivationKind Kind { get; init; }
    }

    /// <summary>This process, launched from the command line; a restart in place is not possible here.</summary>
    public class AppInstance
    {
        private static readonly AppInstance Current = new();

        public static AppInstance GetCurrent() => Current;

        public AppActivationArguments GetActivatedEventArgs() => new() { Kind = ExtendedActivationKind.Launch };

        public static AppRestartFailureReason Restart(string arguments)
        {
            WindowsHost.HostUi.Log($"AppInstance.Restart({arguments}): not available on this host");
            return AppRestartFailureReason.Other;
        }
    }
}
