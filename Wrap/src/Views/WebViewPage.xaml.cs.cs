/*
 * Hosts a main web view and a popup web view shown in an overlay. It turns their navigation events
 * into loading, offline and refresh flags on the view model. It also forwards device and app
 * messages into page JavaScript. The constructor creates the view model, hooks its navigate,
 * refresh and popup callbacks, and subscribes to the web view events. A navigation request that
 * arrives before the main view has a nonzero size is parked and replayed from Loaded or
 * SizeChanged. Message handlers registered in OnAppearing and removed in OnDisappearing build
 * JavaScript calls and evaluate them on the main thread in the view picked by a target code of 0,
 * 1 or 2.
 */
using System.Text.Json;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Galviren.Devices.PayTerm;
using Wrap.Models;

using Wrap.Helpers;
using Wrap.Platforms.Windows;

using Wrap.Services;

using Wrap.ViewModels;

namespace Wrap.Views
{
    public partial class WebViewPage : BaseContentPage
    {
        /// <summary>
        /// Yields null if BindingContext holds another type, and most members below then throw
        /// NullReferenceException because they dereference Model without a check.
        /// </summary>
        WebViewPageViewModel Model => BindingContext as WebViewPageViewModel;
        /// <summary>
        /// This is the main view's root page, which the back button compares against. It is set
        /// from the first successful main load and replaced on later loads for as long as it still
        /// contains "/api/".
        /// </summary>
        private string UrlRoot;
        private const string TAG = "WebViewPage";
        /// <summary>
        /// URL odlozena do navigacie, ak sa WebView este nepripravil na nacitanie
        /// (na Windowse je Width/Height 0 vtedy, ked startovna stranka jeste nezabrala plochu okna).
        /// </summary>
        private string? _pendingNavigateUrl;

        public WebViewPage()
        {
            InitializeComponent();

            // This must run before the following lines, because Model reads BindingContext and the
            // subscriptions below would otherwise dereference null.
            BindingContext = new WebViewPageViewModel();
            Model.AfterNavigate += Model_AfterNavigate;
            Model.NavigateBrowserTo += Model_NavigateBrowserTo;
            this.Model.RefreshDataModel = () =>
            {
                ReloadBrowser();
            };
            this.Model.ClosePopup = () =>
            {
                ClosePopup();
            };
            this.Model.OpenPopup = url => OpenInPopup(url);
            PopupWebView.Navigating += (s, e) => OnStartLoadingUrlPopup(e.Url);
            PopupWebView.Navigated += (s, e) =>
            {
                // OnClosePopup clears the popup by loading about:blank. Ignoring that load keeps
                // closing from reading a title or running queued scripts for target 2.
                if (string.IsNullOrEmpty(e.Url) || e.Url.Equals("about:blank", StringComparison.OrdinalIgnoreCase)) return;
                // Cancelled popup navigations are dropped. Any other failure goes to
                // OnReceivedErrorPopup, which also closes the popup.
                if (e.Result == WebNavigationResult.Success) OnFinishedLoadingUrlPopup(e.Url);
                else if (e.Result != WebNavigationResult.Cancel) OnReceivedErrorPopup(e.Url, e.Result.ToString(), null);
            };

            // Readiness needs IsLoaded and a nonzero size, which can arrive in either order.
            // Listening to both events lets whichever comes last release the parked URL.
            MainWebView.Loaded += (s, e) => TryNavigatePending("Loaded");
            MainWebView.SizeChanged += (s, e) => TryNavigatePending("SizeChanged");

            MainWebView.Navigating += (s, e) =>
            {
                OnStartLoadingUrlMain(e.Url);
            };
            MainWebView.Navigated += (s, e) =>
            {
                if (e.Result == WebNavigationResult.Success)
                {                    
                    // A blank main page only clears the loading flag, leaving UrlRoot, Model.Url
                    // and queued scripts untouched.
                    if (string.IsNullOrEmpty(e.Url) ||e.Url.Equals("about:blank", StringComparison.OrdinalIgnoreCase))
                    {
                       Model.IsLoading = false;
                        return;
                    }
                    OnFinishedLoadingUrlMain(e.Url); 
                }
                else if(e.Result == WebNavigationResult.Cancel)
                {
                }
                else
                {
                    OnReceivedErrorMain(e.Url, e.Result.ToString(), null);
                }
            };

        }

