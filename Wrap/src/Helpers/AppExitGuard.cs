using Microsoft.Extensions.Logging;
using Microsoft.Maui.ApplicationModel;
using Wrap.Properties;

namespace Wrap.Helpers;

/// <summary>
/// Jednotne potvrdenie vypnutia aplikacie: ak bezi Sarah, pouzivatel sa opyta,
/// ci aplikaciu vypnut alebo ju iba schovat a nechat Sarah bezat dalej.
/// </summary>
public static class AppExitGuard
{
    private const string TAG = nameof(AppExitGuard);

    /// <summary>
    /// This guards against a second dialog, not against threads, because the flag is a plain bool
    /// with no lock.
    /// </summary>
    private static bool _asking;

    /// <summary>
    /// True, ak je Sarah spustena. Ak sa stav nepodari zistit, predpoklada sa bezici server.
    /// </summary>
    public static bool IsSarahRunning
    {
        get
        {
            try
            {
                // If Services is null, the comparison is false and Sarah counts as stopped, so the
                // app closes without asking.
                return App.Services?.SarahServiceState() == ServiceStateEnum.Started;
            }
            catch (Exception ex)
            {
                LogTools.Log?.LogWarning(ex, "{Tag}: stav Sarah sa nepodarilo zistit, predpoklada sa bezici server", TAG);
                // If the state cannot be read, Sarah counts as running, so the user is asked
                // instead of the app closing silently.
                return true;
            }
        }
    }

    /// <summary>
    /// Poziadavka na vypnutie aplikacie. Ak uz je potvrdzovaci dialog otvoreny, dalsia poziadavka sa ignoruje.
    /// </summary>
    public static async Task RequestExitAsync()
    {
        if (_asking)
            return;

        // Bez Sarah sa nema pytat nic, vypni sa
        if (!IsSarahRunning)
        {
            App.CloseApp();
            return;
        }

        try
        {
            _asking = true;

            var action = await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                var page = CurrentPage();
                // Without a page no dialog can be shown. A null result matches neither button, so
                // nothing happens.
                if (page == null)
                    return null;

                return await page.DisplayActionSheet(
                    AppResources.AppExitSarahRunningMsg,
                    AppResources.Cancel,
                    AppResources.AppExitQuitBtn,
                    AppResources.AppExitBackgroundBtn);
            }).ConfigureAwait(false);

            // The returned button text is compared with the resource strings, so the buttons must
            // keep distinct texts in every language.
            if (string.Equals(action, AppResources.AppExitQuitBtn, StringComparison.Ordinal))
            {
                LogTools.Log?.LogInformation("{Tag}: uzivatel potvrdil vypnutie aplikacie pri beziacej Sarah", TAG);
                App.CloseApp();
            }
            else if (string.Equals(action, AppResources.AppExitBackgroundBtn, StringComparison.Ordinal))
            {
                LogTools.Log?.LogInformation("{Tag}: aplikacia sa schovava, Sarah bezi dalej", TAG);

                // The flyout is closed before minimizing so that a restored window shows the page
                // and not the open menu.
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    // nech sa pri obnoveni okna zobrazi "normalna" stranka, nie flyout
                    if (Shell.Current != null)
                        Shell.Current.FlyoutIsPresented = false;

                    MinimizeApp();
                });
            }
        }
        finally
        {
            // Cleared on every path, including exceptions, so later exit requests are not blocked.
            _asking = false;
        }
    }

    /// <summary>
    /// Vypnutie aplikacie z tray menu musi ist riadne cez potvrdzovaci dialog, nie tvrdym exitom
    /// </summary>
    public static async Task RequestExitFromTrayAsync()
    {
        if (_asking)
            return;

        try
        {
            _asking = true;

            // The dialog always appears, but the warning text changes when Sarah is running.
            var message = IsSarahRunning
                ? AppResources.AppExitSarahRunningMsg
                : AppResources.TrayExitConfirmMessage;

            var confirmed = await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                var page = CurrentPage();
                // With no page, false is returned and the app stays open.
                if (page == null)
                    return false;

                return await page.DisplayAlert(
                    AppResources.TrayExitConfirmTitle,
                    message,
                    AppResources.Yes,
                    AppResources.No);
            }).ConfigureAwait(false);

            if (!confirmed)
                return;

            App.CloseApp();
        }
        finally
        {
            _asking = false;
        }
    }

    private static Page CurrentPage()
    {
        // The Shell comes first, then the first window's root page for windows that are not Shell.
        var page = Shell.Current as Page;
        if (page == null)
        {
            var window = Application.Current?.Windows?.FirstOrDefault();
            if (window?.Page == null)
                return null;

            page = window.Page;
        }

        return page;
    }

    /// <summary>
    /// Schova aplikaciu, Sarah bezi dalej.
    /// </summary>
    public static void MinimizeApp()
    {
        try
        {
            App.Services?.MinimizeApp();
        }
        catch (Exception ex)
        {
            LogTools.Log?.LogError(ex, "{Tag}: schovanie aplikacie zlyhalo", TAG);
        }
    }
}
