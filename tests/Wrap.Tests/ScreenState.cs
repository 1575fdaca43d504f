using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using Sarah;
using Wrap.Helpers;
using Wrap.Platforms.Windows.Services;
using Wrap.Services;
using Wrap.ViewModels;
using Wrap.Views;
using static Wrap.Tests.Loopback;

namespace Wrap.Tests;

/// <summary>
/// What these tests change and others could trip over, put back at the end: Preferences (Settings, Settings.Sarah and
/// its profile) and SecureStorage, the active store, the signed-in user, the Sarah config loaded and whether its server runs.
/// </summary>
internal sealed class ScreenState : IAsyncDisposable
{
    private readonly Dictionary<string, Dictionary<string, string>> _preferences = Read("preferences"), _secure = Read("securestorage");
    private readonly string _tenant = ProgramStart.Services.GetRequiredService<ITenantContext>().ActiveTenantId;
    private readonly IAuthPerson _person = ProgramStart.Services.GetRequiredService<IAuthPerson>();
    private readonly Artemis.Shared.Data.User _user;
    private readonly Artemis.Shared.Data.CredentialsTokenBase _credentials;
    private readonly bool _running = WrapServiceWindows.SarahServiceState() == ServiceStateEnum.Started;

    private ScreenState()
    {
        (_user, _credentials) = (_person.User, _person.UserCredentials);
    }

    public static Task<ScreenState> KeepAsync()
    {
        ProgramStart.Wait();
        return Task.FromResult(new ScreenState());
    }

    /// <summary>
    /// On the main thread: the sign-in page as a new test starts from it, whatever the test before left (a page pushed
    /// on another tab, a user signed in, the form filled for another store): //SignInPage shown, no user signed in, the
    /// active store picked in the page's store picker (the form shows that store, as after the user's pick).
    /// </summary>
    public static async Task<SignInPageViewModel> SignInPageAsync()
    {
        await Shell.Current.GoToAsync("//SignInPage");
        ProgramStart.Services.GetRequiredService<IAuthPerson>().ClearUser();
        var vm = (SignInPageViewModel)Shell.Current.CurrentPage.BindingContext;
        var active = ProgramStart.Services.GetRequiredService<ITenantContext>().ActiveTenant;
        if (active != null)
            await vm.SelectTenantCommand.ExecuteAsync(active);
        return vm;
    }

    /// <summary>A new local store, active, its admin signed in on the sign-in page (on //HomePage).</summary>
    public static async Task<ScreenState> SignedInAsync(string name)
    {
        var state = await KeepAsync();
        var store = state.NewLocalStore(name);
        await ProgramStart.OnMain(async () =>
        {
            var vm = await SignInPageAsync();
            vm.Login = store.AdminLogin;
            vm.Password = store.AdminPassword;
            await vm.LoginUserCommand.ExecuteAsync(null);
            return 0;
        });
        await CurrentPageAsync<HomePage>();
        return state;
    }

    public LocalTenantCreateOptions NewLocalStore(string name, int legislative = 0)
    {
        var store = WrapDataFixture.Store(name + Guid.NewGuid().ToString("N")[..6]);
        store.Legislative = legislative;
        using var scope = ProgramStart.Services.CreateScope();
        var created = scope.ServiceProvider.GetRequiredService<LocalTenantInitializer>().CreateLocalTenantAsync(store).GetAwaiter().GetResult();
        Assert.True(ProgramStart.Services.GetRequiredService<ITenantContext>().SetActive(created!.TenantId));
        return store;
    }

