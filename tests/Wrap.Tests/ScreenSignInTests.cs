using CommunityToolkit.Mvvm.Messaging;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Wrap.Helpers;
using Wrap.Platforms.Windows;
using Wrap.Platforms.Windows.Services;
using Wrap.Properties;
using Wrap.Services;
using Wrap.ViewModels;
using Wrap.Views;
using static Wrap.Tests.Loopback;

namespace Wrap.Tests;

/// <summary>
/// From the program's start: the user on the sign-in page, the store list, Home, the Shell menu and the Windows shell
/// on the host stand-in. Each test starts from the state it sets and puts back
/// the active store, the signed-in user and the settings it changed.
/// </summary>
[Collection("Program")]
public sealed class ScreenSignInTests : IAsyncLifetime
{
    private readonly List<(Action<string> Set, string Value)> _kept = new();
    private string _activeTenant, _bootTenant, _loggedInTenant, _culture;

    private static IServiceProvider Services => ProgramStart.Services;
    private static ITenantContext Tenants => Services.GetRequiredService<ITenantContext>();
    private static IAuthPerson Person => Services.GetRequiredService<IAuthPerson>();

    public Task InitializeAsync()
    {
        ProgramStart.Wait();
        Keep(v => Settings.ArtemisApiUrl = v, Settings.ArtemisApiUrl);
        Keep(v => Settings.WebCoreProtocol = v, Settings.WebCoreProtocol);
        Keep(v => Settings.WebApiUrl = v, Settings.WebApiUrl);
        Keep(v => Settings.WebBasicCoreDomain = v, Settings.WebBasicCoreDomain);
        Keep(v => Settings.ServiceURL = v, Settings.ServiceURL);
        Keep(v => Settings.Subdomain = v, Settings.Subdomain);
        Keep(v => Settings.AppIdent = v, Settings.AppIdent);
        Keep(v => Settings.AlwaysLogin = bool.Parse(v), Settings.AlwaysLogin.ToString());
        Keep(v => Settings.AllowPINLogin = bool.Parse(v), Settings.AllowPINLogin.ToString());
        Keep(v => Settings.AlwaysLoginUserGuid = v, Settings.AlwaysLoginUserGuid);
        Keep(v => Settings.PendingAddTenant = v, Settings.PendingAddTenant);
        Keep(v => Settings.Sarah.CountryCode = int.Parse(v), Settings.Sarah.CountryCode.ToString());
        Keep(v => Settings.AppThemePreference = int.Parse(v), Settings.AppThemePreference.ToString());
        // a local store's wizard switches the language to its country's (the store list opens it)
        Keep(v => Settings.CultureInfo = v, Microsoft.Maui.Storage.Preferences.Get("cultureInfo", null));
        _culture = AppResources.Culture.Name;
        (_activeTenant, _bootTenant, _loggedInTenant) = (Tenants.ActiveTenantId, App.BootTenantId, App.LoggedInTenantId);
        // As the program starts with no store open and nobody signed in yet: choosing or adding a store needs no
        // restart (a restart would end the test process).
        (App.BootTenantId, App.LoggedInTenantId) = (null, null);
        return Task.CompletedTask;
    }

    public async Task DisposeAsync()
    {
        Person.ClearUser();
        foreach (var (set, value) in _kept) set(value);
        await OnMain(() => { CultureTool.SetCultureInfo(_culture); (Shell.Current as AppShell)?.UpdateMenuUI(); return 0; });
        Settings.LockOutExpiration = DateTime.MinValue;
        if (!string.IsNullOrEmpty(_activeTenant)) Tenants.SetActive(_activeTenant);
        App.BootTenantId = _bootTenant;
        App.LoggedInTenantId = _loggedInTenant;
        await Go("//SignInPage");
    }

    private void Keep(Action<string> set, string value) => _kept.Add((set, value));

    private static Task<T> OnMain<T>(Func<T> action) => ProgramStart.OnMain(() => Task.FromResult(action()));

    private static Task Go(string route) => ProgramStart.OnMain(async () =>
    {
        await new NavigationService().NavigateToAsync(route, new NavigationParameters { { "command", NavigationCommand.Navigate } });
        return true;
    });

