using Microsoft.Extensions.Logging;
using Wrap.Helpers;
using Wrap.Services;

namespace Wrap.Services;

/// <summary>Business unit legislation country -> Sarah CountryCode.</summary>
public static class TenantLegislation
{
    /// Sarah CountryCode for a legislation value:
    /// legislation 1 maps to 1, everything else to 0.
    public static int ToSarahCountryCode(int legislative) => legislative == 1 ? 1 : 0;

    /// <summary>True if the active business unit is local; remote units do not have
    /// a local country setting.</summary>
    private static bool IsActiveTenantLocal =>
        TenantRegistry.Current?.IsActiveTenantLocal == true;

    /// <summary>
    /// Applies the active local business unit's legislation country as the effective Sarah
    /// <c>CountryCode</c> — the local legislation is authoritative and overrides whatever
    /// <c>Sarah.CountryCode</c> currently holds. The change takes effect on the next Sarah
    /// restart.
    /// </summary>
    public static void ApplyLocal(int legislative)
    {
        // Any legislation other than 1, including 0 or an unknown value, maps to country 0.
        var code = ToSarahCountryCode(legislative);
        if (Settings.Sarah.CountryCode != code)
            LogTools.Log?.LogInformation("Legislatíva Sarah sa mení {Old} → {New} podľa nastavenia lokálnej prevádzky (prejaví sa po reštarte Sarah).",
                Settings.Sarah.CountryCode, code);
        // This is written even when the value is unchanged, so the setter runs on every call.
        Settings.Sarah.CountryCode = code;
    }

    /// <summary>
    /// Idempotent process-start write — keeps the local legislation
    /// authoritative over <c>Sarah.CountryCode</c>.
    /// </summary>
    public static void SyncAtStartup()
    {
        try
        {
            // Both the registry lookup and the settings read sit inside the try, so a startup
            // failure only logs a warning.
            if (!IsActiveTenantLocal) return;          //legislative is a local business unit property
            if (!Settings.HasLocalLegislative) return; //no local legislation set - Sarah countryCode stays

            ApplyLocal(Settings.LocalLegislative);
        }
        catch (Exception e)
        {
            LogTools.Log?.LogWarning(e, "Dorovnanie legislatívy Sarah podľa lokálnej prevádzky zlyhalo.");
        }
    }

    /// <summary>
    /// While the active business unit is local, re-applies its legislation;
    /// otherwise the current <c>Sarah.CountryCode</c> is written back unchanged.
    /// </summary>
    public static void PinActive()
    {
        // Unlike SyncAtStartup, there is no HasLocalLegislative check here, so an unset value
        // still goes through ToSarahCountryCode.
        if (IsActiveTenantLocal) ApplyLocal(Settings.LocalLegislative);
        else Settings.Sarah.CountryCode = Settings.Sarah.CountryCode;
    }
}
