/*
 * Hosts the app's web content in a WebView2 control on Windows and connects page script to a
 * native JSBridge object. ConnectHandler starts an asynchronous initialization that configures the
 * core, hooks diagnostic and permission events, and registers the bridge both as a host object and
 * as a web-message target. Only after that does the handler mark the core ready and navigate,
 * either to a URL stored earlier by NavigateWhenReady or to a blank marker page. Page calls arrive
 * as JSON web messages that are checked against IsTrustedOrigin before being dispatched to the
 * bridge. DisconnectHandler clears this state so a later connection starts from scratch.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json.Linq;
using WinRT;
using Wrap.Helpers;
using Wrap.ViewModels;

namespace Wrap.Platforms.Windows;

/// <summary>
/// Replaces the platform view with a WebView2 and adds bridge registration, deferred navigation and
/// origin checks on top of the standard MAUI WebView handler.
/// </summary>
public class CustomWebViewHandler : Microsoft.Maui.Handlers.WebViewHandler
{
    private const string TAG = "CustomWebViewHandler";

    // Android pouziva AddJavascriptInterface(bridgeObj, "AppBridge"), ktore vystavuje globalny js objekt 'AppBridge'.
    // Na Windowse je to 'window.chrome.webview.hostObjects.AppBridge'.
    private const string BridgeName = "AppBridge";
    /// <summary>
    /// Set only after every registration step succeeds, so a thrown step leaves it false; cleared
    /// again on disconnect.
    /// </summary>
    private bool _bridgeRegistered;
    /// <summary>
    /// The instance actually exposed to script, read back from the ref argument of
    /// AddHostObjectToScript; message dispatch does nothing while it is null.
    /// </summary>
    private JSBridge _bridge;

    // Navigate spusteny pred dokoncenim CoreWebView2 initu (EnsureCoreWebView2Async) by sa stratil.
    // Preto sa URL len ulozi (NavigateWhenReady) a naviguje az po registracii bridge.
    private volatile bool _coreReady;
    /// <summary>
    /// Holds only the most recent URL requested before the core was ready; a second early call
    /// replaces the first.
    /// </summary>
    private string _pendingNavigateUrl;
    // Prazdna stranka, ktorou sa core len inicializuje, ak nie je ulozena ziadna odlozena URL.
    private const string InitMarkerHtml = "<html><body style=\"background:#fafafa\"></body></html>";

    // Alias skript pre 'window.AppBridge' - ekvivalent Android 'AppSys':
    //   window.AppBridge.closeView / ...PascalCase  - fire-and-forget volania (void) cez web message
    //   window.AppBridge.sarahIsScannerReadData     - SYNCHRONNY QUERY nad sync hostObjects proxy
    //                                                 (JS property-get metody na sync.AppBridge VYKONA
    //                                                 metodu a vrati jej navratovu hodnotu = bool)
    //   window.AppBridge.hostObject / platform='windows'
    private const string BridgeAliasScript = @"(function () {
    try {
        if (!window.chrome || !window.chrome.webview) { return; }

        //sync host proxy - pouziva sa LEN na synchronne citanie (property-get metodu vykona a vrati vysledok)
        var hostObjects = window.chrome.webview.hostObjects;
        var host = hostObjects && hostObjects.sync ? hostObjects.sync.AppBridge : null;

        // mapovanie JS nazov (rovnaky ako Android [Export]) -> .NET nazov metody (void, bez navratovej hodnoty)
        var map = {
            closeView: 'CloseView',
            closePopup: 'ClosePopup',
            disableRefresh: 'DisableRefresh',
            enableRefresh: 'EnableRefresh',
            logoutUser: 'LogoutUser',
            lockScreen: 'LockScreen',
            reloadView: 'ReloadView',
            sarahJobExecute: 'SarahJobExecute',
            sendDataToMain: 'SendDataToMain',
            sendDataToTab: 'SendDataToTab',
            sendDataToMainEval: 'SendDataToMainEval',
            sendDataToTabEval: 'SendDataToTabEval',
            sendDataToTabAfterloadEval: 'SendDataToTabAfterLoadEval',
            sarahScannerReadData: 'SarahScannerReadData'
        };

        var api = {};
        Object.keys(map).forEach(function (jsName) {
            var netName = map[jsName];
            var fn = function () {
                window.chrome.webview.postMessage({
                    type: 'AppBridge',
                    method: netName,
                    args: Array.prototype.slice.call(arguments)
                });
            };
            api[jsName] = fn;
            //aj PascalCase varianta, ak by ju niekto volal priamo
            api[netName] = fn;
        });

        //synchronna navratova hodnota - property-get na sync proxy metodu vykona a vrati bool
        var isScannerFn = function () {
            try { return host ? !!host['SarahIsScannerReadData'] : false; }
            catch (e) { console.error('AppBridge sarahIsScannerReadData failed', e); return false; }
        };
        api.sarahIsScannerReadData = isScannerFn;
        api.SarahIsScannerReadData = isScannerFn;

        api.hostObject = host;
        api.platform = 'windows';

        window.AppBridge = api;
    }
    catch (e) {
        console.error('AppBridge init failed', e);
    }
})();";

    /// <summary>
    /// Null when the virtual view is not a WebViewHybrid or has no view model, so every caller uses
    /// null-conditional access.
    /// </summary>
    private WebViewPageViewModel? WebViewModel => (this.VirtualView as WebViewHybrid)?.ViewModel;

    // Ak core este neexistuje (EnsureCoreWebView2Async nedobehol), URL sa ulozi a naviguje sa
    // po dokonceni init + bridge registracie. Inak priama navigacia.
    public void NavigateWhenReady(string url) {
        // CoreWebView2 is null until EnsureCoreWebView2Async completes, so both conditions must
        // hold before navigating directly.
        var core = (this.PlatformView as WebView2)?.CoreWebView2;
        if (_coreReady && core != null) {
            // Only the part before the first '?' is logged, so query parameters stay out of the
            // log.
            LogTools.LogInfo(TAG, $"Navigacia (core ready): {url.Split('?')[0] ?? url}");
            core.Navigate(url);
        } else {
            LogTools.LogInfo(TAG, $"Core nie je pripraveny - URL odlozena: {url.Split('?')[0] ?? url}");
            // InitializeWebViewAsync reads and clears this field once _coreReady is set, then
            // navigates to it.
            _pendingNavigateUrl = url;
        }
    }

    protected override object CreatePlatformView() => new WebView2();

    protected override void ConnectHandler(object nativeView)
    {
        // Base setup runs first so VirtualView and PlatformView are in place before the async
        // initialization reads them.
        base.ConnectHandler(nativeView);

        if (nativeView is not null)
        {
            // The returned task is not awaited, so ConnectHandler returns before the core exists;
            // exceptions are caught and logged inside the method.
            InitializeWebViewAsync((WebView2)nativeView);
        }
    }

    protected override void DisconnectHandler(object platformView)
    {
        // Each cleanup step sits in its own try block so that a failure in one still lets the
        // field reset and base.DisconnectHandler run.
        try
        {
            // Odstrani bridge z WebView pri DisconnectHandler (MAUI Handler lifecycle).
            (platformView as WebView2)?.CoreWebView2?.RemoveHostObjectFromScript(BridgeName);
        }
        catch (Exception ex)
        {
            LogTools.LogWarning(TAG, ex.ToString());
        }
        // Resetting these lets a later ConnectHandler register the bridge again and restart the
        // deferred-navigation logic.
        _bridgeRegistered = false;
        _bridge = null;
        _coreReady = false;
        _pendingNavigateUrl = null;
        try
        {
            (this.VirtualView as WebViewHybrid)?.Cleanup();
        }
        catch (Exception ex)
        {
            LogTools.LogWarning(TAG, ex.ToString());
        }
        base.DisconnectHandler(platformView);
    }

    private async Task InitializeWebViewAsync(WebView2 nativeView)
    {
        try
        {
            // Creates the browser core; nothing below may touch CoreWebView2 until this completes.
            await nativeView.EnsureCoreWebView2Async();
            var core = nativeView.CoreWebView2;
            if (core is not null) {

                core.Settings.IsScriptEnabled = true;
                core.Settings.AreDefaultContextMenusEnabled = true;
                core.Settings.AreDevToolsEnabled = true;

                // Web messages musia byt zapnute, inak CoreWebMessageReceived nedostane volania z AppBridge.
                core.Settings.IsWebMessageEnabled = true;
                // Appends a token to the default user agent so server-side code can recognise
                // requests coming from this app.
                core.Settings.UserAgent = core.Settings.UserAgent + " posmobile";

                // Diagnostika: logovanie navigacie, zlyhanej navigacie a padu web procesu.
                core.NavigationStarting += CoreNavigationStarting;
                // Both handlers only log, and only failures produce output in the completion
                // handler.
                core.NavigationCompleted += CoreNavigationCompleted;
                core.ProcessFailed += CoreProcessFailed;

                // Web UI (navigator.mediaDevices.getUserMedia z JS) potrebuje kameru; WebView2 default ju odmieta.
                // Povolime kameru LEN pre vlastnu domenu / localhost - nie pre cudze URL.
                core.PermissionRequested += CorePermissionRequested;

                // window.open / target=_blank sa otvori v popup web view stranky.
                core.NewWindowRequested += CoreNewWindowRequested;

                // Registration is awaited before _coreReady is set, so the first page load already
                // has the host object and the document-created alias script.
                await RegisterBridgeAsync(nativeView, core);

                // Ensures a WebContent folder exists under the app's local data folder; the path
                // is not used elsewhere in this method.
                var targetFolder = Path.Combine(global::Windows.Storage.ApplicationData.Current.LocalFolder.Path, "WebContent");

                if (!Directory.Exists(targetFolder))
                {
                    Directory.CreateDirectory(targetFolder);
                }

                // Core je pripraveny + bridge registrovany - ak bola medzitym ulozena odlozena URL,
                // naviguje sa teraz, inak sa len inicializuje core (InitMarkerHtml).
                _coreReady = true;
                // The pending URL is copied and cleared before navigating, so it is flushed
                // exactly once.
                var deferredUrl = _pendingNavigateUrl;
                _pendingNavigateUrl = null;

                if (deferredUrl != null)
                {
                    LogTools.LogInfo(TAG, $"Core pripraveny - flush odlozenej URL: {deferredUrl.Split('?')[0] ?? deferredUrl}");
                    core.Navigate(deferredUrl);
                }
                else
                {
                    // With no stored URL the core still loads a page, which triggers the
                    // document-created script and DOMContentLoaded.
                    core.NavigateToString(InitMarkerHtml);
                }
            }
        }
        catch (Exception ex)
        {
            // Any failure, including in registration or folder creation, is only logged;
            // _coreReady then stays false and later NavigateWhenReady calls keep being deferred.
            LogTools.LogWarning(TAG, $"WebView2 initialization failed: {ex}");
        }
    }

    private async Task RegisterBridgeAsync(WebView2 nativeView, CoreWebView2 core)
    {
        // Guards against adding the host object, the message handler and the alias script a second
        // time.
        if (_bridgeRegistered)
        {
            return;
        }

        try
        {
            // The view-model lookup holds the handler only weakly, so the bridge stored in the web
            // view does not keep the handler alive; it returns null once the handler is collected.
            var handlerRef = new WeakReference<CustomWebViewHandler>(this);
            object? coreObject = new JSBridge(nativeView, () =>
            {
                handlerRef.TryGetTarget(out var handler);
                return handler?.WebViewModel;
            });
            // Exposes the object to script as hostObjects.AppBridge; the sync proxy in the alias
            // script relies on this for sarahIsScannerReadData.
            core.As<ICoreWebView2Interop>().AddHostObjectToScript(BridgeName, ref coreObject);
            _bridge = (JSBridge)coreObject;

            // Volania z JS prichadzaju ako JSON {"type":"AppBridge","method":...,"args":[...]}.
            core.WebMessageReceived += CoreWebMessageReceived;

            // window.AppBridge objekt s camelCase metodami + synchronnym sarahIsScannerReadData
            // cez sync hostObjects proxy.
            await core.AddScriptToExecuteOnDocumentCreatedAsync(BridgeAliasScript);
            // A second delivery path: DOMContentLoaded runs the alias script again for pages where
            // the document-created script did not run.
            core.DOMContentLoaded += CoreDOMContentLoaded;

            _bridgeRegistered = true;
        }
        catch (Exception ex)
        {
            LogTools.LogWarning(TAG, $"Error adding JSBridge: {ex}");
        }
    }

    private void CoreWebMessageReceived(CoreWebView2 sender, CoreWebView2WebMessageReceivedEventArgs args)
    {
        try
        {
            // Copied to a local so the whole dispatch uses one reference even if DisconnectHandler
            // clears the field meanwhile.
            var bridge = _bridge;
            // Messages from any page whose source URL fails IsTrustedOrigin are dropped silently,
            // before any parsing.
            if (bridge is null || !IsTrustedOrigin(args.Source)) {
                return;
            }
            // Throws when the message is not a JSON object; the catch below logs it and nothing is
            // dispatched.
            var root = JObject.Parse(args.WebMessageAsJson);

            if ((string?)root["type"] != BridgeName) {
                return;
            }

            var method = (string?)root["method"];
            var jsArgs = root["args"] as JArray;

            // Reads argument i as a string, giving an empty string when args is missing, too short
            // or holds null; for args ["a"], S(0) is "a" and S(1) is "".
            string S(int i) => (jsArgs is not null && jsArgs.Count > i ? (string?)jsArgs[i] : null) ?? string.Empty;

            // The cases match the PascalCase names the alias script posts; a name not listed here
            // only produces a warning.
            switch (method) {
                case "CloseView": bridge.CloseView(); break;
                case "ClosePopup": bridge.ClosePopup(); break;
                case "DisableRefresh": bridge.DisableRefresh(); break;
                case "EnableRefresh": bridge.EnableRefresh(); break;
                case "LogoutUser": bridge.LogoutUser(); break;
                case "LockScreen": bridge.LockScreen(); break;
                case "ReloadView": bridge.ReloadView(); break;
                case "SarahJobExecute": bridge.SarahJobExecute(S(0), S(1)); break;
                case "SendDataToMain": bridge.SendDataToMain(S(0), S(1), S(2)); break;
                case "SendDataToTab": bridge.SendDataToTab(S(0), S(1), S(2)); break;
                case "SendDataToMainEval": bridge.SendDataToMainEval(S(0)); break;
                case "SendDataToTabEval": bridge.SendDataToTabEval(S(0)); break;
                case "SendDataToTabAfterLoadEval": bridge.SendDataToTabAfterLoadEval(S(0)); break;
                case "SarahScannerReadData": bridge.SarahScannerReadData(); break;
                default:
                    LogTools.LogWarning(TAG, $"AppBridge WebMessage: neznama metoda '{method}'");
                    break;
            }
        }
        catch (Exception ex)
        {
            LogTools.LogWarning(TAG, $"AppBridge WebMessage spracovanie zlyhalo: {ex}");
        }
    }

    private void CorePermissionRequested(CoreWebView2 sender, CoreWebView2PermissionRequestedEventArgs args)
    {
        try
        {
            // Other permission kinds are left unhandled, so WebView2's default behaviour applies
            // to them.
            if (args.PermissionKind != CoreWebView2PermissionKind.Camera) {
                return;
            }
            bool trusted = IsTrustedOrigin(args.Uri);
            args.State = trusted ? CoreWebView2PermissionState.Allow : CoreWebView2PermissionState.Deny;
            // Handling the request ourselves means the user is never asked; the decision rests on
            // the origin check alone.
            args.Handled = true; // potlaci natívny WebView2 dialog
            LogTools.LogInfo(TAG, $"WebView2 kamera pre {args.Uri?.Split('?')[0]}: {args.State}");
        }
        catch (Exception ex)
        {
            LogTools.LogWarning(TAG, $"WebView2 PermissionRequested zlyhal: {ex}");
        }
    }

    // Povolenie iba pre vlastnu domenu / localhost. Nie pre cudze host-y. JSBridge kontroluje volania tym istym pravidlom.
    internal static bool IsTrustedOrigin(string? uri)
    {
        // Null or empty input, and anything new Uri rejects, both return false.
        if (string.IsNullOrEmpty(uri)) {
            return false;
        }
        try
        {
            var parsed = new Uri(uri);
            var host = parsed.Host;
            var parts = host.Split('.');
            // Keeps the last two host labels, e.g. "app.shop.test" gives "shop.test"; a
            // single-label host such as "localhost" is used as is.
            var baseDomain = parts.Length > 1 ? parts[^2] + "." + parts[^1] : host; // domena druhej urovne
            // The && binds before ||, so the scheme must be https for the fixed domain while
            // "localhost" passes on any scheme or port.
            return parsed.Scheme == Uri.UriSchemeHttps && baseDomain == "lorvito.com" || host == "localhost";
        }
        catch (Exception)
        {
            return false;
        }
    }

    private void CoreNewWindowRequested(CoreWebView2 sender, CoreWebView2NewWindowRequestedEventArgs args)
    {
        // Marking it handled stops WebView2 from opening its own window; if there is no view model
        // or OpenPopup is null, nothing opens at all.
        args.Handled = true;
        WebViewModel?.OpenPopup?.Invoke(args.Uri);
    }

    private void CoreNavigationStarting(CoreWebView2 sender, CoreWebView2NavigationStartingEventArgs args)
    {
        try
        {
            LogTools.LogInfo(TAG, $"WebView2 navigacia na: {args.Uri?.Split('?')[0]}");
        }
        catch (Exception ex)
        {
            LogTools.LogWarning(TAG, ex.ToString());
        }
    }

    private void CoreNavigationCompleted(CoreWebView2 sender, CoreWebView2NavigationCompletedEventArgs args)
    {
        try
        {
            if (!args.IsSuccess)
            {
                LogTools.LogWarning(TAG, $"WebView2 navigacia ZLYHALA: {args.WebErrorStatus}, HTTP {args.HttpStatusCode}, url={sender?.Source}");
            }
        }
        catch (Exception ex)
        {
            LogTools.LogWarning(TAG, ex.ToString());
        }
    }

    private void CoreProcessFailed(CoreWebView2 sender, CoreWebView2ProcessFailedEventArgs args)
    {
        try
        {
            // Logs the failure kind, reason, exit code and current page; the handler does not
            // recreate the process or reload.
            LogTools.LogWarning(TAG, $"WebView2 proces zlyhal: {args.ProcessFailedKind}, reason={args.Reason}, exitCode={args.ExitCode}, url={sender?.Source}");
        }
        catch (Exception ex)
        {
            LogTools.LogWarning(TAG, ex.ToString());
        }
    }

    private void CoreDOMContentLoaded(CoreWebView2 sender, CoreWebView2DOMContentLoadedEventArgs args)
    {
        try
        {
            // Alias skript sa spusti znova aj pre stranku, pri ktorej document-created skript nezbehol.
            sender.ExecuteScriptAsync(BridgeAliasScript);
        }
        catch (Exception e)
        {
            LogTools.LogWarning(TAG, e.ToString());
        }
    }
}
