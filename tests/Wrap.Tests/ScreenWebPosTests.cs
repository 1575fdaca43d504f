/*
 * Runs the web POS page in the live program against a local cloud server, one per test, because
 * xUnit builds a new instance of this class for every test and runs InitializeAsync and
 * DisposeAsync around it. InitializeAsync seeds the server's users.json, starts the server and
 * signs the seeded admin in through ILocalAuthService. It then lands on //HomePage. Each test
 * opens the sale page and drives it through the CoreWebView2 helpers below, which post AppBridge
 * messages, open windows and ask for permissions, and it polls the main thread with Until.
 * DisposeAsync signs out, drops the store, puts back the saved preferences and disposes the
 * server.
 */
using System.Net;
using System.Net.Sockets;
using Galviren;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using Wrap.Helpers;
using Wrap.Services;
using Wrap.ViewModels;
using Wrap.Views;
using Command = Galviren.Command;
using static Wrap.Tests.Loopback;

namespace Wrap.Tests;

/// <summary>
/// The web POS in the running program: a cloud store on the cloud stand-in (its own port and data folder), its user signed in
/// as the sign-in page does it; the web app is then opened from Home's sale tile or the menu's "Sale" and driven
/// as the page's script would (web messages {type:'AppBridge', method, args}, window.open).
/// </summary>
[Collection("Program")]
public sealed class ScreenWebPosTests : IClassFixture<SarahHostFixture>, IAsyncLifetime
{
    /// <summary>
    /// Serves as the store's appIdent, name, subdomain and e-mail domain, so each test works on a
    /// store no other test touches.
    /// </summary>
    private readonly string _store = "web" + Guid.NewGuid().ToString("N")[..8];
    /// <summary>
    /// Passed to the server as --data; InitializeAsync writes users.json here before the server
    /// starts.
    /// </summary>
    private readonly string _dataDir = Directory.CreateTempSubdirectory("cloud-web").FullName;
    private readonly int _port = FreePort();
    /// <summary>
    /// Set to null when a test stops the server, so DisposeAsync does not dispose it a second time.
    /// </summary>
    private WebApplication? _server;
    /// <summary>
    /// Holds the preference values from before the test, keyed by preference name; an empty string
    /// means the key was absent, and DisposeAsync then removes it instead of setting it.
    /// </summary>
    private readonly Dictionary<string, string> _saved = new();
    /// <summary>
    /// Holds the tenant that was active before sign-in, which DisposeAsync makes active again.
    /// </summary>
    private string _activeTenant = "";

    private IServiceProvider Services => ProgramStart.Services;
    private string Url => $"http://localhost:{_port}";

    public async Task InitializeAsync()
    {
        ProgramStart.Wait();
        // Seeds one store with one active admin, whose e-mail and password are the ones LoginUser
        // sends below.
        File.WriteAllText(Path.Combine(_dataDir, "users.json"), $$"""
            {"stores":[{"appIdent":"{{_store}}","name":"{{_store}}","venueName":"Bistro","legislative":"SK",
              "users":[{"guid":"u-{{_store}}","name":"Admin","email":"admin@{{_store}}.test","password":"secret","pin":"1234","active":true}]}]}
            """);
        // Started before the look-up below, because IsValidUrlAsync asks this server for the
        // store.
        await StartServerAsync();
        // Saved before Settings writes anything, so DisposeAsync can restore or remove these keys.
        foreach (var key in new[] { "artemisApiUrl", "serviceURL", "subDomain", "appIdent" })
            _saved[key] = Microsoft.Maui.Storage.Preferences.Get(key, "");
        var tenants = Services.GetRequiredService<ITenantContext>();
        _activeTenant = tenants.ActiveTenantId;
        // Set before the scope below resolves ILocalAuthService, so the look-up and the login go
        // to the local server.
        Settings.ArtemisApiUrl = Url;

        // the e-mail sign-in as SignInPageViewModel.LoginUser runs it: store look-up, login, the store made active,
        // the token kept, the user set; the old API's address (ServiceURL) and the store's subdomain saved
        using var scope = Services.CreateScope();
        var auth = scope.ServiceProvider.GetRequiredService<ILocalAuthService>();
        // The AppIdent this returns is the seeded "appIdent", which equals _store; that is why
        // DisposeAsync can remove the tenant by _store.
        var tenantId = (await auth.IsValidUrlAsync(_store)).AppIdent;
        var login = await auth.LoginUser($"admin@{_store}.test", "secret", true, tenantId, Settings.DeviceID);
        Settings.AppIdent = tenantId;
        // The tenant is registered as Cloud with the store name as its subdomain before it is made
        // active, in the order the sign-in page uses.
        tenants.AddOrUpdate(new TenantProfile { TenantId = tenantId, Type = TenantType.Cloud, Subdomain = _store });
        tenants.SetActive(tenantId);
        Assert.True(await auth.SetCredentialsToPreferences(login.UserCredentials.Guid, login.UserCredentials));
        Assert.True(await auth.SetUserByLoginUserCredentials(Services.GetRequiredService<IAuthPerson>(), login, true));
        Settings.Subdomain = _store;
        Settings.ServiceURL = Url;
        // Every test starts from Home, where the sale tile lives.
        await ProgramStart.OnMain(async () => { await Shell.Current.GoToAsync("//HomePage"); return 0; });
    }

