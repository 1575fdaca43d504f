/*
 * Checks, records and asks for consent to the license, which is needed only while the active
 * tenant is local. Accept and Revoke write the consent flag and its time to Settings. The two
 * confirm methods show a Shell alert on the main thread. They share the _asking flag, so only one
 * prompt is open at a time. Declining consent, or choosing to leave, closes the app.
 */
using Wrap.Services;

namespace Wrap.Helpers;

public static class LicenseConsentGuard
{
    public const string LicenseUrl = "https://www.lorvito.com/?key=posmanazer2-licencia";

    /// <summary>
    /// Set while a consent prompt is open; a second confirm call made meanwhile returns false at
    /// once.
    /// </summary>
    private static bool _asking;

    public static bool IsMissing
    {
        get
        {
            try
            {
                // No registry, or a tenant that is not local, means consent is not required.
                // Exceptions are logged and also count as not missing.
                if (!(TenantRegistry.Current?.IsActiveTenantLocal ?? false))
                    return false;

                return !Settings.LocalLicenseAccepted;
            }
            catch (Exception ex)
            {
                LogTools.LogError(nameof(LicenseConsentGuard),
                    $"Kontrola suhlasu s licenciou zlyhala: {ex}", ex);
                return false;
            }
        }
    }

    public static void Accept()
    {
        // An earlier acceptance keeps its original timestamp.
        if (Settings.LocalLicenseAccepted)
            return;

        Settings.LocalLicenseAccepted = true;
        Settings.LocalLicenseAcceptedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    }

    public static void Revoke()
    {
        try
        {
            // Returns early when both values are already cleared. Otherwise it resets them and
            // asks TenantSettingsStore to flush pending writes.
            if (!Settings.LocalLicenseAccepted && Settings.LocalLicenseAcceptedAt == 0)
                return;

            Settings.LocalLicenseAccepted = false;
            Settings.LocalLicenseAcceptedAt = 0;
            TenantSettingsStore.FlushPending();
        }
        catch (Exception ex)
        {
            LogTools.LogError(nameof(LicenseConsentGuard),
                $"Odvolanie suhlasu s licenciou zlyhalo: {ex}", ex);
        }
    }

    /// <summary>
    /// Returns true only when the user agrees. Disagreeing closes the app and returns false, and a
    /// prompt that is already open also gives false.
    /// </summary>
    public static async Task<bool> ConfirmAcceptOrExitAsync()
    {
        if (_asking)
            return false;

        try
        {
            _asking = true;

            var agreed = await ConfirmAsync(
                Properties.AppResources.LicenseConsentTitle,
                Properties.AppResources.LicenseConsentSaveMsg,
                Properties.AppResources.LicenseConsentAgreeBtn,
                Properties.AppResources.LicenseConsentDisagreeExitBtn).ConfigureAwait(false);

            if (agreed)
            {
                Accept();
                return true;
            }

            App.CloseApp();
            return false;
        }
        finally
        {
            _asking = false;
        }
    }

    /// <summary>
    /// The accept button of this dialog means exit. Returns true after closing the app, and false
    /// when the user stays or another prompt is open.
    /// </summary>
    public static async Task<bool> ConfirmLeaveOrExitAsync()
    {
        if (_asking)
            return false;

        try
        {
            _asking = true;

            var leave = await ConfirmAsync(
                Properties.AppResources.LicenseConsentTitle,
                Properties.AppResources.LicenseConsentLeaveMsg,
                Properties.AppResources.LicenseConsentLeaveExitBtn,
                Properties.AppResources.LicenseConsentLeaveStayBtn).ConfigureAwait(false);

            if (!leave)
                return false;

            App.CloseApp();
            return true;
        }
        finally
        {
            _asking = false;
        }
    }

    /// <summary>
    /// With no current Shell the result is false, which callers treat the same as the cancel
    /// button.
    /// </summary>
    private static Task<bool> ConfirmAsync(string title, string message, string accept, string cancel)
    {
        return MainThread.InvokeOnMainThreadAsync(() =>
        {
            var shell = Shell.Current;
            if (shell is null)
                return Task.FromResult(false);

            return shell.DisplayAlert(title, message, accept, cancel);
        });
    }
}
