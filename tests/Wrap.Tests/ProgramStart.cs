using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;

namespace Wrap.Tests;

// The program, the Sarah core and the Wrap data are process-wide: the tests on the running program run alone.
[CollectionDefinition("Program", DisableParallelization = true)]
public sealed class ProgramCollection : ICollectionFixture<WrapDataFixture>
{
}

/// <summary>
/// The program started once per test process as on Windows: Program.Main's start of Wrap.WinUI.App on
/// the host stand-in (one host start a process), with the data in the tests' temp $WRAP_DATA.
/// </summary>
public static class ProgramStart
{
    private static readonly Lazy<Task> Started = new(() =>
    {
        _ = new WrapDataFixture();
        // No cloud in these runs: the start's update check goes to a loopback port nothing listens on.
        if (!Preferences.ContainsKey("artemisApiUrl"))
            Settings.ArtemisApiUrl = "http://127.0.0.1:9";
        return WindowsHost.Host.StartAsync(_ => new WinUI.App(), new[] { "--allow-multi-instance" });
    });

    /// <summary>The program's services (MauiProgram's), once started.</summary>
    public static IServiceProvider Services => IPlatformApplication.Current!.Services;

    public static void Wait() => Started.Value.GetAwaiter().GetResult();

    /// <summary>Runs the action on the program's main thread, as a user's action runs.</summary>
    public static async Task<T> OnMain<T>(Func<Task<T>> action)
    {
        await Started.Value;
        return await MainThread.InvokeOnMainThreadAsync(action);
    }
}