    public async Task DisposeAsync()
    {
        // Leaves the signed-in screens before the user is cleared.
        await ProgramStart.OnMain(async () => { await Shell.Current.GoToAsync("//SignInPage"); return 0; });
        Services.GetRequiredService<IAuthPerson>().ClearUser();
        var tenants = Services.GetRequiredService<ITenantContext>();
        tenants.Remove(_store);
        tenants.SetActive(_activeTenant);
        foreach (var (key, value) in _saved)
        {
            // An empty saved value means the key did not exist before the test.
            if (value.Length == 0) Microsoft.Maui.Storage.Preferences.Remove(key);
            else Microsoft.Maui.Storage.Preferences.Set(key, value);
        }
        if (_server != null) await _server.DisposeAsync();
    }

    private async Task StartServerAsync()
    {
        // A new app is built on each start; after a stop, StartServerAsync reuses the same port
        // and data folder.
        _server = CloudServer.CloudServerApp.Build(["--urls", $"http://127.0.0.1:{_port}", "--data", _dataDir]);
        await _server.StartAsync();
    }

    /// <summary>
    /// Adapts a synchronous read to ProgramStart.OnMain, which takes a Task-returning function.
    /// </summary>
    private static Task<T> OnMain<T>(Func<T> f) => ProgramStart.OnMain(() => Task.FromResult(f()));

    /// <summary>
    /// SpinUntil calls the condition repeatedly, each call blocking until the main thread answers;
    /// if it is not true within ms (15 s by default), the assert fails with the message in what.
    /// </summary>
    private static void Until(Func<bool> condition, string what, int ms = 15000)
        => Assert.True(SpinWait.SpinUntil(() => OnMain(condition).GetAwaiter().GetResult(), ms), what);

    /// <summary>
    /// Throws instead of returning null, so a wrong page on top fails the test with a clear
    /// message.
    /// </summary>
    private static WebViewPage Page => OnMain(() => Shell.Current.CurrentPage).GetAwaiter().GetResult() as WebViewPage
        ?? throw new Xunit.Sdk.XunitException("the web page is not shown");

    private static WebViewPageViewModel Vm(WebViewPage page) => (WebViewPageViewModel)page.BindingContext;

    /// <summary>
    /// Reaches through the MAUI handler to the WinUI WebView2; pass "PopupWebView" to get the
    /// popup's view.
    /// </summary>
    private static CoreWebView2 Core(WebViewPage page, string name = "MainWebView")
        => ((WebView2)page.FindByName<WebViewHybrid>(name).Handler!.PlatformView!).CoreWebView2!;

    /// <summary>
    /// Post(page, "SendDataToMain", "t1", "a", "c") sends
    /// {"type":"AppBridge","method":"SendDataToMain","args":["t1","a","c"]} as if the page's script
    /// had posted it.
    /// </summary>
    private static void Post(WebViewPage page, string method, params string[] args)
        => Core(page).PostWebMessageFromPage(JsonConvert.SerializeObject(new { type = "AppBridge", method, args }));

    /// <summary>
    /// Searches every host UI line logged so far, not just the latest one.
    /// </summary>
    private static bool Shown(string text) => WindowsHost.HostUi.Shown.Any(l => l.Contains(text));

