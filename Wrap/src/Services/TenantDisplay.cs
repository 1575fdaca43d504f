using Wrap.Helpers;
using Wrap.Properties;

namespace Wrap.Services;

/// <summary>
/// Display NAME of a business unit (venue) — a product concept.
/// The identification CONCEPT is technical and is not presented in the UI.
/// </summary>
public static class TenantDisplay
{
    /// Display name of the business unit — <see cref="TenantProfile.DisplayName"/> if set,
    /// otherwise the identification; empty for a null profile.
    public static string Name(TenantProfile? profile)
    {
        if (profile == null) return string.Empty;
        if (!string.IsNullOrEmpty(profile.DisplayName)) return profile.DisplayName!;
        // The fallback order is DisplayName, then Subdomain, then TenantId; the result is empty
        // only when TenantId is empty too.
        return string.IsNullOrEmpty(profile.Subdomain) ? profile.TenantId : profile.Subdomain!;
    }

    /// <summary>Display name of the active business unit; the first profile if no explicit
    /// active one is set, then falls back to the legacy <see cref="Settings.Subdomain"/>.</summary>
    public static string ActiveName()
    {
        var tenants = AppServices.GetService<ITenantContext>();
        // An ActiveTenantId that matches no profile gives a null ActiveTenant, and the first
        // profile is used instead.
        var profile = (tenants?.ActiveTenant) ?? tenants?.Tenants.FirstOrDefault();
        var name = Name(profile);
        // Legacy installs with no registry profiles still show a name.
        return string.IsNullOrEmpty(name) ? Settings.Subdomain : name;
    }

    /// <summary>The "store: [name]" label — the single point of truth for the store line.</summary>
    public static string ActiveStoreLabel() => $"{AppResources.Store}: {ActiveName()}";
}
