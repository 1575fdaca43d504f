/*
 * Puts an icon in the Windows notification area through Shell_NotifyIcon and subclasses the main
 * window's native handle, so that minimizing hides the window instead of sending it to the
 * taskbar. Initialize stores the MAUI window and its HWND; AddIcon, RemoveIcon, HideToTray,
 * RestoreFromTray and the context menu all rely on those fields. Icon clicks come back as the
 * private WM_TRAYICON message to WindowSubclassProc, which either restores the window or shows a
 * menu whose Exit item passes the request to AppExitGuard on the main thread. MarkExitRequested
 * sets a flag that stops minimize from being turned into a hide, and removes the icon.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Wrap.Helpers;

namespace Wrap.Platforms.Windows
{
    /// <summary>
    /// Ikonka v systray (notification area) pri spodnom pravom rohu obrazovky.
    /// Klik na ikonku okno obnovi, pri beznom spusteni sa aplikacia zobrazi normalne.
    ///
    /// Pozn.: tray je zlozena priamo nad Win32 API (Shell_NotifyIcon + window subclass
    /// na zachytenie minimalizacie).
    /// </summary>
    internal static class TrayIconHost
    {
        /// <summary>
        /// Used as the {Tag} value in every log message of this class.
        /// </summary>
        private const string TAG = nameof(TrayIconHost);

        // --- Win32 konstanty ---
        private const int WM_APP = 0x8000;
        /// <summary>
        /// Equals 0x8001. Values from WM_APP up are free for the application, so the shell can send
        /// icon events to _hwnd under this ID without clashing with system messages.
        /// </summary>
        private const int WM_TRAYICON = WM_APP + 1;      // notifikacia z ikonky (vlastna sprava)
        private const int WM_SYSCOMMAND = 0x0112;
        private const int WM_LBUTTONUP = 0x0202;
        private const int WM_LBUTTONDBLCLK = 0x0203;
        private const int WM_RBUTTONUP = 0x0205;
        private const int WM_SIZE = 0x0005;
        /// <summary>
        /// WM_SYSCOMMAND puts this command in wParam, and the system may use its low four bits, so
        /// it is compared after masking with 0xFFF0.
        /// </summary>
        private const int SC_MINIMIZE = 0xF020;
        /// <summary>
        /// The wParam value of WM_SIZE when the window was minimized, which also covers minimizing
        /// that does not arrive as SC_MINIMIZE.
        /// </summary>
        private const int SIZE_MINIMIZED = 1;

        private const int NIM_ADD = 0;
        private const int NIM_MODIFY = 1;
        private const int NIM_DELETE = 2;
        /// <summary>
        /// Bits that tell Shell_NotifyIcon which NOTIFYICONDATA fields are filled; AddIcon combines
        /// all three into 0x7.
        /// </summary>
        private const int NIF_MESSAGE = 0x1;
        private const int NIF_ICON = 0x2;
        private const int NIF_TIP = 0x4;

        private const uint MF_STRING = 0x0;
        private const uint MF_SEPARATOR = 0x800;
        private const uint TPM_RIGHTBUTTON = 0x2;
        /// <summary>
        /// With TPM_RETURNCMD, TrackPopupMenuEx returns the chosen item ID instead of posting
        /// WM_COMMAND, so ShowContextMenu can switch on it directly.
        /// </summary>
        private const uint TPM_RETURNCMD = 0x100;

        /// <summary>
        /// Stock icon resource ID, passed as a pointer-sized value to LoadIcon together with a null
        /// instance handle.
        /// </summary>
        private const int IDI_APPLICATION = 32512;

        // ID poloziek kontextoveho menu
        private const uint CMD_SHOW = 1;
        /// <summary>
        /// Menu IDs are non-zero because TrackPopupMenuEx returns 0 when the menu is dismissed
        /// without a choice.
        /// </summary>
        private const uint CMD_EXIT = 2;

        /// <summary>
        /// SetWindowSubclass and RemoveWindowSubclass identify this subclass by the pair of
        /// callback and ID.
        /// </summary>
        private const uint SUBCLASS_ID = 0xB0FF;

        // --- Win32 struktury ---
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct NOTIFYICONDATA
        {
            /// <summary>
            /// Mirrors the native structure field by field; cbSize is set from Marshal.SizeOf so
            /// the shell knows which layout it received.
            /// </summary>
            public uint cbSize;
            public IntPtr hWnd;
            public uint uID;
            public uint uFlags;
            public uint uCallbackMessage;
            public IntPtr hIcon;
            /// <summary>
            /// The tooltip is marshalled into a fixed 128-character buffer, including the
            /// terminating null.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string szTip;
            public uint dwState;
            public uint dwStateMask;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string szInfo;
            public uint uTimeoutOrVersion;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string szInfoTitle;
            public uint dwInfoFlags;
            public Guid guidItem;
            public IntPtr hBalloonIcon;
        }

        /// <summary>
        /// Receives the cursor position in screen coordinates, where the context menu is opened.
        /// </summary>
        private struct POINT { public int X; public int Y; }

        /// <summary>
        /// Matches the native subclass callback signature, so the delegate can be passed to
        /// SetWindowSubclass.
        /// </summary>
        private delegate IntPtr SubclassProc(IntPtr hWnd, uint uMsg, IntPtr wParam, IntPtr lParam,
            uint uIdSubclass, IntPtr dwRefData);

        // --- Win32 importy ---
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern bool Shell_NotifyIcon(int dwMessage, ref NOTIFYICONDATA lpData);

        /// <summary>
        /// SetWindowSubclass and RemoveWindowSubclass come from comctl32 and install or remove a
        /// callback ahead of the window's own procedure.
        /// </summary>
        [DllImport("comctl32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SetWindowSubclass(IntPtr hWnd, SubclassProc pfnSubclass, uint uIdSubclass, IntPtr dwRefData);

        [DllImport("comctl32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool RemoveWindowSubclass(IntPtr hWnd, SubclassProc pfnSubclass, uint uIdSubclass);

        [DllImport("comctl32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr DefSubclassProc(IntPtr hWnd, uint uMsg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr CreatePopupMenu();

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool DestroyMenu(IntPtr hMenu);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool AppendMenu(IntPtr hMenu, uint uFlags, uint uIDNewItem, string lpNewItem);

        [DllImport("user32.dll")]
        private static extern uint TrackPopupMenuEx(IntPtr hMenu, uint uFlags, int x, int y,
            IntPtr hWnd, IntPtr lptpm);

        [DllImport("user32.dll")]
        private static extern bool GetCursorPos(out POINT lpPoint);

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern IntPtr LoadIcon(IntPtr hInstance, IntPtr lpIconName);

        [DllImport("user32.dll")]
        private static extern bool DestroyIcon(IntPtr hIcon);

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern uint ExtractIconEx(string lpszFile, int nIconIndex,
            out IntPtr phiconLarge, out IntPtr phiconSmall, uint nIcons);

        // --- Stav ---
        private static SubclassProc? _subclassProc;   // drzat na GC (WndProc delegate)
        /// <summary>
        /// Native handle of the main window: the icon owner, the subclass target and the target of
        /// SetForegroundWindow.
        /// </summary>
        private static IntPtr _hwnd;
        private static IntPtr _hIcon;
        /// <summary>
        /// True when the stock system icon is in use; RemoveIcon must not pass it to DestroyIcon.
        /// </summary>
        private static bool _iconIsShared;
        /// <summary>
        /// Guards against adding the icon twice and against deleting an icon that was never added.
        /// </summary>
        private static bool _iconAdded;
        private static Microsoft.Maui.Controls.Window? _window;

        /// <summary>True ak je okno aktualne schovane v tray.</summary>
        internal static bool IsHidden { get; private set; }

        /// <summary>True ak bolo vyziadane ukoncenie aplikacie.</summary>
        internal static bool ExitRequested { get; private set; }

        /// <summary>
        /// Inicializuje tray ikonku a subclasuje window pre zachytenie minimalizacie.
        /// </summary>
        /// <param name="window">Hlavne window aplikacie.</param>
        /// <param name="startHidden">True ak sa ma aplikacia spustit rovno v tray.</param>
        internal static void Initialize(Microsoft.Maui.Controls.Window window, bool startHidden)
        {
            try
            {
                _window = window;
                // Throws if the window has no handler or platform view yet; the catch below only
                // logs it, and the tray is then not set up.
                _hwnd = WinRT.Interop.WindowNative.GetWindowHandle(window.Handler!.PlatformView!);

                // The same delegate instance is kept in a static field and passed to native code,
                // so the callback stays reachable for as long as the subclass is installed.
                _subclassProc = WindowSubclassProc;
                if (!SetWindowSubclass(_hwnd, _subclassProc, SUBCLASS_ID, IntPtr.Zero))
                {
                    LogTools.Log?.LogWarning("{Tag}: SetWindowSubclass zlyhal, minimalizacia a tray klik nebudu fungovat", TAG);
                }

                // The icon is still added if subclassing failed, but its clicks will then never
                // reach WindowSubclassProc.
                AddIcon();

                if (startHidden)
                {
                    HideToTray();
                }
            }
            catch (Exception ex)
            {
                LogTools.Log?.LogError(ex, "{Tag}: inicializacia tray ikonky zlyhala", TAG);
            }
        }

        private static void AddIcon()
        {
            if (_iconAdded) return;

            // If the icon cannot be loaded at all, _hIcon is zero and the icon is added without an
            // image.
            _hIcon = LoadAppIcon();

            NOTIFYICONDATA nid = new NOTIFYICONDATA
            {
                cbSize = (uint)Marshal.SizeOf<NOTIFYICONDATA>(),
                hWnd = _hwnd,
                uID = 1,
                uFlags = NIF_MESSAGE | NIF_ICON | NIF_TIP,
                uCallbackMessage = (uint)WM_TRAYICON,
                hIcon = _hIcon,
                szTip = Properties.AppResources.TrayTooltip,
                szInfo = string.Empty,
                szInfoTitle = string.Empty
            };

            // If NIM_ADD fails, _iconAdded stays false, so a later call can try again and
            // RemoveIcon does nothing.
            _iconAdded = Shell_NotifyIcon(NIM_ADD, ref nid);
            if (!_iconAdded)
            {
                LogTools.Log?.LogWarning("{Tag}: Shell_NotifyIcon(NIM_ADD) zlyhal", TAG);
            }
        }

        private static IntPtr LoadAppIcon()
        {
            // Pokus o nacitanie ikonky z exe.
            try
            {
                string exePath = Environment.ProcessPath ?? string.Empty;
                if (!string.IsNullOrEmpty(exePath))
                {
                    IntPtr large, small;
                    // Asks for one icon at index 0 of the executable. The return value is the
                    // number of icons extracted, and each output handle may still be zero.
                    uint count = ExtractIconEx(exePath, 0, out large, out small, 1);
                    if (count > 0)
                    {
                        // The small icon suits the tray, so the large one is destroyed at once; if
                        // only the large one exists, it is used instead.
                        if (small != IntPtr.Zero)
                        {
                            if (large != IntPtr.Zero) DestroyIcon(large);
                            return small;
                        }
                        if (large != IntPtr.Zero) return large;
                    }
                }
            }
            catch (Exception ex)
            {
                // Ikonka je best-effort; fallback je systemova ikona.
                LogTools.Log?.LogWarning(ex, "{Tag}: ikonku z exe sa nepodarilo nacitat, pouzije sa systemova", TAG);
            }

            // Reached when the path is empty, nothing was extracted, or extraction threw.
            _iconIsShared = true;
            return LoadIcon(IntPtr.Zero, (IntPtr)IDI_APPLICATION);
        }

        /// <summary>
        /// Odstrani ikonku z tray. Vola sa pri skutocnom ukonceni aplikacie.
        /// </summary>
        internal static void RemoveIcon()
        {
            if (!_iconAdded) return;

            NOTIFYICONDATA nid = new NOTIFYICONDATA
            {
                cbSize = (uint)Marshal.SizeOf<NOTIFYICONDATA>(),
                hWnd = _hwnd,
                uID = 1,
                szTip = string.Empty,
                szInfo = string.Empty,
                szInfoTitle = string.Empty
            };
            // The icon is deleted by the same hWnd and uID pair it was added with; no flags are
            // needed for NIM_DELETE.
            Shell_NotifyIcon(NIM_DELETE, ref nid);
            _iconAdded = false;

            if (_hIcon != IntPtr.Zero && !_iconIsShared)
            {
                DestroyIcon(_hIcon);
            }
            // Cleared so that a later AddIcon loads a fresh handle.
            _hIcon = IntPtr.Zero;
        }

        /// <summary>
        /// Schova okno do tray (aplikacia dalej bezi).
        /// </summary>
        internal static void HideToTray()
        {
            try
            {
                AppWindow? appWindow = App.GetAppWindow(_window);
                // Without an AppWindow nothing changes, and IsHidden keeps its old value.
                if (appWindow == null) return;

                // Po obnove zostat v tom istom rezime (fullscreen / overlapped)
                _presenterBeforeHide = appWindow.Presenter.Kind;
                App.SaveWindowStateNow();

                // Minimalizovane okno sa pred schovanim obnovi.
                if (appWindow.Presenter is OverlappedPresenter ov
                    && ov.State == OverlappedPresenterState.Minimized)
                {
                    ov.Restore();
                }

                // IsHidden is set only after Hide succeeds; WindowSubclassProc reads it to ignore
                // WM_SIZE minimize while already hidden.
                appWindow.Hide();
                IsHidden = true;
                LogTools.Log?.LogInformation("{Tag}: okno schovane do trayu", TAG);
            }
            catch (Exception ex)
            {
                LogTools.Log?.LogError(ex, "{Tag}: schovanie do trayu zlyhalo", TAG);
            }
        }

        /// <summary>
        /// Obnovi okno z tray a dostane ho do popredia.
        /// </summary>
        internal static void RestoreFromTray()
        {
            try
            {
                AppWindow? appWindow = App.GetAppWindow(_window);
                if (appWindow == null) return;

                // _presenterBeforeHide decides whether the window goes back to full screen or gets
                // an overlapped Restore.
                appWindow.Show();

                // Zostan vo fullscreene ak bolo aktivne
                if (_presenterBeforeHide == AppWindowPresenterKind.FullScreen)
                {
                    appWindow.SetPresenter(AppWindowPresenterKind.FullScreen);
                }
                else
                    if (appWindow.Presenter is OverlappedPresenter ov)
                {
                    ov.Restore();
                }

                // Called even when the window was already visible, so a show request from a second
                // instance also brings the window to the front.
                SetForegroundWindow(_hwnd);
                IsHidden = false;
                LogTools.Log?.LogInformation("{Tag}: okno obnovene z trayu", TAG);
            }
            catch (Exception ex)
            {
                LogTools.Log?.LogError(ex, "{Tag}: obnova z trayu zlyhala", TAG);
            }
        }

        /// <summary>
        /// Runs for every message to the main window. Messages it handles return zero and skip
        /// default processing; all others, and any that throw, go to DefSubclassProc.
        /// </summary>
        private static IntPtr WindowSubclassProc(IntPtr hWnd, uint uMsg, IntPtr wParam, IntPtr lParam,
            uint uIdSubclass, IntPtr dwRefData)
        {
            // Celu obsluhu drzime v try/catch - ziadna chyba nesmie
            // preletiet cez hranicu natívneho volania.
            try
            {
                switch (uMsg)
                {
                    case WM_SYSCOMMAND:
                        // Example: wParam 0xF022 masked with 0xFFF0 gives 0xF020, which equals
                        // SC_MINIMIZE. Once exit is requested, minimizing works normally.
                        if ((wParam.ToInt64() & 0xFFF0) == SC_MINIMIZE && !ExitRequested)
                        {
                            HideToTray();
                            return IntPtr.Zero;     // skry sa do tray, nie na taskbar
                        }
                        break;

                    case WM_SIZE:
                        // Catches minimizing that did not arrive as SC_MINIMIZE. The IsHidden
                        // check keeps an already hidden window from being hidden again.
                        if (wParam.ToInt32() == SIZE_MINIMIZED && !ExitRequested && !IsHidden)
                        {
                            HideToTray();
                            return IntPtr.Zero;
                        }
                        break;

                    case WM_TRAYICON:
                        // With NOTIFYICONDATA version 0, the low word of lParam carries the mouse
                        // message. For example, 0x0202 is WM_LBUTTONUP and restores the window.
                        int msg = (int)(lParam.ToInt64() & 0xFFFF);
                        if (msg == WM_LBUTTONUP || msg == WM_LBUTTONDBLCLK)
                        {
                            RestoreFromTray();
                            return IntPtr.Zero;
                        }
                        else if (msg == WM_RBUTTONUP)
                        {
                            ShowContextMenu();
                            return IntPtr.Zero;
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                LogTools.Log?.LogError(ex, "{Tag}: chyba v spracovani okennej spravy {Msg}", TAG, uMsg);
            }

            // Unhandled messages, and messages whose handling threw, go on to the window's
            // original procedure.
            return DefSubclassProc(hWnd, uMsg, wParam, lParam);
        }

        private static void ShowContextMenu()
        {
            IntPtr hMenu = CreatePopupMenu();
            // If no menu could be created, a right-click does nothing.
            if (hMenu == IntPtr.Zero) return;

            try
            {
                AppendMenu(hMenu, MF_STRING, CMD_SHOW, Properties.AppResources.TrayShowWindow);
                AppendMenu(hMenu, MF_SEPARATOR, 0, string.Empty);
                AppendMenu(hMenu, MF_STRING, CMD_EXIT, Properties.AppResources.TrayExitApp);

                GetCursorPos(out POINT pt);
                // The owner window is made foreground before the menu opens; the shell documents
                // this as needed for the menu to close when the user clicks elsewhere.
                SetForegroundWindow(_hwnd);

                uint cmd = TrackPopupMenuEx(hMenu, TPM_RIGHTBUTTON | TPM_RETURNCMD,
                    pt.X, pt.Y, _hwnd, IntPtr.Zero);

                // A result of 0, meaning dismissed, matches no case and does nothing.
                switch (cmd)
                {
                    case CMD_SHOW:
                        RestoreFromTray();
                        break;
                    case CMD_EXIT:
                        RequestExit();
                        break;
                }
            }
            finally
            {
                // Runs in finally so the menu handle is released even if a handler throws.
                DestroyMenu(hMenu);
            }
        }

        private static void RequestExit()
        {
            // The window is shown first; the exit request is then posted to the main thread
            // instead of running inside the window message handler.
            RestoreFromTray();
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                try
                {
                    // Exceptions are caught here because an async lambda posted to the main thread
                    // has no caller to receive them.
                    await AppExitGuard.RequestExitFromTrayAsync();
                }
                catch (Exception ex)
                {
                    LogTools.Log?.LogError(ex, "{Tag}: ukoncenie z trayu zlyhalo", TAG);
                }
            });
        }

        /// <summary>
        /// Oznaci, ze beh sa blizi ku ukonceniu a odstrani tray ikonku,
        /// inak by zostala v systray az do ukoncenia procesu.
        /// </summary>
        internal static void MarkExitRequested()
        {
            // Set before the icon is removed, so from now on minimize messages go to default
            // processing instead of HideToTray.
            ExitRequested = true;
            RemoveIcon();
        }

        /// <summary>
        /// Starts as Overlapped, so a restore with no earlier hide takes the OverlappedPresenter
        /// Restore path.
        /// </summary>
        private static AppWindowPresenterKind _presenterBeforeHide = AppWindowPresenterKind.Overlapped;
    }
}