    /// <summary>Home's sale tile, as the user taps it: the web page opens and loads the web app once its view is ready.</summary>
    private async Task<WebViewPage> OpenSaleAsync()
    {
        await ProgramStart.OnMain(async () =>
        {
            await Shell.Current.GoToAsync("//HomePage");
            await ((HomePageViewModel)Shell.Current.CurrentPage.BindingContext).NavSaleCommand.ExecuteAsync(null);
            return 0;
        });
        var page = Page;
        // The sale command returns before the load finishes, so this waits for the view model's
        // Url to carry the token.
        Until(() => Vm(page).Url.StartsWith(Url + "/open?token="), "the web app loaded");
        return page;
    }

    [Fact]
    public async Task SaleTileOpensTheWebAppAndTheMenuSaleNavigatesTheOpenPageInPlace()
    {
        var page = await OpenSaleAsync();
        var vm = Vm(page);
        // The load address carries the POS return path, the menu flag and a language.
        Assert.Contains("&ReturnUrl=%2Fpos&myMenu=true&lang=", vm.Url);
        Assert.False(vm.IsOffline);
        Assert.False(vm.IsLoading);
        Assert.Equal(vm.Url, Core(page).Source);

        // the menu's "Sale" on the open page: the same page navigates again, nothing is pushed
        var depth = await OnMain(() => Shell.Current.Navigation.NavigationStack.Count);
        // Marks the log, so the checks below skip every line logged before this point.
        WindowsHost.HostUi.Log("-- menu sale");
        await ProgramStart.OnMain(async () => { await ((AppShell)Shell.Current).NavigateToMenuItemAsync("MnuItemSale"); return 0; });
        Until(() => WindowsHost.HostUi.Shown.SkipWhile(l => !l.Contains("-- menu sale")).Any(l => l.Contains("WebView2: navigate " + Url + "/open?token=")), "navigated in place");
        Assert.Same(page, Page);
        Assert.Equal(depth, await OnMain(() => Shell.Current.Navigation.NavigationStack.Count));
        // once loaded, the main view's page is told so: its function is called
        Until(() => WindowsHost.HostUi.Shown.SkipWhile(l => !l.Contains("-- menu sale")).Any(l => l.StartsWith("WebView2: script") && l.Contains("extFinishedLoadingUrl();")), "the page told the load finished");
    }

    [Fact]
    public async Task AFailedLoadMarksThePageOfflineAndItReloadsWhenTheApiAnswersAgain()
    {
        // The server is stopped before the page opens, so the first load fails.
        await _server!.StopAsync();
        await _server.DisposeAsync();
        _server = null;
        await ProgramStart.OnMain(async () =>
        {
            await Shell.Current.GoToAsync("//HomePage");
            await ((HomePageViewModel)Shell.Current.CurrentPage.BindingContext).NavSaleCommand.ExecuteAsync(null);
            return 0;
        });
        var page = Page;
        var vm = Vm(page);
        Until(() => vm.IsOffline, "offline after the failed load");
        // Refresh stays available while the page is offline.
        Assert.True(vm.IsEnabledRefresh);

        // the manual refresh while the server is still down leaves the page offline
        WindowsHost.HostUi.Log("-- refresh");
        await OnMain(() => { vm.RefreshBrowserCommand.Execute(null); return 0; });
        Until(() => WindowsHost.HostUi.Shown.SkipWhile(l => !l.Contains("-- refresh")).Any(l => l.Contains("WebView2: navigate " + Url + "/open")), "refreshed");
        Until(() => vm.IsOffline, "still offline");

        // CheckApiAvailable polls the API; when it answers the page reloads the web app
        await StartServerAsync();
        // Allows 20 s, longer than the default, to cover the polling interval plus the reload.
        Until(() => !vm.IsOffline && vm.Url.StartsWith(Url + "/open?token="), "reloaded when the API answered", 20000);
    }

