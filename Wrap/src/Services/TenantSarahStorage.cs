using Sarah;

namespace Wrap.Services;

/// <summary>
/// Sarah's persisted variables (licences, counters) in the active store's settings (TenantSettingsStore),
/// so each store keeps its own.
/// </summary>
public sealed class TenantSarahStorage : IStoragePersistVariables
{
    private const string Prefix = "sarah.var.";

    public string GetValue(string key) => TenantSettingsStore.GetString(Prefix + key);

    public void SetValue(string key, string value) => TenantSettingsStore.SetString(Prefix + key, value);

    /// <summary>Makes the store's variables Sarah's storage.</summary>
    public static void Register() => StoragePersistVariables.RegisterStoragePersistVariablesProvider(() => Settings.Storage);
}
