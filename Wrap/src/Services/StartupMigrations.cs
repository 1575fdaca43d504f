using Wrap.Helpers;

namespace Wrap.Services;

/// <summary>
/// State left by older versions, taken over once at start (MauiProgram, before the DB migration).
/// </summary>
public static class LegacyStateMigrationService
{
    /// <summary>
    /// Older versions kept a device id of their own. When the system id (IDeviceIdService) differs
    /// from the stored one, the device id becomes the system id and the next cloud sign-in must be
    /// made by hand once (the device is registered again under the new id).
    /// </summary>
    public static void MigrateIfNeeded()
    {
        var systemId = AppServices.GetService<IDeviceIdService>()?.GetDeviceId();
        if (string.IsNullOrEmpty(systemId)) return;

        var stored = Preferences.Get(Settings.DeviceIdKey, string.Empty);
        if (string.Equals(stored, systemId, StringComparison.Ordinal)) return;

        if (!string.IsNullOrEmpty(stored))
        {
            Settings.ForceInteractiveLoginOnce = true;
            LogTools.LogInfo(nameof(LegacyStateMigrationService), "{0}: device id changed to the system id, one manual sign-in required.");
        }
        Preferences.Set(Settings.DeviceIdKey, systemId);
    }
}

/// <summary>An install from before business units: its one store becomes the first profile.</summary>
public static class ProfileMigrationService
{
    public static void MigrateToProfilesIfNeeded(ITenantContext tenants)
    {
        if (tenants.Tenants.Count > 0 || string.IsNullOrEmpty(Settings.AppIdent)) return;

        tenants.AddOrUpdate(new TenantProfile
        {
            TenantId = Settings.AppIdent,
            DisplayName = Settings.Subdomain,
            Type = TenantType.Cloud,
            Subdomain = Settings.Subdomain,
            LastUserGuid = Settings.AlwaysLoginUserGuid,
            LastUserLogin = Settings.LoginName,
        });
        tenants.SetActive(Settings.AppIdent);
        LogTools.LogInfo(nameof(ProfileMigrationService), "{0}: store " + Settings.AppIdent + " taken over as the first profile.");
    }
}