        private void ClosePopup()
        {
            // The visibility guard keeps OnClosePopup from resetting the popup and restoring the
            // saved refresh flag when no popup is open.
            if (PopupOverlay.IsVisible)
            {
                OnClosePopup(this, EventArgs.Empty);
            }
        }

        private void UpdateUISize()
        {

        }

        private void OnMainDisplayInfoChanged(object sender, DisplayInfoChangedEventArgs e)
        {
            UpdateUISize();
        }

        private void OnRenderProcessGoneMain(bool arg1, string? arg2)
        {
            // The renderer arguments are not inspected. Losing the main renderer closes the whole
            // view without logout.
            RunOnMainThreadAsync(() => Model.CloseView(false), "OnRenderProcessGoneMain");
        }

        private void OnRenderProcessGonePopup(bool arg1, string? arg2)
        {
            RunOnMainThreadAsync(() => OnClosePopup(this, null), "OnRenderProcessGonePopup");
        }

        private void OnReceivedErrorMain(string? arg1, string? arg2, int? arg3)
        {
            // Any failed main load switches the view model to offline mode with refresh enabled,
            // and starts its StartWebAvailable routine.
            RunOnMainThreadAsync(() =>
            {
                Model.IsOffline = true;
                Model.IsEnabledRefresh = true;
                Model.StartWebAvailable();
            }, "OnReceivedErrorMain");
        }

        private void OnReceivedErrorPopup(string? arg1, string? arg2, int? arg3)
        {
            // This is the same offline handling as the main view, plus closing the popup, so the
            // user returns to the main page.
            RunOnMainThreadAsync(() =>
            {
                Model.IsOffline = true;
                Model.IsEnabledRefresh = true;
                Model.StartWebAvailable();
                OnClosePopup(this, null);
            }, "OnReceivedErrorPopup");
        }

        /// <summary>
        /// Returns true when WebUrl opened the URI itself as mailto or phone, blocking on the async
        /// result. new Uri throws UriFormatException for a relative or malformed string.
        /// </summary>
        private bool OnOnverrideUrlLoadingMain(string arg)
        {
              var uri = new Uri(arg);
              var r = WebUrl.OpenIfUriIsMailtoOrPhoneNumber(uri).GetAwaiter().GetResult();
              if (r)
              {
                  return true;
              }
            return false;
        }
        private bool OnOnverrideUrlLoadingPopup(string arg)
        {
            var uri = new Uri(arg);
            var r = WebUrl.OpenIfUriIsMailtoOrPhoneNumber(uri).GetAwaiter().GetResult();
            if (r)
            {
                return true;
            }
            return false;
        }

        private void OnStartLoadingUrlMain(string obj)
        {
            // IsLoading is marshalled to the main thread, while IsEnabledRefresh is written on
            // whichever thread raised Navigating.
            RunOnMainThreadAsync(() => Model.IsLoading = true, "OnStartLoadingUrlMain");
            IsEnabledRefresh = true;
        }

        private void OnFinishedLoadingUrlMain(string url)
        {
            RunOnMainThreadAsync(() => Model.IsLoading = false, "OnFinishedLoadingUrlMain");           

            if (string.IsNullOrEmpty(UrlRoot) || UrlRoot.Contains("/api/"))
            {
                if (!string.IsNullOrEmpty(url) && !url.Equals("about:blank"))
                {
                    UrlRoot = url;
                }
            }

            // Model.Url is the current main address that GetCurrentMainUrl and OnBackButtonPressed
            // read.
            this.Model.Url = url;

            RunOnMainThreadAsync(() =>
            {
                SoftInputModeHelper.ApplyForWebUrl(url);
            }, "OnFinishedLoadingUrlMain");

            // Scripts queued for target 1 are dispatched before the page's extFinishedLoadingUrl()
            // hook.
            ExtJsExecuteAfterLoad(1);
            ExtJsExecute("extFinishedLoadingUrl", webViewExecute: 1);
        }

        private void OnStartLoadingUrlPopup(string obj)
        {
            RunOnMainThreadAsync(() => Model.IsLoadingTab = true, "OnStartLoadingUrlPopup");
            IsEnabledRefresh = true;
        }