    /// <summary>A Sarah profile of its own (HTTP server on a free loopback port, no cloud channel) loaded by the service.</summary>
    public void NewSarahProfile(ConfigDevice device)
    {
        Settings.Sarah.Profile = "screen" + Guid.NewGuid().ToString("N")[..6];
        Settings.Sarah.HttpServer = true;
        Settings.Sarah.SignalRServer = false;
        Settings.Sarah.DiscoveryServer = false;
        var config = new ConfigDriver { POSServerPort = FreePort() };
        if (device != null)
            config.ConfigDevices.Add(device);
        SarahSettingsMethods.GetSetting();
        Assert.True(SarahSettingsMethods.SetSetting(config, allowEmptyDevices: true));
        WrapServiceWindows.SarahServiceAction(ServiceAction.ReloadConfig);
    }

    public static async Task<SetupHomePageViewModel> OpenHubAsync()
    {
        await ProgramStart.OnMain(async () => { await Shell.Current.GoToAsync("//HomePage/SetupHomePage"); return 0; });
        return (SetupHomePageViewModel)(await CurrentPageAsync<SetupHomePage>()).BindingContext;
    }

    /// <summary>The settings hub's "Device log" row: the Sarah console.</summary>
    public static async Task<SarahLogPageViewModel> OpenConsoleAsync()
    {
        Settings.Sarah.NoWizard = true;
        var hub = await OpenHubAsync();
        await ProgramStart.OnMain(async () => { await hub.NavLogSarahCommand.ExecuteAsync(null); return 0; });
        return (SarahLogPageViewModel)(await CurrentPageAsync<SarahLogPage>()).BindingContext;
    }

    /// <summary>The current page's toolbar item bound to the command, tapped (it must be enabled).</summary>
    public static Task TapToolbarAsync(System.Windows.Input.ICommand command) => ProgramStart.OnMain(() =>
    {
        var item = Shell.Current.CurrentPage.ToolbarItems.Single(i => i.Command == command);
        Assert.True(item.IsEnabled);
        ((IMenuItemController)item).Activate();
        return Task.FromResult(0);
    });

    public static async Task<T> CurrentPageAsync<T>() where T : Page
        => (T)await UntilAsync(() => Shell.Current.CurrentPage as T);

    public static async Task<T> UntilAsync<T>(Func<T> read) where T : class
    {
        for (var i = 0; i < 100; i++)
        {
            var value = await ProgramStart.OnMain(() => Task.FromResult(read()));
            if (value is not null && value is not "")
                return value;
            await Task.Delay(50);
        }
        throw new TimeoutException("Nothing came in 5 s: " + typeof(T).Name);
    }

    public async ValueTask DisposeAsync()
    {
        await ProgramStart.OnMain(async () => { await Shell.Current.GoToAsync("//SignInPage"); return 0; });
        var now = Read("preferences");
        foreach (var name in now.Keys.Union(_preferences.Keys).Select(n => n == "default" ? null : n))
        {
            Preferences.Clear(name);
            foreach (var (key, value) in _preferences.GetValueOrDefault(name ?? "default") ?? new())
                Preferences.Set(key, value, name);
        }
        SecureStorage.RemoveAll();
        foreach (var (key, value) in _secure.GetValueOrDefault("secure") ?? new())
            await SecureStorage.SetAsync(key, value);
        if (_tenant != "")
            ProgramStart.Services.GetRequiredService<ITenantContext>().SetActive(_tenant);
        if (_user != null) _person.SetUser(_user, _credentials);
        else _person.ClearUser();
        SarahSettingsMethods.GetSetting();
        WrapServiceWindows.SarahServiceAction(ServiceAction.ReloadConfig);
        WrapServiceWindows.SarahServiceAction(_running ? ServiceAction.Start : ServiceAction.Stop);
    }

    // The host keeps each Preferences (and SecureStorage) container as a JSON file of its name.
    private static Dictionary<string, Dictionary<string, string>> Read(string folder)
    {
        var dir = Path.Combine(FileSystem.AppDataDirectory, folder);
        return !Directory.Exists(dir) ? new() : Directory.GetFiles(dir, "*.json").ToDictionary(
            Path.GetFileNameWithoutExtension, f => System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(f)));
    }
}
