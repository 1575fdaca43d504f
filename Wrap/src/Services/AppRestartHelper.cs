using Wrap.Helpers;
using Microsoft.Windows.AppLifecycle;

namespace Wrap.Services
{
    /// <summary>
    /// Restart aplikacie (napr. po zmene offline prihlasenia na iny tenant alebo po aktualizacii).
    /// Pouziva Windows App SDK AppLifecycle.AppInstance.Restart s fallbackom na spustenie novej instancie.
    /// </summary>
    public static class AppRestartHelper
    {

        /// <summary>
        /// Restart je potrebny, iba ak bola databaza pri starte otvorena pre iny tenant,
        /// nez do ktoreho sa pouzivatel prihlasuje.
        /// </summary>
        /// <param name="targetTenantId">Tenant z offline prihlaseneho pouzivatela.</param>
        public static bool RequiresRestartToActivate(string? targetTenantId)
        {
            // With no tenant opened at start there is no database to switch, so logging into any
            // tenant needs no restart.
            if (string.IsNullOrEmpty(App.BootTenantId)) return false; // DB sa pri starte pre ziadny tenant neotvorila
            // Tenant IDs are compared case-insensitively, and a null target differs from any boot
            // tenant, so it requires a restart.
            return !string.Equals(targetTenantId, App.BootTenantId, StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Vyvola restart procesu.
        /// Pred restartom korektne zastavi Sarah, ulozi stav okna a dopise log.
        /// Restart sa skusi cez Microsoft.Windows.AppLifecycle.AppInstance.Restart,
        /// pri zlyhani sa spusti nova instancia a tento proces sa ukonci.
        /// </summary>
        /// <returns>True = appka sa restartuje; false = restart sa nepodaril.</returns>
        public static async Task<bool> RestartAsync()
        {
            LogTools.AppendRawLog("AppRestartHelper: ziadost o restart aplikacie (mainThread=" + MainThread.IsMainThread + ").");
            await SarahShutdownHelper.StopGracefullyAsync().ConfigureAwait(false);
            // The stop runs on the calling thread, and only RestartCore is sent to the main
            // thread.
            return await MainThread.InvokeOnMainThreadAsync(RestartCore);
        }

        // Beh vyzaduje hlavne vlakno (App.SaveWindowStateNow).
        private static bool RestartCore()
        { 
            App.SaveWindowStateNow(); // stav okna sa ulozi este pred restartom
            LogTools.FlushLogsForShutdown(); // dopise sa pred restartom
            // Exit handler inak presmeruje zatvorenie okna na skrytie do status baru
            Wrap.Platforms.Windows.TrayIconHost.MarkExitRequested();

            try
            {
                LogTools.AppendRawLog("AppRestartHelper (Windows): skusam AppInstance.Restart...");
                // The call normally does not return, because the process ends; any return value is
                // a failure reason.
                var reason = AppInstance.Restart("--allow-multi-instance"); // vrati len pri zlyhani
                LogTools.AppendRawLog($"AppRestartHelper (Windows): AppInstance.Restart zlyhal (reason={reason}) - fallback na spustenie novej instancie.");
            }
            catch (Exception ex)
            {
                LogTools.AppendRawLog("AppRestartHelper (Windows): AppInstance.Restart hodil vynimku - fallback na spustenie novej instancie. " + ex);
            }

            // The fallback starts the new process before this one ends, so the new instance must
            // be allowed to run alongside the old one.
            if (TryStartNewWindowsInstance())
            {
                LogTools.AppendRawLog("AppRestartHelper (Windows): nova instancia spustena, ukoncujem tento proces.");
                try { Microsoft.Maui.Controls.Application.Current?.Quit(); }
                catch (Exception ex) { LogTools.AppendRawLog("AppRestartHelper (Windows): Quit() zlyhal. " + ex); }
                // Exit follows Quit so the process ends even if Quit returns without closing;
                // otherwise the old and new instances would run together.
                Environment.Exit(0);
                return true;
            }
            LogTools.AppendRawLog("AppRestartHelper (Windows): spustenie novej instancie zlyhalo - appka ostava bezat.");
            return false;
        }

        private static bool TryStartNewWindowsInstance()
        {
            // 1) Packaged (MSIX): spustenie cez AUMID "explorer.exe shell:AppsFolder\<FamilyName>!App"
            //    (FamilyName z Package.Current).
            try
            {
                // Package.Current throws when the app is not packaged, and that exception sends
                // control to the exe fallback.
                var familyName = Windows.ApplicationModel.Package.Current?.Id?.FamilyName;
                if (!string.IsNullOrEmpty(familyName))
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe")
                    {
                        Arguments = "shell:AppsFolder\\" + familyName + "!App",
                        UseShellExecute = true,
                    });
                    // Success only means explorer was started, not that the app itself started.
                    return true;
                }
            }
            catch (Exception ex)
            {
                LogTools.AppendRawLog("AppRestartHelper (Windows): spustenie cez AUMID neprebehlo (pravdepodobne unpackaged beh). " + ex.Message);
            }

            // 2) Unpackaged beh — spusti sa znova aktualny exe subor
            try
            {
                var exePath = Environment.ProcessPath;
                if (!string.IsNullOrEmpty(exePath))
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exePath) { UseShellExecute = true });
                    return true;
                }
                else LogTools.AppendRawLog("AppRestartHelper (Windows): Environment.ProcessPath je prazdny.");
            }
            catch (Exception ex) { LogTools.AppendRawLog("AppRestartHelper (Windows): spustenie procesu zlyhalo. " + ex); }
            return false;
        }
    }
}