    [Fact]
    public async Task BridgeCallsPostedByThePageReachThePageAndSarah()
    {
        var page = await OpenSaleAsync();
        var vm = Vm(page);

        Post(page, "DisableRefresh");
        Until(() => !vm.IsEnabledRefresh, "disableRefresh");
        Post(page, "EnableRefresh");
        Until(() => vm.IsEnabledRefresh, "enableRefresh");
        Post(page, "LockScreen");
        Post(page, "SarahScannerReadData");
        // Reads the host object registered under "AppBridge" directly, after the posted calls.
        Assert.False(((Wrap.Platforms.Windows.JSBridge)Core(page).HostObjects["AppBridge"]).SarahIsScannerReadData());

        // data for the main page and the tab come back to the page as scripts through the messenger
        Post(page, "SendDataToMain", "t1", "a", "c");
        // Each argument shows up as a JSON string literal in the script run on the main view.
        Until(() => Shown("extDataToMain(\"t1\",\"a\",\"c\")"), "sendDataToMain");
        Post(page, "SendDataToMainEval", "mainEval()");
        Until(() => Shown("mainEval()"), "sendDataToMainEval");
        Post(page, "SendDataToTab", "t2", "x", "y");
        Until(() => Shown("extDataToTab(\"t2\",\"x\",\"y\")"), "sendDataToTab");
        Post(page, "SendDataToTabEval", "tabEval()");
        Until(() => Shown("tabEval()"), "sendDataToTabEval");

        // a Sarah job runs on the configured device and its answer is handed to the page
        var job = JsonConvert.SerializeObject(new SarahJob
        {
            TaskGuid = Guid.NewGuid().ToString(), CommandName = "SendXml", JobData = new JobData { Command = Command.OpenDrawer, DeviceCode = "bill1" }
        });
        // "job7" is the caller's id; the answer comes back as the first argument of extSarahJob.
        Post(page, "SarahJobExecute", job, "job7");
        Until(() => Shown("extSarahJob(\"job7\""), "the job's answer in the page", 20000);
        // Checks the newest extSarahJob line, so output from an earlier job cannot match.
        Assert.Contains("ServerAnswer", WindowsHost.HostUi.Shown.Last(l => l.Contains("extSarahJob(")));

        // reloadView loads the page again; closeView goes back home
        WindowsHost.HostUi.Log("-- reload");
        Post(page, "ReloadView");
        Until(() => WindowsHost.HostUi.Shown.SkipWhile(l => !l.Contains("-- reload")).Any(l => l.Contains("WebView2: navigate " + Url + "/open")), "reloadView");
        Post(page, "CloseView");
        // Polled on the main thread, because CloseView navigates there.
        Until(() => Shell.Current.CurrentPage is HomePage, "closeView");
    }

    [Fact]
    public async Task LogoutUserFromThePageSignsTheUserOutAndClosesToSignIn()
    {
        var page = await OpenSaleAsync();
        var person = Services.GetRequiredService<IAuthPerson>();
        Post(page, "LogoutUser");
        // Checked by location, because the page shown there may not be a SignInPage yet.
        Until(() => Shell.Current.CurrentState.Location.OriginalString.StartsWith("//SignInPage"), "closed to the sign-in page");
        Assert.False(person.IsPersonLogin);
        // Signing out also clears the saved always-login user.
        Assert.Equal("", Settings.AlwaysLoginUserGuid);
    }

    [Fact]
    public async Task CallsFromAnUntrustedOriginAreRefused()
    {
        Settings.ServiceURL = $"http://127.0.0.1:{_port}";
        await ProgramStart.OnMain(async () =>
        {
            await Shell.Current.GoToAsync("//HomePage");
            await ((HomePageViewModel)Shell.Current.CurrentPage.BindingContext).NavSaleCommand.ExecuteAsync(null);
            return 0;
        });
        var page = Page;
        Until(() => Vm(page).Url.StartsWith($"http://127.0.0.1:{_port}/open"), "loaded from 127.0.0.1");
        Post(page, "DisableRefresh");
        Post(page, "CloseView");
        // There is nothing to poll for, since a refused call changes nothing, so the test waits a
        // fixed time and then checks that nothing happened.
        await Task.Delay(500);
        Assert.Same(page, Page);
        Assert.True(await OnMain(() => Vm(page).IsEnabledRefresh));
    }

