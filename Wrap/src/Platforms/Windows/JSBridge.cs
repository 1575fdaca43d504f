/*
 * Exposes a COM-visible object whose public methods script in a WebView2 page can call to reach
 * the app's view model or to broadcast messages. Every entry point first asks IsValidCall whether
 * the WebView's current source passes CustomWebViewHandler.IsTrustedOrigin. It then either calls
 * the view model, which the provider delegate supplies afresh on each access, or sends a message
 * through WeakReferenceMessenger.Default. Void methods are queued to the main thread by InvokeSafe
 * and return at once. SarahIsScannerReadData goes through InvokeFunctionSafe so it can return a
 * bool. Exceptions are logged and swallowed, so script callers never receive them.
 */
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Maui.ApplicationModel;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Runtime.InteropServices;
using System.Text.Json;
using Wrap.ViewModels;
using Wrap.Helpers;

namespace Wrap.Platforms.Windows
{
    /// <summary>
    /// Bridge medzi JS webview obsahom a Assembly aplikacie.
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDispatch)]
    [ComVisible(true)]
    public class JSBridge
    {
        /// <summary>
        /// Used as the log source for every warning written by this class.
        /// </summary>
        private const string TAG = nameof(JSBridge);

        /// <summary>
        /// Held weakly so the bridge does not keep the control alive by itself; once the control is
        /// collected, WebView yields null and IsValidCall rejects every call.
        /// </summary>
        private readonly WeakReference<WebView2> _webView;
        /// <summary>
        /// Invoked on each ViewModel access rather than cached, so the provider may return a
        /// different view model, or null, over the bridge's lifetime.
        /// </summary>
        private readonly Func<WebViewPageViewModel?> _viewModelProvider;

        private WebViewPageViewModel? ViewModel
        {
            get
            {
                try
                {
                    // Provider exceptions are logged and become null, so the null-conditional
                    // calls in the entry points simply do nothing.
                    return _viewModelProvider?.Invoke();
                }
                catch (Exception ex)
                {
                    LogTools.LogWarning(TAG, ex.ToString());
                    return null;
                }
            }
        }

        private WebView2? WebView
        {
            get
            {
                WebView2? target = null;
                // TryGetTarget leaves target null if the control was already collected.
                _webView?.TryGetTarget(out target);
                return target;
            }
        }

        /// <summary>
        /// Konstruktor s priamym ViewModel (statický zdroj)
        /// </summary>
        public JSBridge(WebView2 webView, WebViewPageViewModel viewModel) : this(webView, () => viewModel)
        {
        }

        /// <summary>
        /// Konstruktor s provider funkciou pre dynamicke ziskavanie ViewModel
        /// </summary>
        public JSBridge(WebView2 webView, Func<WebViewPageViewModel?> viewModelProvider)
        {
            // Only the WebView2 is wrapped weakly; the provider delegate, and any view model it
            // captures, is held strongly.
            _webView = new WeakReference<WebView2>(webView);
            _viewModelProvider = viewModelProvider;
        }

        #region COM Metody (volane z JS alebo z C#)

        /// <summary>
        /// Zatvorenie view
        /// </summary>
        [ComVisible(true)]
        public void CloseView()
        {
            // The origin check runs inside the queued lambda, so the source is read on the main
            // thread when the action executes, not when script made the call.
            InvokeSafe(() =>
            {
                if (!IsValidCall()) return;
                ViewModel?.CloseView(false);
            });
        }

        /// <summary>
        /// Zatvorenie popup modulu
        /// </summary>
        [ComVisible(true)]
        public void ClosePopup()
        {
            InvokeSafe(() =>
            {
                if (!IsValidCall()) return;
                // ClosePopup is a nullable delegate on the view model, so a missing view model or
                // an unset delegate both make this a no-op.
                ViewModel?.ClosePopup?.Invoke();
            });
        }

        /// <summary>
        /// Zakazanie refresh spracovania z podstrany.
        /// </summary>
        [ComVisible(true)]
        public void DisableRefresh()
        {
            InvokeSafe(() =>
            {
                if (!IsValidCall()) return;
                // The same SetRefreshView call serves both DisableRefresh and EnableRefresh; only
                // the flag differs.
                ViewModel?.SetRefreshView(false);
            });
        }

        /// <summary>
        /// Povolenie refresh spracovania z podstrany.
        /// </summary>
        [ComVisible(true)]
        public void EnableRefresh()
        {
            InvokeSafe(() =>
            {
                if (!IsValidCall()) return;
                ViewModel?.SetRefreshView(true);
            });
        }

        /// <summary>
        /// Odhlasenie uzivatela
        /// </summary>
        [ComVisible(true)]
        public void LogoutUser()
        {
            InvokeSafe(() =>
            {
                if (!IsValidCall()) return;
                ViewModel?.LogoutUser();
            });
        }

        /// <summary>
        /// Lock screen
        /// </summary>
        [ComVisible(true)]
        public void LockScreen()
        {
            InvokeSafe(() =>
            {
                if (!IsValidCall()) return;
                ViewModel?.LockScreen();
            });
        }

        /// <summary>
        /// Reset view - znovu vytvorenie
        /// </summary>
        [ComVisible(true)]
        public void ReloadView()
        {
            InvokeSafe(() =>
            {
                if (!IsValidCall()) return;
                ViewModel?.ReloadView();
            });
        }

        /// <summary>
        /// Execute sarah job
        /// </summary>
        [ComVisible(true)]
        public void SarahJobExecute(string data, string tag)
        {
            InvokeSafe(() =>
            {
                if (!IsValidCall()) return;
                // data and tag are forwarded unchanged; no checks on their content happen here.
                ViewModel?.SarahJobExecute(data, tag);
            });
        }

        /// <summary>
        /// Posle spravu do main okna
        /// </summary>
        [ComVisible(true)]
        public void SendDataToMain(string tag, string dataStr1, string dataStr2)
        {
            InvokeSafe(() =>
            {
                if (!IsValidCall()) return;
                // Recipients registered for WebExecuteJSInMain get the three strings in a tuple in
                // the order tag, dataStr1, dataStr2; with no recipients the send has no effect.
                WeakReferenceMessenger.Default.Send(new WebExecuteJSInMain(new Tuple<string, string, string>(tag, dataStr1, dataStr2)));
            });
        }

        /// <summary>
        /// Posle spravu do tabu
        /// </summary>
        [ComVisible(true)]
        public void SendDataToTab(string tag, string dataStr1, string dataStr2)
        {
            InvokeSafe(() =>
            {
                if (!IsValidCall()) return;
                // Same packing as SendDataToMain, but the WebExecuteJSInTab type routes it only to
                // recipients of that message.
                WeakReferenceMessenger.Default.Send(new WebExecuteJSInTab(new Tuple<string, string, string>(tag, dataStr1, dataStr2)));
            });
        }

        /// <summary>
        /// Posle spravu do main okna
        /// </summary>
        [ComVisible(true)]
        public void SendDataToMainEval(string dataEval)
        {
            InvokeSafe(() =>
            {
                if (!IsValidCall()) return;
                // The script text is wrapped unchanged in a one-element tuple.
                WeakReferenceMessenger.Default.Send(new WebExecuteJSInMainEval(new Tuple<string>(dataEval)));
            });
        }

        /// <summary>
        /// Posle spravu do tabu
        /// </summary>
        [ComVisible(true)]
        public void SendDataToTabEval(string dataEval)
        {
            InvokeSafe(() =>
            {
                if (!IsValidCall()) return;
                WeakReferenceMessenger.Default.Send(new WebExecuteJSInTabEval(new Tuple<string>(dataEval)));
            });
        }

        /// <summary>
        /// Posle spravu do tabu po uspesnom nacitani (po navigacii komponent)
        /// </summary>
        [ComVisible(true)]
        public void SendDataToTabAfterLoadEval(string dataEval)
        {
            InvokeSafe(() =>
            {
                if (!IsValidCall()) return;
                // Differs from SendDataToTabEval only in the message type, which lets recipients
                // defer it until a load finishes.
                WeakReferenceMessenger.Default.Send(new WebExecuteJSInTabAfterLoadEval(new Tuple<string>(dataEval)));
            });
        }

        /// <summary>
        /// Sarah scanner read data
        /// </summary>
        [ComVisible(true)]
        public void SarahScannerReadData()
        {
            InvokeSafe(() =>
            {
                if (!IsValidCall()) return;
                ViewModel?.SarahScannerReadData();
            });
        }

        /// <summary>
        /// Sarah is scanner read data
        /// </summary>
        [ComVisible(true)]
        public bool SarahIsScannerReadData()
        {
            // This entry point must hand a value back to script, so it cannot use the
            // fire-and-forget InvokeSafe.
            return InvokeFunctionSafe(() =>
            {
                if (!IsValidCall()) return false;
                // A missing view model reports false.
                return ViewModel?.SarahIsScannerReadData() ?? false;
            });
        }

        #endregion

        #region Pomocne metody

        /// <summary>
        /// Bezpecne vykonanie akcie na hlavnom vlakne
        /// </summary>
        [ComVisible(false)]
        private void InvokeSafe(Action action)
        {
            try
            {
                // BeginInvokeOnMainThread only queues the work and returns, so exceptions from
                // action reach only the inner catch. The outer catch covers a failure to schedule.
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    try
                    {
                        action();
                    }
                    catch (Exception ex)
                    {
                        LogTools.LogWarning(TAG, ex.ToString());
                    }
                });
            }
            catch (Exception ex)
            {
                LogTools.LogWarning(TAG, ex.ToString());
            }
        }

        /// <summary>
        /// Bezpecne vykonanie funkcie na hlavnom vlakne s navratovou hodnotou
        /// </summary>
        [ComVisible(false)]
        private bool InvokeFunctionSafe(Func<bool> func)
        {
            try
            {
                // Already on the main thread, func runs directly with no marshalling.
                if (MainThread.IsMainThread)
                {
                    return func();
                }
                // Off the main thread, the view model's InvokeFunction is asked to run func.
                // Without a view model the result is false and func never runs.
                return ViewModel?.InvokeFunction(func) ?? false;
            }
            catch (Exception ex)
            {
                LogTools.LogWarning(TAG, ex.ToString());
                // Any exception, from func or from marshalling, becomes false for the script
                // caller.
                return false;
            }
        }

        /// <summary>
        /// Kontrola, ze volanie prichadza s nasho webview
        /// </summary>
        [ComVisible(false)]
        private bool IsValidCall()
        {
            // An absent or collected WebView2 skips the check and falls through to false.
            if (WebView is { } wb)
            {
                try
                {
                    string? source = null;
                    try
                    {
                        // CoreWebView2.Source gives the URI of the top-level document currently
                        // loaded, so it is preferred.
                        source = wb.CoreWebView2?.Source;
                    }
                    catch (Exception)
                    {
                        // CoreWebView2 moze byt nedostupny - fallback na wb.Source
                    }

                    // Falls back to the control's Source property when CoreWebView2 is null, its
                    // access threw, or it gave an empty string.
                    if (string.IsNullOrEmpty(source))
                    {
                        source = wb.Source?.ToString();
                    }

                    // The decision is left entirely to CustomWebViewHandler.IsTrustedOrigin; a
                    // source that is still null is passed to it as is.
                    return CustomWebViewHandler.IsTrustedOrigin(source);
                }
                catch (Exception)
                {
                    // ignorujeme - fail-safe
                }
            }
            // Reached when there is no control or the check threw, so any failure denies the call.
            return false;
        }
        #endregion
    }
}