        private void OnFinishedLoadingUrlPopup(string? url)
        {
            // The popup title label takes document.title when it is non-empty. The finally block
            // clears IsLoadingTab even if reading the title throws.
            RunOnMainThreadAsync(async () =>
            {
                try
                {
                    var title = await PopupWebView.EvaluateJavaScriptAsync("document.title");
                    if (!String.IsNullOrEmpty(title))
                    {
                        PopupTitleLabel.Text =title;
                    }
                }
                finally
                {
                    IsLoadingTab = false;
                }

                ExtJsExecuteAfterLoad(2);
                ExtJsExecute("extFinishedLoadingUrl", webViewExecute: 2);

            }, "OnFinishedLoadingUrlPopup");

            // These lines run immediately on the calling thread, not inside the dispatched block,
            // so refresh is disabled before the title is read.
            IsEnabledRefresh = false;
            PopupOverlay.IsEnabled = true;
            PopupTitleLabel.IsEnabled = true;
        }


        /// <summary>
        /// This is a queue of (target view code, script) pairs. ExtJsAfterLoadEval fills it, and
        /// ExtJsExecuteAfterLoad drains the entries of one view after that view finishes a load.
        /// </summary>
        List<Tuple<int, string>> jsAfterLoadEval = new List<Tuple<int, string>>();







        private void ExtJsExecuteAfterLoad(int nativeWebView)
        {
            if (jsAfterLoadEval.Count > 0)
            {
                foreach (var item in jsAfterLoadEval)
                {
                    // Kontrola či je to nativewewView
                    if(item.Item1 == nativeWebView)
                    {
                        ExtJsExecuteEval(item.Item2, item.Item1);
                    }
                }
                // Matching entries are removed after the loop, because removing them inside
                // foreach would throw InvalidOperationException. Entries for the other view stay
                // queued.
                jsAfterLoadEval.RemoveAll(t => t.Item1 == nativeWebView);
            }
        }

