using Wrap.Helpers;
using Wrap.Maui.Data;

namespace Wrap.Services;

/// <summary>
/// Moves the settings older versions kept in Preferences into the active business unit's DB, once per
/// unit (MauiProgram, after the DB migration).
/// </summary>
internal static class ProfileSettingsMigration
{
    private const string DoneKey = "migration.profileSettings";

    public static Task RunAsync(LocalDbIndex db, ITenantContext tenants)
    {
        if (string.IsNullOrEmpty(tenants.ActiveTenantId) || !db.ExistDatabase()) return Task.CompletedTask;
        if (Settings.GetTenant(DoneKey, false)) return Task.CompletedTask;

        if (tenants.IsActiveTenantLocal)
            Settings.Sarah.ApplyLocalTenantTransports();
        else
            Settings.Sarah.MigrateTransportsFromPreferences();
        Settings.SetTenant(DoneKey, true);
        TenantSettingsStore.FlushPending();
        LogTools.LogInfo(nameof(ProfileSettingsMigration), "{0}: settings of " + tenants.ActiveTenantId + " moved to its DB.");
        return Task.CompletedTask;
    }
}
