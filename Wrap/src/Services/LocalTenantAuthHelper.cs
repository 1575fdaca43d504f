/*
 * Signs a user into a local business unit by login and password or by PIN, with no server. The
 * unit is made active first, then the local auth service checks the credentials against that
 * unit's DB. After that, a local token is ensured and stored, the person is set, and the profile
 * records the last user. Both entry points share Activate and CompleteAsync and return false at
 * the first step that fails.
 */
using Artemis.Shared.Data;
using System.Security.Cryptography;

namespace Wrap.Services;

/// <summary>
/// Sign-in to a local business unit against its DB (no server). On success the person is set, a
/// local token for the unit is stored for the user (auto-login reads it) and the unit is active.
/// </summary>
public static class LocalTenantAuthHelper
{
    /// <summary>How long a local token lets auto-login in.</summary>
    private static readonly TimeSpan LocalTokenLifetime = TimeSpan.FromDays(30);

    public static async Task<bool> SignInToLocalTenantAsync(ILocalAuthService authService, IAuthPerson person, ITenantContext tenants, string login, string password, TenantProfile profile)
    {
        if (!Activate(tenants, profile)) return false;
        var credentials = await authService.LoginUser(login, password, false, profile.TenantId).ConfigureAwait(false);
        return await CompleteAsync(authService, person, tenants, credentials, profile).ConfigureAwait(false);
    }

    public static async Task<bool> SignInToLocalTenantWithPinAsync(ILocalAuthService authService, IAuthPerson person, ITenantContext tenants, string pin, TenantProfile profile)
    {
        if (!Activate(tenants, profile)) return false;
        var credentials = await authService.LoginUserPin(pin, null!, false, profile.TenantId).ConfigureAwait(false);
        return await CompleteAsync(authService, person, tenants, credentials, profile).ConfigureAwait(false);
    }

    private static bool Activate(ITenantContext tenants, TenantProfile? profile)
    {
        // Only Local profiles qualify; a null profile or a cloud profile stops the sign-in before
        // any credentials are checked.
        if (profile == null || profile.Type != TenantType.Local) return false;
        if (string.Equals(tenants.ActiveTenantId, profile.TenantId, StringComparison.Ordinal)) return true;
        if (!tenants.SetActive(profile.TenantId)) return false;
        // After switching units, cached tenant settings are dropped so later reads come from the
        // newly active unit's DB.
        TenantSettingsStore.Invalidate();
        return true;
    }

    private static async Task<bool> CompleteAsync(ILocalAuthService authService, IAuthPerson person, ITenantContext tenants, LoginUserCredentials? credentials, TenantProfile profile)
    {
        var user = credentials?.User;
        if (user == null) return false;

        // A new random 32-byte token valid for 30 days replaces the returned one when that one is
        // missing, invalid, or issued for another unit. AppIdent is compared case-insensitively.
        // The new token is stored under the user's Guid for auto-login.
        if (credentials!.UserCredentials?.IsValidToken() != true
            || !string.Equals(credentials.UserCredentials.AppIdent, profile.TenantId, StringComparison.OrdinalIgnoreCase))
        {
            credentials.UserCredentials = new CredentialsTokenBase
            {
                AccessToken = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)),
                TokenExpiration = (int)DateTimeOffset.UtcNow.Add(LocalTokenLifetime).ToUnixTimeSeconds(),
                AppIdent = profile.TenantId,
                Guid = user.Guid,
            };
            await authService.SetCredentialsToPreferences(user.Guid, credentials.UserCredentials).ConfigureAwait(false);
        }

        if (!await authService.SetUserByLoginUserCredentials(person, credentials).ConfigureAwait(false))
            return false;

        // The registry is written only when the last user changed, so repeated sign-ins by the
        // same user leave it untouched.
        if (profile.LastUserGuid != user.Guid || profile.LastUserLogin != user.Login)
        {
            profile.LastUserGuid = user.Guid;
            profile.LastUserLogin = user.Login;
            tenants.AddOrUpdate(profile);
        }
        return true;
    }
}