        private void Model_NavigateBrowserTo(object sender, string url)
        {
            // The readiness check runs on the UI thread. A newer request overwrites a parked URL,
            // so only the latest one is replayed.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                if (!IsMainWebViewReady)
                {
                    LogTools.LogInfo(TAG, $"WebView nie je pripraveny - navigacia odlozena (loaded={MainWebView.IsLoaded}, w={MainWebView.Width}, h={MainWebView.Height})");
                    _pendingNavigateUrl = url;
                    return;
                }
                NavigateMainWebView(url);
            });
        }

        private bool IsMainWebViewReady =>
            MainWebView.IsLoaded && MainWebView.Width > 0 && MainWebView.Height > 0;

        private void TryNavigatePending(string trigger)
        {
            // This cheap exit matters because SizeChanged fires on every resize.
            if (_pendingNavigateUrl is null)
                return;

            LogTools.LogInfo(TAG, $"WebView pending nav ({trigger}): loaded={MainWebView.IsLoaded}, w={MainWebView.Width}, h={MainWebView.Height}");
            if (!IsMainWebViewReady)
                return;

            // The field is cleared before navigating, so further SizeChanged events do not
            // navigate again.
            var url = _pendingNavigateUrl;
            _pendingNavigateUrl = null;
            NavigateMainWebView(url);
        }

        private void NavigateMainWebView(string url)
        {
            LogTools.LogInfo(TAG, $"WebView navigate (w={MainWebView.Width}, h={MainWebView.Height}): {url.Split('?')[0]}");

            // Na Windowse pouzivame custom handler - navigaciu spravi az ked je WebView pripraveny
            if (MainWebView.Handler is CustomWebViewHandler customHandler)
            {
                customHandler.NavigateWhenReady(url);
                return;
            }

            // Ostatne platformy: reset Source vynuti navigaciu
            LogTools.LogWarning(TAG, "WebView navigate: custom handler nenajdeny, fallback cez Source");
            // Assigning null first makes the next assignment a real change even when the URL
            // equals the current Source, which forces navigation.
            MainWebView.Source = null;
            MainWebView.Source = new Uri(url);
        }

        public void ReloadBrowser()
        {
            // The popup is closed first, so the restored refresh flag and the cleared popup are in
            // place before the main page reloads.
            ClosePopup();
           
            MainWebView.Reload();
        }



        #region > Public methods <

        /// <summary>
        /// Reports whether the popup overlay is currently shown.
        /// </summary>
        public bool IsLayoutChildVisible()
        {
            return PopupOverlay.IsVisible;
        }

        public void CloseView(bool logout = false)
        {

            if (Model != null)
            {
                Model.CloseView(logout);
            }
        }
        #endregion

        #region > Events <

        private void Model_AfterNavigate(object sender, INavigationParameters parameters)
        {
          
        }


        public void OnNavigating(object sender, WebNavigatingEventArgs e)
        {
            Model.IsLoading = true;
        }
        private void OnBack(object sender, EventArgs args)
        {
                MainWebView.GoBack();
        }

        protected override bool OnBackButtonPressed()
        {
            if (PopupOverlay.IsVisible)
            {
                OnClosePopup(this, EventArgs.Empty);

                return true;
            }
            else if(GetCurrentMainUrl()!=null && GetCurrentMainUrl()!=UrlRoot)
            {
                MainWebView.GoBack();
                return true;
            }

            return base.OnBackButtonPressed();
        }

        /// <summary>
        /// Each registration is keyed to this page and removed in OnDisappearing.
        /// WeakReferenceMessenger throws InvalidOperationException if the same recipient registers
        /// the same message type twice. Target code 0, which the device messages use, means the
        /// popup if it is visible, otherwise the main view.
        /// </summary>
        protected override void OnAppearing()
        {
            SoftInputModeHelper.ApplyForWebUrl(Model?.Url);
            DeviceDisplay.MainDisplayInfoChanged += OnMainDisplayInfoChanged;
            UpdateUISize();

            WeakReferenceMessenger.Default.Register<NfcDataMessage>(this, (r, m) =>
            {
                ExtJsExecute("extNfcReader", m.Value);
            });
            WeakReferenceMessenger.Default.Register<UrlLoadMessage>(this, (r, m) =>
            {
                LoadPage(m.Value);
            });


            WeakReferenceMessenger.Default.Register<ScannerDataMessage> (this, (r, m) =>
            {
                ExtJsExecute("extScannerReader", m.Value);
            });
            WeakReferenceMessenger.Default.Register<ScaleDataMessage>(this, (r, m) =>
            {
                ExtJsExecute("extScaleData", m.Value);
            });
            WeakReferenceMessenger.Default.Register<SarahProgressMessage>(this, (r, m) =>
            {
                ExtJsExecute("extSarahProgress", m.Value);
            });
            WeakReferenceMessenger.Default.Register<SarahJobAnswerMessage>(this, (r, m) =>
            {
                ExtJsExecute("extSarahJob", m.Value);
            });
            WeakReferenceMessenger.Default.Register<SarahJobStateMessage>(this, (r, m) =>
            {
                ExtJsExecute("extSarahJobState", m.Value);
            });


            // Explicit codes pin the target: 1 is always the main view and 2 is always the popup,
            // whatever the overlay state.
            WeakReferenceMessenger.Default.Register<WebExecuteJSInMain>(this, (r, m) =>
            {
                ExtJsExecute("extDataToMain", m.Value,1);
            });
            WeakReferenceMessenger.Default.Register<WebExecuteJSInTab>(this, (r, m) =>
            {
                ExtJsExecute("extDataToTab", m.Value, 2);
            });
            WeakReferenceMessenger.Default.Register<WebExecuteJSInMainEval>(this, (r, m) =>
            {
                ExtJsExecuteEval(m.Value.Item1,1);
            });
            WeakReferenceMessenger.Default.Register<WebExecuteJSInTabEval>(this, (r, m) =>
            {
                ExtJsExecuteEval(m.Value.Item1,2);
            });
            // This script is not run now. It waits in jsAfterLoadEval until the popup finishes its
            // next successful load.
            WeakReferenceMessenger.Default.Register<WebExecuteJSInTabAfterLoadEval>(this, (r, m) =>
            {
                ExtJsAfterLoadEval(m.Value.Item1,2);
            });
            base.OnAppearing();
        }
        protected override void OnDisappearing()
        {
            // This undoes what OnAppearing set up, so a hidden page neither receives messages nor
            // runs scripts from them.
            SoftInputModeHelper.RestorePrevious();
            DeviceDisplay.MainDisplayInfoChanged -= OnMainDisplayInfoChanged;
 
            if (Model != null)
            {
                Model.AfterNavigate -= Model_AfterNavigate;
            }
            WeakReferenceMessenger.Default.Unregister<NfcDataMessage>(this);
            WeakReferenceMessenger.Default.Unregister<UrlLoadMessage>(this);

            WeakReferenceMessenger.Default.Unregister<ScannerDataMessage>(this);
            WeakReferenceMessenger.Default.Unregister<ScaleDataMessage>(this);
            WeakReferenceMessenger.Default.Unregister<SarahProgressMessage>(this);
            WeakReferenceMessenger.Default.Unregister<SarahJobAnswerMessage>(this);
            WeakReferenceMessenger.Default.Unregister<SarahJobStateMessage>(this);

            WeakReferenceMessenger.Default.Unregister<WebExecuteJSInMain>(this);
            WeakReferenceMessenger.Default.Unregister<WebExecuteJSInTab>(this);

            WeakReferenceMessenger.Default.Unregister<WebExecuteJSInMainEval>(this);
            WeakReferenceMessenger.Default.Unregister<WebExecuteJSInTabEval>(this);
            WeakReferenceMessenger.Default.Unregister<WebExecuteJSInTabAfterLoadEval>(this);

            base.OnDisappearing();
        }



        public void OnNavigated(object sender, WebNavigatedEventArgs e)
        {
            // Uses the same UrlRoot rule as OnFinishedLoadingUrlMain, but takes e.Url as given,
            // with no blank check.
            if (string.IsNullOrEmpty(UrlRoot) || UrlRoot.Contains("/api/"))
            {
                UrlRoot = e.Url;
            }

            Model.IsLoading = false;
        }


        private void OpenInPopup(string url)
        {
            // The current refresh flag is saved into memIsEnabledRefresh before being disabled,
            // and OnClosePopup restores it.
            base.Dispatcher.Dispatch(() =>
            {
                PopupWebView.Source = url;
                PopupOverlay.IsVisible = true;
                memIsEnabledRefresh = IsEnabledRefresh;
                IsEnabledRefresh = false;
            });

        }

        /// <summary>
        /// This holds the refresh flag saved while a popup is open, and defaults to true before any
        /// popup has opened.
        /// </summary>
        bool memIsEnabledRefresh = true;
        private void OnClosePopup(object sender, EventArgs e)
        {
            PopupOverlay.IsVisible = false;
            // Loading about:blank clears the popup content. The popup Navigated handler ignores
            // this load, and the title resets to the resource text.
            PopupWebView.Source = "about:blank";
            PopupTitleLabel.Text = Properties.AppResources.WebViewLoadingPopUpBrowser;
            IsEnabledRefresh = memIsEnabledRefresh;
        }

        private void OpenInSamePopup(string url)
        {
            // Changes the popup page without showing the overlay or touching the saved refresh
            // flag.
            base.Dispatcher.Dispatch(() =>
            {
                PopupWebView.Source = url;
            });
        }

        private void OnPopupBackClicked(object sender, EventArgs e)
        {
            if (PopupWebView.CanGoBack)
            {
                PopupWebView.GoBack();
            }
        }

        private void OnPopupForwardClicked(object sender, EventArgs e)
        {
            if (PopupWebView.CanGoForward)
            {
                PopupWebView.GoForward();
            }
        }

       
        #endregion

        #region > Properties <

       

        /// <summary>
        /// These properties forward straight to the view model. Setting them here has the same
        /// effect as setting Model, and they throw if Model is null.
        /// </summary>
        public bool IsLoadingTab
        {
            get
            {
                return Model.IsLoadingTab;
            }
            set
            {
                Model.IsLoadingTab = value;
            }
        }

        public bool IsLoading
        {
            get
            {
                return Model.IsLoading;
            }
            set
            {
                Model.IsLoading = value;
            }
        }


        public bool IsOffline
        {
            get
            {
                return Model.IsOffline;

            }
            set
            {
                Model.IsOffline = value;

            }
        }

        public bool IsEnabledRefresh
        {
            get
            {
                return Model.IsEnabledRefresh;
            }
            set
            {
               Model.IsEnabledRefresh = value;
            }
        }

        #endregion

        #region > Command <
        private void ReloadBrowserClicked(object sender, EventArgs e)
        {
            // RefreshDataModel is set in the constructor to ReloadBrowser. The null-conditional
            // skips the call when no view model is bound.
            Model?.RefreshDataModel();
        }
        private void backOfflineButton_Clicked(object sender, EventArgs e)
        {
            CloseView();
        }
        #endregion

        #region > Method <
        public void StartWebAvailable()
        {
            Model.StartWebAvailable();
        }
        private void LoadPage(string url)
        {
            // The page loads into whichever view the user is looking at. The string converts
            // implicitly to a URL web view source.
            if (PopupOverlay.IsVisible)
            {
                PopupWebView.Source = url;
            }
            else
            {
                MainWebView.Source = url;
            }
        }
        #endregion

        #region > EXT.JS <

        private void ExtJsAfterLoadEval(string jsScript, int webViewExecute)
        {
            jsAfterLoadEval.Add(new Tuple<int, string>(webViewExecute, jsScript));
        }

        private void ExtJsExecute(string method, Tuple<int, string> data1, int webViewExecute = 0)
        {
            // Numbers are inserted raw and strings are JSON-quoted. For example, (3, "a\"b") with
            // method extScaleData becomes extScaleData(3,"a\"b");.
            ExecuteJavascriptInWebView($"{method}({data1.Item1},{JsString(data1.Item2)});", method, webViewExecute);
        }

        private void ExtJsExecute(string method, Tuple<string, string> data1, int webViewExecute = 0)
        {
            ExecuteJavascriptInWebView($"{method}({JsString(data1.Item1)},{JsString(data1.Item2)});", method, webViewExecute);
        }

        private void ExtJsExecute(string method, Tuple<string, string, string> data1, int webViewExecute = 0)
        {
            ExecuteJavascriptInWebView($"{method}({JsString(data1.Item1)},{JsString(data1.Item2)},{JsString(data1.Item3)});", method, webViewExecute);
        }

        private void ExtJsExecute(string method, Tuple<string, int, string> data1, int webViewExecute = 0)
        {
            ExecuteJavascriptInWebView($"{method}({JsString(data1.Item1)},{data1.Item2},{JsString(data1.Item3)});", method, webViewExecute);
        }

        private void ExtJsExecuteEval(string dataEval, int webViewExecute = 0)
        {
            // The script is passed through unchanged, and failures are logged under the tag
            // "Eval".
            ExecuteJavascriptInWebView($"{dataEval}", "Eval", webViewExecute);
        }

        private void ExtJsExecute(string method, string data1 = null, int webViewExecute = 0)
        {
            // A null payload produces a call with no arguments, such as extFinishedLoadingUrl().
            // Any other string is passed as one quoted argument.
            if (data1 == null)
            {
                ExecuteJavascriptInWebView($"{method}();", method, webViewExecute);
            }
            else
            {
                ExecuteJavascriptInWebView($"{method}({JsString(data1)});", method, webViewExecute);
            }
        }

        private static string JsString(string value)
        {
            // JsonSerializer produces a double-quoted literal with quotes, backslashes and control
            // characters escaped, so the page receives the exact text. A null value is sent as an
            // empty string, not as JS null.
            return JsonSerializer.Serialize(value ?? string.Empty);
        }

        private void ExecuteJavascriptInWebView(string JSCode, string TagCode, int webViewExecute)
        {
            // Code 2 selects the popup. Code 0 selects the popup when the overlay is visible. Any
            // other value, including 1, selects the main view. The choice is made before dispatch,
            // on the calling thread.
            var webView=(webViewExecute == 0 && PopupOverlay.IsVisible) || webViewExecute == 2 ? PopupWebView : MainWebView;
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                try
                {
                    await webView.EvaluateJavaScriptAsync(JSCode);
                }
                catch (Exception ex)
                {
                    // Script errors are logged with the view, tag and URL and are not rethrown, so
                    // a failing page function cannot crash a message handler.
                    LogTools.LogWarning(TAG, "Javascript in " + (webView == PopupWebView?"Tab":"Main") + " webview crash " + TagCode + " url:" + webView.Url + " ex:" + ex.ToString(), ex);
                }
            });
        }
       

        #endregion



        /// <summary>
        /// Returns null when no view model is bound, and OnBackButtonPressed then skips its history
        /// step.
        /// </summary>
        internal string? GetCurrentMainUrl() => Model?.Url;

    }
}
