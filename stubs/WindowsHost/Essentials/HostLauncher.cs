// Stands in for MAUI's Windows Launcher and Browser: the address the app opens is logged (there
// is no browser or shell here) and counts as opened.
using System;
using System.Threading.Tasks;
using Microsoft.Maui.ApplicationModel;

namespace WindowsHost;

internal sealed class HostLauncher : ILauncher, IBrowser
{
    public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(true);

    public Task<bool> OpenAsync(Uri uri) => Open(uri.ToString());

    public Task<bool> OpenAsync(OpenFileRequest request) => Open(request.File?.FullPath ?? string.Empty);

    public Task<bool> TryOpenAsync(Uri uri) => Open(uri.ToString());

    public Task<bool> OpenAsync(Uri uri, BrowserLaunchOptions options) => Open(uri.ToString());

    private static Task<bool> Open(string address)
    {
        HostUi.Log("open " + address);
        return Task.FromResult(true);
    }
}
