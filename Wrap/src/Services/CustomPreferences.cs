/*
 * Stores typed values as JSON strings in MAUI Preferences or, when secure is true, in
 * SecureStorage. The two stores are separate, so a key must be read, written and removed with the
 * same secure flag.
 */
using System.Text.Json;
using Microsoft.Maui.Storage;

namespace Wrap.Services;

/// <summary><see cref="ICustomPreferences"/> over MAUI Preferences (default container) and SecureStorage, values as JSON.</summary>
internal sealed class CustomPreferences : ICustomPreferences
{
    public async ValueTask<T> GetItemAsync<T>(string key, bool secure)
    {
        var json = secure
            ? await SecureStorage.Default.GetAsync(key).ConfigureAwait(false)
            : Preferences.Default.Get<string?>(key, null);
        // A missing or empty stored string yields default(T), such as null for a class or 0 for an
        // int, and the deserializer is not called.
        return string.IsNullOrEmpty(json) ? default! : JsonSerializer.Deserialize<T>(json)!;
    }

    public Task SetItemAsync<T>(string key, T value, bool secure, CancellationToken ct = default)
    {
        var json = JsonSerializer.Serialize(value);
        if (secure)
            return SecureStorage.Default.SetAsync(key, json);

        Preferences.Default.Set(key, json);
        return Task.CompletedTask;
    }

    public Task RemoveItemAsync(string key, bool secure)
    {
        if (secure) SecureStorage.Default.Remove(key);
        else Preferences.Default.Remove(key);
        return Task.CompletedTask;
    }
}
