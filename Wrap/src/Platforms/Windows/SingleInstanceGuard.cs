using System;
using System.Linq;
using System.Threading;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Windows.AppLifecycle;
using Wrap.Helpers;

namespace Wrap.Platforms.Windows
{
    /// <summary>
    /// Zabezpeci, ze na jednom PC bezi iba jedna instancia aplikacie.
    /// Pri pokuse o druhu instanciu (napr. viackrat kliknuta ikonka na ploche)
    /// sa bezca instancia len zobrazi a aktivuje, namiesto spustenia
    /// dalsieho procesu. Kontrola moze byt preskocena
    /// argumentom --allow-multi-instance.
    /// </summary>
    internal static class SingleInstanceGuard
    {
        /// <summary>Argument na preskocenie kontroly.</summary>
        internal const string SkipArgument = "--allow-multi-instance";

        /// <summary>Argument na schovane spustenie v tray (napr. spustenie Windows startupom).</summary>
        internal const string MinimizedArgument = "-min";

        /// <summary>
        /// The "Local\" prefix puts these names in the current session's namespace, so instances
        /// running in other user sessions do not block each other.
        /// </summary>
        private const string MutexName = "Local\\lorviTo.PosMobile.SingleInstance";
        private const string ShowEventName = "Local\\lorviTo.PosMobile.ShowWindow";

        /// <summary>
        /// This is how long a second process waits for the running instance to release the mutex
        /// before giving up.
        /// </summary>
        private static readonly TimeSpan HandoverWait = TimeSpan.FromSeconds(3);

        // Drzime na mutex/event po celu dobu behu - uvolnia sa ukoncenim procesu.
        private static Mutex? _mutex;
        private static EventWaitHandle? _showEvent;
        private static Thread? _listener;

        /// <summary>
        /// Ziska prava na beh jedinej instancie.
        /// Ak uz instancia bezi, ziada ju o zobrazenie (show request) a ak sa mutex
        /// neuvolni pocas cakania, vrati false, aby sa tento proces ukoncil.
        /// </summary>
        /// <param name="args">Aktualne spustacie argumenty procesu.</param>
        /// <returns>True ak tento proces je jedina instancia a moze pokracovat; inak false.</returns>
        internal static bool TryAcquire(string[] args)
        {
            try
            {
                // With the skip argument the process always continues, whether or not the mutex
                // was obtained.
                if (ShouldSkipCheck(args))
                {
                    LogTools.AppendRawLog("SingleInstanceGuard: kontrola preskocena (debug alebo --allow-multi-instance).");
                    // Aj tak skusime ziskat mutex a pocuvame na show request.
                    TryTakeOwnership(HandoverWait);
                    StartShowListener();
                    return true;
                }

                // A zero timeout only tests the mutex and never blocks.
                if (TryTakeOwnership(TimeSpan.Zero))
                {
                    StartShowListener();
                    return true;
                }

                // Uz bezi ina instancia - vypytame jej zobrazenie.
                SignalShowWindow();

                // Cakanie na uvolnenie mutexu (napr. pri restarte predchadzajucej instancie).
                if (TryTakeOwnership(HandoverWait))
                {
                    LogTools.AppendRawLog("SingleInstanceGuard: mutex sa uvolnil pocas cakania (restart), pokracujem ako hlavna instancia.");
                    // This clears the show request the process itself just sent. Without it, its
                    // own new listener would restore the window immediately.
                    _showEvent?.Reset();
                    StartShowListener();
                    return true;
                }

                LogTools.AppendRawLog("SingleInstanceGuard: uz bezi ina instancia, ukoncujem tento proces.");
                return false;
            }
            catch (Exception ex)
            {
                // Fail-safe: akakolvek neocakavana chyba nesmie zabranit spusteniu aplikacie.
                LogTools.AppendRawLog("SingleInstanceGuard zlyhal, pokracujem bez kontroly: " + ex);
                return true;
            }
        }

        private static bool ShouldSkipCheck(string[] args)
        {
            // The argument must match exactly, ignoring case. Null args count as no skip.
            return args?.Any(a => string.Equals(a, SkipArgument, StringComparison.OrdinalIgnoreCase)) == true;
        }

        /// <summary>
        /// Urci, ci sa aplikacia ma po starte ukryt do tray (zostat iba v notification area).
        /// Plati pre argument -min a pre aktivaciu typu StartupTask.
        /// Beznym spustenim zo Start menu / plochy sa aplikacia naopak normalne zobrazi.
        /// </summary>
        /// <param name="args">Aktualne spustacie argumenty procesu.</param>
        /// <returns>True ak sa ma aplikacia spustit v tray.</returns>
        internal static bool ShouldStartMinimized(string[] args)
        {
            // 1) Explicitny argument -min.
            if (args?.Any(a => string.Equals(a, MinimizedArgument, StringComparison.OrdinalIgnoreCase))
                == true)
            {
                return true;
            }

            // 2) Aktivacia z autostartu (StartupTask).
            try
            {
                // Null activation args give a null kind, which is not treated as a startup task.
                ExtendedActivationKind? kind = AppInstance.GetCurrent().GetActivatedEventArgs()?.Kind;
                if (kind == ExtendedActivationKind.StartupTask)
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                LogTools.AppendRawLog("SingleInstanceGuard: typ aktivacie sa nepodarilo zistit: " + ex.Message);
            }

            return false;
        }

        private static bool TryTakeOwnership(TimeSpan wait)
        {
            // The mutex is created once, without initial ownership. Ownership comes only from
            // WaitOne and is never released explicitly.
            _mutex ??= new Mutex(false, MutexName);
            try
            {
                return _mutex.WaitOne(wait);
            }
            catch (AbandonedMutexException)
            {
                // Predchadzajuci vlastnik spadol bez uvolnenia - mutex aj tak patri nam.
                LogTools.AppendRawLog("SingleInstanceGuard: mutex bol opusteny predchadzajucim procesom, preberam ho.");
                return true;
            }
        }

        private static void SignalShowWindow()
        {
            try
            {
                EnsureShowEvent();
                _showEvent!.Set();
            }
            catch (Exception ex)
            {
                LogTools.AppendRawLog("SingleInstanceGuard: ziadost o zobrazenie okna sa nepodarilo poslat: " + ex);
            }
        }

        private static void EnsureShowEvent()
        {
            // With AutoReset, each Set wakes one waiter and clears itself, so several requests
            // sent before the wait collapse into one restore. If the named event already exists,
            // the existing one is opened.
            _showEvent ??= new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName);
        }

        private static void StartShowListener()
        {
            // Only one listener thread is ever started per process.
            if (_listener != null)
            {
                return;
            }

            EnsureShowEvent();
            _listener = new Thread(() =>
            {
                while (true)
                {
                    try
                    {
                        // The wait blocks a dedicated thread. The restore is marshalled to the UI
                        // thread because it touches the window.
                        _showEvent!.WaitOne();
                        MainThread.BeginInvokeOnMainThread(TrayIconHost.RestoreFromTray);
                    }
                    catch (Exception ex)
                    {
                        LogTools.AppendRawLog("SingleInstanceGuard: listener zlyhal: " + ex);
                        // Any exception ends the loop, and show requests that arrive afterwards
                        // are no longer handled.
                        break;
                    }
                }
            })
            {
                // As a background thread, the listener blocked in WaitOne does not keep the
                // process alive at exit.
                IsBackground = true,
                Name = "SingleInstanceShowListener"
            };
            _listener.Start();
        }
    }
}
