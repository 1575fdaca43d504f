// Stands in for MAUI's Windows SecureStorage (data protected per user): a JSON file of its own
// under the app data folder, kept apart from the Preferences containers.
using System.Threading.Tasks;
using Microsoft.Maui.Storage;

namespace WindowsHost;

internal sealed class FileSecureStorage : ISecureStorage
{
    private const string Container = "secure";
    private readonly FilePreferences _store;

    public FileSecureStorage(string folder) => _store = new FilePreferences(folder);

    public Task<string?> GetAsync(string key) => Task.FromResult(_store.Get<string?>(key, null, Container));

    public Task SetAsync(string key, string value)
    {
        _store.Set(key, value, Container);
        return Task.CompletedTask;
    }

    public bool Remove(string key)
    {
        var had = _store.ContainsKey(key, Container);
        _store.Remove(key, Container);
        return had;
    }

    public void RemoveAll() => _store.Clear(Container);
}