    [Fact]
    public async Task HostObjectCallsFromTheSameNameUnderAnotherTopLevelDomainAreRefused()
    {
        var page = await OpenSaleAsync();
        var bridge = (Wrap.Platforms.Windows.JSBridge)Core(page).HostObjects["AppBridge"];
        // Navigates to another host and then calls the host object directly; the refresh flag must
        // stay on.
        await OnMain(() => { Core(page).Navigate("https://pos.lorvito.invalid/open"); bridge.DisableRefresh(); return 0; });
        Assert.True(await OnMain(() => Vm(page).IsEnabledRefresh));
        await OnMain(() => { page.CloseView(); return 0; });
    }

    [Fact]
    public async Task WindowOpenShowsThePopupAndClosePopupHidesIt()
    {
        var page = await OpenSaleAsync();
        var vm = Vm(page);
        var overlay = page.FindByName<Grid>("PopupOverlay");
        // Queued before the popup exists; the check after the popup opens shows that it ran once
        // the tab loaded.
        Post(page, "SendDataToTabAfterLoadEval", "afterTabLoad()");
        // Acts as window.open from the page with a token address, which shows the popup overlay
        // and turns refresh off.
        Core(page).OpenWindowFromPage(Url + "/open?token=" + Uri.EscapeDataString(Services.GetRequiredService<IAuthPerson>().UserCredentials!.AccessToken));
        Until(() => overlay.IsVisible && !vm.IsEnabledRefresh, "popup shown, refresh off");
        Until(() => !vm.IsLoadingTab && Shown("afterTabLoad()"), "popup loaded and the queued script ran");

        Post(page, "ClosePopup");
        Until(() => !overlay.IsVisible && vm.IsEnabledRefresh, "popup closed, refresh back");
        // Closing the popup also blanks its view.
        Until(() => Core(page, "PopupWebView").Source == "about:blank", "popup cleared");
        Assert.False(vm.IsOffline);
    }

    [Theory]
    [InlineData("https://pos.lorvito.com/cam", CoreWebView2PermissionState.Allow)]
    [InlineData("http://localhost:5000/cam", CoreWebView2PermissionState.Allow)]
    [InlineData("https://lorvito.evil.com/cam", CoreWebView2PermissionState.Deny)]
    [InlineData("https://pos.lorvito.net/cam", CoreWebView2PermissionState.Deny)]
    [InlineData("http://pos.lorvito.com/cam", CoreWebView2PermissionState.Deny)]
    [InlineData("http://127.0.0.1:5000/cam", CoreWebView2PermissionState.Deny)]
    public async Task TheCameraIsAllowedOnlyToTrustedOrigins(string uri, CoreWebView2PermissionState expected)
    {
        var page = await OpenSaleAsync();
        Assert.Equal(expected, Core(page).RequestPermissionFromPage(CoreWebView2PermissionKind.Camera, uri));
        await OnMain(() => { page.CloseView(); return 0; });
    }

    [Fact]
    public async Task WithAnAppApiServiceTheOpenAppAddressIsTheStoresWebDomain()
    {
        // With a ServiceURL that is not the local server, the sale address is built from the
        // store's web domain instead.
        Settings.ServiceURL = "http://app-api.invalid";
        // Read raw, so the finally block can tell an absent key from a set one.
        var domain = Microsoft.Maui.Storage.Preferences.Get("webCoreDomain", "");
        Settings.WebCoreDomain = "web.invalid";
        try
        {
            await ProgramStart.OnMain(async () =>
            {
                await Shell.Current.GoToAsync("//HomePage");
                await ((HomePageViewModel)Shell.Current.CurrentPage.BindingContext).NavSaleCommand.ExecuteAsync(null);
                return 0;
            });
            var page = Page;
            // For example, the store "web1a2b3c4d" expects
            // "{WebCoreProtocol}web1a2b3c4d.web.invalid/open?token=".
            Until(() => Core(page).Source.StartsWith($"{Settings.WebCoreProtocol}{_store}.web.invalid/open?token="), "the store's web address");
            Assert.Contains("&ReturnUrl=%2Fpos&myMenu=true", Core(page).Source);
            await OnMain(() => { page.CloseView(); return 0; });
        }
        finally
        {
            // Removes the key if it was absent before the test, otherwise restores the old domain.
            if (domain.Length == 0) Microsoft.Maui.Storage.Preferences.Remove("webCoreDomain");
            else Settings.WebCoreDomain = domain;
        }
    }
}
