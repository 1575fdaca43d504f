// Stands in for MAUI's Windows platform layer at start-up: installs the Essentials of this machine
// (Preferences, SecureStorage, FileSystem, Connectivity, DeviceInfo, DeviceDisplay, AppInfo,
// Launcher, Browser, FilePicker and Geolocation with no fix) and the
// main-thread dispatcher. On net10.0 MAUI's own Essentials throw NotImplementedInReferenceAssembly;
// MAUI only exposes internal SetDefault/SetCurrent hooks for them, reached here by reflection.
using System;
using System.IO;
using System.Reflection;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Devices.Sensors;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;

namespace WindowsHost;

public static class Essentials
{
    private static readonly object _lock = new();

    /// <summary>The app data folder in use (FileSystem.AppDataDirectory), once installed.</summary>
    public static string? DataDirectory { get; private set; }

    /// <summary>The dispatcher of the main (UI) thread.</summary>
    public static IDispatcher? MainDispatcher { get; private set; }

    /// <summary>
    /// Installs the Essentials and the dispatcher, once per process; later calls return the folder
    /// of the first. The app data folder is <paramref name="dataDirectory"/>, else $WRAP_DATA, else
    /// the user's local data folder + "Wrap".
    /// </summary>
    public static string Install(string? dataDirectory = null)
    {
        lock (_lock)
        {
            if (DataDirectory != null)
                return DataDirectory;

            var root = dataDirectory;
            if (string.IsNullOrEmpty(root))
                root = Environment.GetEnvironmentVariable("WRAP_DATA");
            if (string.IsNullOrEmpty(root))
                root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "Wrap");
            root = Path.GetFullPath(root);
            Directory.CreateDirectory(root);

            var fileSystem = new HostFileSystem(root);
            SetHook(typeof(FileSystem), "SetCurrent", fileSystem);
            SetHook(typeof(Preferences), "SetDefault", new FilePreferences(Path.Combine(root, "preferences")));
            SetHook(typeof(SecureStorage), "SetDefault", new FileSecureStorage(Path.Combine(root, "securestorage")));
            SetHook(typeof(Connectivity), "SetCurrent", new HostConnectivity());
            SetHook(typeof(DeviceInfo), "SetCurrent", new HostDeviceInfo());
            SetHook(typeof(DeviceDisplay), "SetCurrent", new HostDeviceDisplay());
            SetHook(typeof(AppInfo), "SetCurrent", new HostAppInfo());
            SetHook(typeof(Geolocation), "SetDefault", new HostGeolocation());
            var launcher = new HostLauncher();
            SetHook(typeof(Launcher), "SetDefault", launcher);
            SetHook(typeof(Browser), "SetDefault", launcher);
            SetHook(typeof(FilePicker), "SetDefault", new HostFilePicker());

            var dispatcher = new HostDispatcher();
            MainDispatcher = dispatcher;
            DispatcherProvider.SetCurrent(new HostDispatcherProvider(dispatcher));
            // MainThread.BeginInvokeOnMainThread / IsMainThread go to the same thread.
            typeof(MainThread).GetMethod("SetCustomImplementation", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)!
                .Invoke(null, new object[] { (Func<bool>)(() => !dispatcher.IsDispatchRequired), (Action<Action>)(a => dispatcher.Dispatch(a)) });

            DataDirectory = root;
            return root;
        }
    }

    private static void SetHook(Type type, string method, object implementation)
    {
        var m = type.GetMethod(method, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
            ?? throw new MissingMethodException(type.FullName, method);
        m.Invoke(null, new[] { implementation });
    }
}