    private static Task<string> Location() => OnMain(() => Shell.Current.CurrentState.Location.OriginalString);

    private static async Task<bool> Until(Func<Task<bool>> condition, int ms = 10000)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(ms);
        while (DateTime.UtcNow < deadline)
        {
            if (await condition()) return true;
            await Task.Delay(25);
        }
        return await condition();
    }

    /// <summary>The Shell shows the route: its root item and, for a pushed page, that page on top.</summary>
    private static Task<bool> At(string route) => Until(async () =>
    {
        var (location, parts) = (await Location(), route.Trim('/').Split('/'));
        return location.StartsWith("//" + parts[0]) && location.EndsWith("/" + parts[^1]);
    });

    /// <summary>The sign-in page as the user finds it after a logout, and its view model.</summary>
    private static async Task<(SignInPage Page, SignInPageViewModel Vm)> SignInPage()
    {
        await Go("//SignInPage");
        return await OnMain(() => ((SignInPage)Shell.Current.CurrentPage, (SignInPageViewModel)Shell.Current.CurrentPage.BindingContext));
    }

    private static Task<string> Shown(Label label) => OnMain(() => label.IsVisible ? label.Text : null);

    /// <summary>A new local store, made active as the set-up wizard makes it.</summary>
    private static async Task<LocalTenantCreateOptions> LocalStore(bool licenceAccepted = true)
    {
        var store = WrapDataFixture.Store("Scr" + Guid.NewGuid().ToString("N")[..6]);
        store.LicenseAccepted = licenceAccepted;
        using var scope = Services.CreateScope();
        var created = await scope.ServiceProvider.GetRequiredService<LocalTenantInitializer>().CreateLocalTenantAsync(store);
        Assert.True(Tenants.SetActive(created!.TenantId));
        store.DisplayName = created.TenantId;
        return store;
    }

    /// <summary>The cloud stand-in on a free loopback port with one store and its admin; the app's cloud settings point at it.</summary>
    private static async Task<(WebApplication Server, string Store, string Dir)> Cloud()
    {
        var store = "sc" + Guid.NewGuid().ToString("N")[..8];
        var dir = Directory.CreateTempSubdirectory("screen-cloud").FullName;
        File.WriteAllText(Path.Combine(dir, "users.json"), $$"""
            {"stores":[{"appIdent":"{{store}}","name":"{{store}}","venueName":"Bistro {{store}}","legislative":"CZ",
              "users":[{"guid":"u-{{store}}","name":"Admin {{store}}","email":"admin@{{store}}.test","password":"secret","pin":"1234","active":true}]}]}
            """);
        var server = CloudServer.CloudServerApp.Build(["--urls", "http://127.0.0.1:0", "--data", dir]);
        await server.StartAsync();
        var url = new Uri(Address(server));
        Settings.WebCoreProtocol = "http://";
        Settings.WebApiUrl = "127.0.0";
        Settings.WebBasicCoreDomain = "1:" + url.Port;
        Settings.ArtemisApiUrl = $"http://127.0.0.1:{url.Port}";
        return (server, store, dir);
    }

    [Fact]
    public async Task CloudSignInByPasswordThenByPinAndScannerAndOfflineWhenTheServerIsDown()
    {
        var (server, store, dir) = await Cloud();
        try
        {
            var (page, vm) = await SignInPage();
            await OnMain(() => { vm.Name = store; vm.Login = $"admin@{store}.test"; vm.Password = ""; vm.AlwaysLogin = false; return 0; });
            await vm.LoginUserCommand.ExecuteAsync(null);
            Assert.Equal(AppResources.EnterValidPassword, await Shown(page.FindByName<Label>("EntPasswordMsg")));

            await OnMain(() => vm.Password = "wrong");
            await vm.LoginUserCommand.ExecuteAsync(null);
            Assert.Equal(AppResources.BadLoginOrPassword, await Shown(page.FindByName<Label>("EntEmailMsg")));
            Assert.StartsWith("//SignInPage", await Location());

            await OnMain(() => vm.Password = "secret");
            await vm.LoginUserCommand.ExecuteAsync(null);
            Assert.True(await At("//HomePage"), await Location());
            Assert.Equal($"u-{store}", Person.User?.Guid);
            Assert.Equal(store, Tenants.ActiveTenantId);
            Assert.True(Services.GetRequiredService<ApiServices>().IsActiveDevice);
            // Home for a cloud store shows the venue of the stand-in and takes its country (CZ: 1)
            var home = await OnMain(() => (HomePageViewModel)Shell.Current.CurrentPage.BindingContext);
            Assert.True(await Until(() => OnMain(() => home.StoreName?.Contains($"Bistro {store}") == true)), home.StoreName);
            Assert.Equal(1, Settings.Sarah.CountryCode);

            // PIN with the device token, then the same PIN from the scanner
            Settings.AllowPINLogin = true;
            foreach (var scanned in new[] { false, true })
            {
                Person.ClearUser();
                (page, vm) = await SignInPage();
                if (scanned)
                    await OnMain(() => WeakReferenceMessenger.Default.Send(new ScannerDataMessage("1234")));
                else
                {
                    await OnMain(() => vm.PIN = "1234");
                    await vm.LoginPINCommand.ExecuteAsync(null);
                }
                Assert.True(await At("//HomePage"), scanned ? "scanned PIN" : "typed PIN");
                Assert.True(Person.IsPersonLogin);
            }

            // the server down: the saved user signs in offline
            await server.StopAsync();
            Person.ClearUser();
            (page, vm) = await SignInPage();
            await OnMain(() => { vm.Name = store; vm.Login = $"admin@{store}.test"; vm.Password = "secret"; return 0; });
            await vm.LoginUserCommand.ExecuteAsync(null);
            Assert.True(await At("//HomePage"), await Location());
            Assert.Equal($"u-{store}", Person.User?.Guid);
        }
        finally
        {
            await server.DisposeAsync();
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public async Task LocalStorePinSignInAndAutoLoginOfItsAdminAfterARestart()
    {
        var store = await LocalStore();
        var (page, vm) = await SignInPage();
        await OnMain(() => { vm.PIN = store.AdminPin; return 0; });
        await vm.LoginPINCommand.ExecuteAsync(null);
        Assert.True(await At("//HomePage"), await Location());

        // "always login": the admin signs in with the password once, then the program starts again
        Person.ClearUser();
        (page, vm) = await SignInPage();
        await OnMain(() => { vm.Login = store.AdminLogin; vm.Password = store.AdminPassword; vm.AlwaysLogin = true; return 0; });
        await vm.LoginUserCommand.ExecuteAsync(null);
        Assert.True(await At("//HomePage"), await Location());
        Assert.False(string.IsNullOrEmpty(Settings.AlwaysLoginUserGuid));

        Person.ClearUser();
        await OnMain(() => { new SignInPageViewModel().OnNavigatedTo(new NavigationParameters()); return 0; });
        Assert.True(await Until(() => Task.FromResult(Person.IsPersonLogin)));
        Assert.True(await At("//HomePage"), await Location());
    }

    [Fact]
    public async Task StoreListSwitchesTheStoreAndAnAddChosenBeforeTheRestartResumes()
    {
        var first = await LocalStore();
        var second = await LocalStore();
        var (page, vm) = await SignInPage();
        // the list opens from "add a store" and its back button when there are two or more stores
        await vm.AddTenantCommand.ExecuteAsync(null);
        await OnMain(() => { vm.BackFromAddChoiceCommand.Execute(null); return 0; });
        Assert.True(await OnMain(() => vm.VisibleTenantPicker));
        var rows = await OnMain(() => vm.Tenants.Select(t => t.Profile.TenantId).ToList());
        Assert.Contains(first.DisplayName, rows);
        Assert.Contains(second.DisplayName, rows);

        await vm.SelectTenantCommand.ExecuteAsync(Tenants.Tenants.First(t => t.TenantId == first.DisplayName));
        Assert.Equal(first.DisplayName, Tenants.ActiveTenantId);
        Assert.Equal(first.DisplayName, Settings.AppIdent);

        // after the restart an add of a cloud store goes on at the cloud form, one of a local store at its wizard
        Settings.PendingAddTenant = "cloud";
        var resumed = await OnMain(() =>
        {
            var fresh = new SignInPageViewModel();
            fresh.OnNavigatedTo(new NavigationParameters());
            return fresh;
        });
        Assert.True(await Until(() => OnMain(() => resumed.IsName && !resumed.VisibleAddChoice && resumed.VisibleEmailLogin)));
        Assert.True(string.IsNullOrEmpty(Settings.PendingAddTenant));
        Settings.PendingAddTenant = "local";
        await OnMain(() => { new SignInPageViewModel().OnNavigatedTo(new NavigationParameters()); return 0; });
        Assert.True(await At("//SignInPage/SetupInitDbWizardPage"), await Location());
        Assert.True(string.IsNullOrEmpty(Settings.PendingAddTenant));
    }

    [Fact]
    public async Task HomeStartupFlowTilesUpdateNoticeLogoutAndExitToTheTray()
    {
        // a local store without the licence consent goes to the company page first
        var store = await LocalStore(licenceAccepted: false);
        var (page, vm) = await SignInPage();
        await OnMain(() => { vm.PIN = store.AdminPin; return 0; });
        await vm.LoginPINCommand.ExecuteAsync(null);
        Assert.True(await At("//HomePage/SetupCompanyPage"), await Location());
        LicenseConsentGuard.Accept();

        await Go("//HomePage");
        var home = await OnMain(() => (HomePageViewModel)Shell.Current.CurrentPage.BindingContext);
        Assert.Contains(Person.User!.Name, await OnMain(() => home.UserInfoName));

        await OnMain(() => { home.NavSetupCommand.Execute(null); return 0; });
        Assert.True(await At("//HomePage/SetupHomePage"), await Location());
        await Go("//HomePage");
        await OnMain(() => { home.NavLogsSarahCommand.Execute(null); return 0; });
        // (with no Sarah settings the console opens its set-up wizard over itself)
        Assert.True(await Until(async () => (await Location()).Contains("/SarahLogPage")), await Location());
        await Go("//HomePage");

        // the update notice (CheckUpdateJob's message) shows the update; its button offers the install
        await OnMain(() => WeakReferenceMessenger.Default.Send(new Wrap.ModelsMessages.UpdateAvailableMessage("9.9.9.9", "http://127.0.0.1:9/Wrap_9.9.9.9_x64.msix")));
        Assert.True(await Until(() => OnMain(() => home.IsUpdate && home.UpdateStatusText == AppResources.IsAppUpdateText)));
        WindowsHost.HostUi.Answers.Enqueue(AppResources.UpdateClose);
        await home.InstallUpdateCommand.ExecuteAsync(null);
        Assert.Contains(WindowsHost.HostUi.Shown, l => l.StartsWith("action sheet") && l.Contains(AppResources.UpdateInstallNow) && l.Contains(AppResources.UpdatePostpone));

        // exit while Sarah runs asks; "run in background" hides the window to the tray
        var window = await OnMain(() => Application.Current!.Windows[0]);
        Settings.Sarah.HttpServer = true;
        SarahSettingsMethods.SetSetting(new Sarah.ConfigDriver { POSServerPort = FreePort() });
        WrapServiceWindows.SarahServiceAction(ServiceAction.ReloadConfig);
        WrapServiceWindows.SarahServiceAction(ServiceAction.Start);
        try
        {
            Assert.True(await Until(() => Task.FromResult(AppExitGuard.IsSarahRunning)));
            WindowsHost.HostUi.Answers.Enqueue(AppResources.AppExitBackgroundBtn);
            await home.CloseAppCommand.ExecuteAsync(null);
            Assert.True(await Until(() => OnMain(() => !App.GetAppWindow(window).IsVisible)));
            Assert.Contains(WindowsHost.HostUi.Shown, l => l.Contains(AppResources.AppExitSarahRunningMsg));
        }
        finally
        {
            await ShowFromTray();
            WrapServiceWindows.SarahServiceAction(ServiceAction.Stop);
        }

        await home.LogoutCommand.ExecuteAsync(null);
        Assert.True(await At("//SignInPage"), await Location());
        Assert.False(Person.IsPersonLogin);
    }

    [Fact]
    public async Task MenuItemsFollowTheStoreGuardsSendASignedOutUserToSignInAndTheThemeCycles()
    {
        var store = await LocalStore();
        var (page, vm) = await SignInPage();
        await OnMain(() => { vm.PIN = store.AdminPin; return 0; });
        await vm.LoginPINCommand.ExecuteAsync(null);
        Assert.True(await At("//HomePage"), await Location());

        var items = await OnMain(() =>
        {
            var shell = (AppShell)Shell.Current;
            shell.UpdateMenuUI();
            return Descendants((Element)shell.FlyoutContent).OfType<ItemsView>()
                .SelectMany(v => v.ItemsSource.Cast<object>()).OfType<AppShell.MenuDef>().Select(d => d.TitleKey).ToList();
        });
        Assert.Contains("MnuItemSettings", items);
        Assert.DoesNotContain("MnuItemSale", items);   // cloud only
        Assert.DoesNotContain("MnuItemHelp", items);

        var themes = await OnMain(() =>
        {
            Application.Current!.UserAppTheme = AppTheme.Unspecified;
            var cmd = ((AppShell)Shell.Current).ToggleThemeCommand;
            return Enumerable.Range(0, 3).Select(_ => { cmd.Execute(null); return (Application.Current.UserAppTheme, Settings.AppThemePreference); }).ToList();
        });
        Assert.Equal(new[] { (AppTheme.Light, 1), (AppTheme.Dark, 2), (AppTheme.Unspecified, 0) }, themes);

        // the menu's logout icon
        await OnMain(() =>
        {
            var logout = Descendants((Element)Shell.Current.FlyoutContent).OfType<Label>().Single(l => l.Text == AppShell.Icons.Logout);
            ((TapGestureRecognizer)logout.GestureRecognizers[0]).Command.Execute(null);
            return 0;
        });
        Assert.True(await At("//SignInPage"), await Location());
        Assert.False(Person.IsPersonLogin);
    }

    /// <summary>
    /// The tray's restore: the window is shown; its last step, user32's SetForegroundWindow, cannot run here and the
    /// code's catch leaves IsHidden set (which would stop the window bounds being saved), so the test puts it back.
    /// </summary>
    private static Task ShowFromTray() => OnMain(() =>
    {
        TrayIconHost.RestoreFromTray();
        typeof(TrayIconHost).GetProperty(nameof(TrayIconHost.IsHidden), System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)!.SetValue(null, false);
        return 0;
    });

    private static IEnumerable<Element> Descendants(Element root) =>
        new[] { root }.Concat(((IElementController)root).LogicalChildren.SelectMany(Descendants));

    [Fact]
    public async Task TrayHideAndRestoreWindowBoundsDeviceIdAndOneInstance()
    {
        var window = await OnMain(() => Application.Current!.Windows[0]);
        // window bounds saved and restored through the settings
        var bounds = await OnMain(() =>
        {
            var appWindow = App.GetAppWindow(window);
            appWindow.MoveAndResize(new Windows.Graphics.RectInt32(40, 50, 1100, 700));
            App.SaveWindowStateNow();
            return (Settings.WindowX, Settings.WindowY, Settings.WindowWidth, Settings.WindowHeight);
        });
        Assert.Equal((40d, 50d, 1100d, 700d), bounds);

        await OnMain(() => { TrayIconHost.HideToTray(); return 0; });
        Assert.True(TrayIconHost.IsHidden);
        Assert.False(await OnMain(() => App.GetAppWindow(window).IsVisible));
        await ShowFromTray();
        Assert.True(await OnMain(() => App.GetAppWindow(window).IsVisible));

        // the tray's Exit asks first; "No" keeps the program
        WindowsHost.HostUi.Answers.Enqueue(AppResources.No);
        await AppExitGuard.RequestExitFromTrayAsync();
        Assert.NotNull(Application.Current);

        var id = new WindowsDeviceIdService().GetDeviceId();
        Assert.Matches("^[0-9a-f]{32}$", id);
        Assert.Equal(id, new WindowsDeviceIdService().GetDeviceId());

        // one instance: the program's start holds the named mutex, a second start is refused (its request to show
        // the running window, a named event, cannot be sent here and is only logged)
        Assert.False(SingleInstanceGuard.TryAcquire(Array.Empty<string>()));
    }

    [Fact]
    public async Task SignInLocksOutAfterFiveFailuresUntilTheLockoutExpires()
    {
        var store = await LocalStore();
        var (vm, messages) = await OnMain(() =>
        {
            var fresh = new SignInPageViewModel();
            var shown = new List<string>();
            fresh.DisplayMessage += (_, e) => { lock (shown) shown.Add(e.Message); };
            return (fresh, shown);
        });
        for (var i = 0; i < 5; i++)
        {
            Assert.True(Settings.LockOutExpiration < DateTime.Now, $"locked after {i} failures");
            await ProgramStart.OnMain(async () => { await vm.LoginPINCommand.ExecuteAsync("0000"); return 0; });
        }
        Assert.True(Settings.LockOutExpiration > DateTime.Now);

        // the right PIN is refused while the lockout runs
        await ProgramStart.OnMain(async () => { await vm.LoginPINCommand.ExecuteAsync(store.AdminPin); return 0; });
        Assert.False(Person.IsPersonLogin);
        Assert.StartsWith(AppResources.SignInLockOut.Split('{')[0], messages.Last());

        // once it has run out, the right PIN signs in
        Settings.LockOutExpiration = DateTime.Now.AddSeconds(-1);
        await ProgramStart.OnMain(async () => { await vm.LoginPINCommand.ExecuteAsync(store.AdminPin); return 0; });
        Assert.True(Person.IsPersonLogin);
    }

    [Theory]
    [InlineData(false, "//HomePage", "//SignInPage")]
    [InlineData(false, "//HomePage/SetupHomePage", "//SignInPage")]
    [InlineData(true, "MnuItemSale", "//HomePage")]   // the menu's web POS is cloud only: a local store stays home
    public async Task RouteGuardsSendTheUserWhereTheRouteAllows(bool signedIn, string route, string expected)
    {
        var store = await LocalStore();
        Person.ClearUser();
        await Go("//SignInPage");
        if (signedIn)
        {
            var (_, vm) = await SignInPage();
            await ProgramStart.OnMain(async () => { await vm.LoginPINCommand.ExecuteAsync(store.AdminPin); return 0; });
            Assert.True(await At("//HomePage"), await Location());
        }

        await ProgramStart.OnMain(async () =>
        {
            if (route.StartsWith("//")) await Shell.Current.GoToAsync(route);
            else await ((AppShell)Shell.Current).NavigateToMenuItemAsync(route);
            return 0;
        });
        await Task.Delay(300);   // (the menu navigates without being awaited)
        Assert.True(await At(expected), await Location());
        Assert.DoesNotContain("WebViewPage", await Location());
    }

    [Fact]
    public async Task AnotherStoreThanTheOneOpenedAtStartNeedsARestartTheUserMayDecline()
    {
        var opened = await LocalStore();
        var other = await LocalStore();
        App.BootTenantId = opened.DisplayName;
        Assert.True(AppRestartHelper.RequiresRestartToActivate(other.DisplayName));
        Assert.False(AppRestartHelper.RequiresRestartToActivate(opened.DisplayName.ToUpperInvariant()));
        Tenants.SetActive(opened.DisplayName);

        // the store list: the switch asks for the restart; "Cancel" keeps the store opened
        var (_, vm) = await SignInPage();
        WindowsHost.HostUi.Answers.Enqueue(AppResources.Cancel);
        await vm.SelectTenantCommand.ExecuteAsync(Tenants.Tenants.First(t => t.TenantId == other.DisplayName));
        Assert.Contains(WindowsHost.HostUi.Shown, l => l.Contains(AppResources.TenantSwitchRestartConfirm));
        Assert.Equal(opened.DisplayName, Tenants.ActiveTenantId);

        // adding a store while someone is signed in asks for the restart too; declined, nothing is pending
        App.LoggedInTenantId = opened.DisplayName;
        WindowsHost.HostUi.Answers.Enqueue(AppResources.Cancel);
        await vm.AddCloudTenantCommand.ExecuteAsync(null);
        Assert.Contains(WindowsHost.HostUi.Shown, l => l.Contains(AppResources.TenantAddRestartConfirm));
        Assert.True(string.IsNullOrEmpty(Settings.PendingAddTenant));
    }
}
