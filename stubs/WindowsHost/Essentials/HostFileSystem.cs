// Stands in for MAUI's Windows FileSystem: AppDataDirectory is the host's data folder ($WRAP_DATA or
// the user's data folder), CacheDirectory its "cache" subfolder, app package files come from the
// program's folder.
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Maui.Storage;

namespace WindowsHost;

internal sealed class HostFileSystem : IFileSystem
{
    public HostFileSystem(string root)
    {
        AppDataDirectory = root;
        CacheDirectory = Path.Combine(root, "cache");
        Directory.CreateDirectory(CacheDirectory);
    }

    public string AppDataDirectory { get; }

    public string CacheDirectory { get; }

    public Task<Stream> OpenAppPackageFileAsync(string filename) =>
        Task.FromResult<Stream>(File.OpenRead(Path.Combine(AppContext.BaseDirectory, filename)));

    public Task<bool> AppPackageFileExistsAsync(string filename) =>
        Task.FromResult(File.Exists(Path.Combine(AppContext.BaseDirectory, filename)));
}
