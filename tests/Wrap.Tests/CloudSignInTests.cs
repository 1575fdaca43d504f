using System.Net;
using System.Net.Sockets;
using Artemis.Shared;
using Artemis.Shared.Api;
using Artemis.Shared.Data;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Wrap.Services;
using static Wrap.Tests.Loopback;

namespace Wrap.Tests;

// Cloud and PIN sign-in (cloud and local store), the cloud part of Home: sign-in through LocalAuthService and ApiServices as the sign-in
// and home pages call them, against the cloud stand-in on a free port.
[Collection("WrapData")]
public sealed class CloudSignInTests : IAsyncLifetime
{
    private readonly string _store = "st" + Guid.NewGuid().ToString("N")[..8];
    private readonly string _dataDir = Directory.CreateTempSubdirectory("cloud-signin").FullName;
    private WebApplication _server;
    private ServiceProvider _services;

    private string Email => $"admin@{_store}.test";
    private ILocalAuthService Auth => _services.GetRequiredService<ILocalAuthService>();
    private IAuthPerson Person => _services.GetRequiredService<IAuthPerson>();

    public async Task InitializeAsync()
    {
        File.WriteAllText(Path.Combine(_dataDir, "users.json"), $$"""
            {"stores":[{"appIdent":"{{_store}}","name":"{{_store}}","venueName":"Bistro","legislative":"CZ",
              "users":[{"guid":"u-{{_store}}","name":"Admin","email":"{{Email}}","password":"secret","pin":"1234","active":true}]}]}
            """);
        _server = CloudServer.CloudServerApp.Build(["--urls", "http://127.0.0.1:0", "--data", _dataDir]);
        await _server.StartAsync();
        var url = Address(_server);
        Settings.ArtemisApiUrl = url;
        Settings.ServiceURL = url;
        Settings.Subdomain = _store;
        _services = WrapDataFixture.CreateServices();
    }

    public async Task DisposeAsync()
    {
        await _services.DisposeAsync();
        await _server.DisposeAsync();
        Directory.Delete(_dataDir, true);
    }

    /// <summary>The e-mail sign-in as SignInPageViewModel.LoginUser runs it: store look-up, login, the store made active, the user's token kept, the device registered.</summary>
    private async Task<LoginUserCredentials> SignInAsync(bool registerDevice = true)
    {
        var tenantId = (await Auth.IsValidUrlAsync(_store)).AppIdent;
        var login = await Auth.LoginUser(Email, "secret", true, tenantId, Settings.DeviceID);
        Assert.False(login.IsOffline);
        Settings.AppIdent = tenantId;
        var tenants = _services.GetRequiredService<ITenantContext>();
        tenants.AddOrUpdate(new TenantProfile { TenantId = tenantId, Type = TenantType.Cloud, Subdomain = _store });
        tenants.SetActive(tenantId);
        Assert.True(await Auth.SetCredentialsToPreferences(login.UserCredentials.Guid, login.UserCredentials));
        Assert.True(await Auth.SetUserByLoginUserCredentials(Person, login, true));

        if (!registerDevice) return login;
        // A device of another store (or none) is registered anew.
        Assert.False((await Auth.EnsureDeviceAuthAsync(tenantId, Settings.DeviceID, Settings.DeviceID)).IsSuccess);
        Assert.True(await Auth.RegisterDevice(login.UserCredentials.AccessToken, Settings.DeviceID, tenantId, Settings.DeviceName, Settings.DbGuid));
        return login;
    }

    [Fact]
    public async Task CloudEmailSignInKeepsTheUserTokenAndRegistersTheDeviceThatIsFoundAfterARestart()
    {
        var login = await SignInAsync();

        Assert.Equal($"u-{_store}", Person.User?.Guid);
        Assert.Equal(login.UserCredentials.AccessToken, (await Auth.GetCredentialsFromPreferences(login.User.Guid)).AccessToken);
        var device = await Auth.GetCredentialsFromPreferences(Settings.DeviceID);
        Assert.Equal(Settings.DeviceID, device.Guid);
        Assert.Equal(_store, device.AppIdent);
        Assert.True(Auth.IsActiveConfigDeviceAuth);

        // A new start: the device's credentials come from what was stored.
        using var restarted = WrapDataFixture.CreateServices();
        var ensured = await restarted.GetRequiredService<ILocalAuthService>().EnsureDeviceAuthAsync(_store, Settings.DeviceID, Settings.DeviceID);
        Assert.Equal(EnsureCredentialsStatus.AlreadyValid, ensured.Status);
        Assert.Equal(device.AccessToken, ensured.Credentials?.AccessToken);
    }

    [Fact]
    public async Task WithTheServerDownACloudUserSignsInFromTheLocalDbWithPasswordAndPin()
    {
        var login = await SignInAsync();
        // The PIN sign-in, as the sign-in page runs it with the device's token.
        var pin = await Auth.LoginUserPin("1234", Auth.ConfigDeviceAuth.AccessToken, true, _store, Settings.DeviceID);
        Assert.False(pin.IsOffline);
        Assert.True(await Auth.SetUserByLoginUserCredentials(Person, pin, true));
        // An online refusal (not a 404) does not fall back to the local DB.
        Assert.Null(await Auth.LoginUser(Email, "wrong", true, _store, Settings.DeviceID));

        Settings.ArtemisApiUrl = $"http://127.0.0.1:{FreePort()}";

        var offline = await Auth.LoginUser(Email, "secret", true, _store, Settings.DeviceID);
        Assert.True(offline.IsOffline);
        Assert.Equal(login.User.Guid, offline.User.Guid);
        Assert.False(string.IsNullOrEmpty(offline.UserCredentials?.AccessToken));
        Assert.Equal(login.User.Guid, (await Auth.LoginUserPin("1234", null, true, _store, Settings.DeviceID))?.User.Guid);
        Assert.Null(await Auth.LoginUser(Email, "wrong", true, _store, Settings.DeviceID));
        Assert.Null(await Auth.LoginUserPin("9999", null, true, _store, Settings.DeviceID));
    }

    [Fact]
    public async Task UserTokenIsRefreshedBeforeItExpiresAndAnExpiredDeviceTokenAtTheNextStart()
    {
        var login = await SignInAsync();
        var soon = (int)DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds();

        // The user's token, as the sign-in page refreshes it.
        login.UserCredentials.TokenExpiration = soon;
        await Auth.SetCredentialsToPreferences(login.User.Guid, login.UserCredentials);
        var user = await ((LocalAuthService)Auth).RefreshTokensIfNeedAsync(_store, login.User.Guid, Settings.DeviceID);
        Assert.NotEqual(login.UserCredentials.AccessToken, user?.AccessToken);
        Assert.True(user.IsValidToken() && !user.NeedsRefreshToken());
        Assert.Equal(user.AccessToken, (await Auth.GetCredentialsFromPreferences(login.User.Guid)).AccessToken);

        // The device's stored token, when a new start finds it expired (its refresh token still good).
        var device = await Auth.GetCredentialsFromPreferences(Settings.DeviceID);
        device.TokenExpiration = (int)DateTimeOffset.UtcNow.AddMinutes(-1).ToUnixTimeSeconds();
        await Auth.SetCredentialsToPreferences(Settings.DeviceID, device);
        using var restarted = WrapDataFixture.CreateServices();
        var ensured = await restarted.GetRequiredService<ILocalAuthService>().EnsureDeviceAuthAsync(_store, Settings.DeviceID, Settings.DeviceID);
        Assert.Equal(EnsureCredentialsStatus.Refreshed, ensured.Status);
        Assert.NotEqual(device.AccessToken, ensured.Credentials.AccessToken);
        Assert.Equal(ensured.Credentials.AccessToken, (await Auth.GetCredentialsFromPreferences(Settings.DeviceID)).AccessToken);
    }

    // As HomePageViewModel.AfterTask calls ApiServices: the device token refreshed when it expires within 15 days, then the
    // venue ident fills an empty AppIdent and the venue's legislation sets the Sarah country ("SK" 0, else 1).
    [Fact]
    public async Task VenueInformationFillsAppIdentAndTheCountry()
    {
        await SignInAsync();
        var config = _services.GetRequiredService<IApiConfigBaseProvider>();
        var old = config.Credentials!;
        config.UpdateCredentials(new CredentialsTokenBase { AccessToken = old.AccessToken, RefreshToken = old.RefreshToken, AppIdent = old.AppIdent, Guid = old.Guid,
            TokenExpiration = (int)DateTimeOffset.UtcNow.AddDays(10).ToUnixTimeSeconds() });
        Settings.AppIdent = string.Empty;
        Settings.Sarah.CountryCode = 0;
        var api = _services.GetRequiredService<ApiServices>();

        Assert.True(api.IsActiveDevice);
        Assert.True((await api.RefreshDeviceTokenIfNeedAsync()).IsOk());
        Assert.NotEqual(old.AccessToken, config.AccessToken);
        Assert.True(config.Credentials!.TokenExpirationLocalDateTime > DateTime.Now.AddDays(15));
        if ((await api.FillVenueIdentAsync()).IsOk() && api.VenueInformationIdent != null && string.IsNullOrEmpty(Settings.AppIdent))
            Settings.AppIdent = api.VenueInformationIdent.Ident;
        if ((await api.FillVenueInformationAsync()).IsOk() && api.VenueInformation != null)
            Settings.Sarah.CountryCode = api.VenueInformation.Legislative == "SK" ? 0 : 1;

        Assert.Equal(_store, Settings.AppIdent);
        Assert.Equal("Bistro", api.VenueInformation?.VenueName);
        Assert.Equal(1, Settings.Sarah.CountryCode);
    }

    // The settings hub's "register device" (SetupHomePageViewModel): the old API registers the device for the signed-in user only, and the
    // device is then active with its credentials kept as the sign-in keeps them.
    [Fact]
    public async Task OldApiDeviceRegistrationNeedsASignedInUserAndMakesTheDeviceActive()
    {
        var login = await SignInAsync(registerDevice: false);
        _services.GetRequiredService<IApiConfigBaseProvider>().ClearCredentials();
        var api = _services.GetRequiredService<ApiServices>();
        Person.ClearUser();

        var refused = await api.RegisterDeviceAsync();
        Assert.NotEqual(0, refused.ErrorNo);
        Assert.False(api.IsActiveDevice);

        Person.SetUser(login.User, login.UserCredentials);
        var registered = await api.RegisterDeviceAsync();
        Assert.Equal(0, registered.ErrorNo);
        Assert.True(api.IsActiveDevice);
        var stored = await Auth.GetCredentialsFromPreferences(Settings.DeviceID);
        Assert.Equal(Settings.DeviceID, stored.Guid);
        Assert.Equal(stored.AccessToken, ApiServices.TokenDevice);
    }

    // A local store created as the wizard creates it, then its admin signs in as the sign-in page does for a local store.
    [Fact]
    public async Task LocalStoreIsCreatedAndItsAdminSignsInWithPasswordAndPin()
    {
        using var scope = _services.CreateScope();
        var options = WrapDataFixture.Store("Predajna");
        var created = await scope.ServiceProvider.GetRequiredService<LocalTenantInitializer>().CreateLocalTenantAsync(options);
        Assert.NotNull(created);
        var tenants = _services.GetRequiredService<ITenantContext>();
        Assert.Equal(created!.TenantId, tenants.ActiveTenantId);
        Assert.True(tenants.IsActiveTenantLocal);
        Assert.True(created.AllowPinLogin);
        Assert.Equal("Predajna s.r.o.", Settings.LocalCompanyName);
        Assert.True(Settings.LocalLicenseAccepted);
        var auth = scope.ServiceProvider.GetRequiredService<ILocalAuthService>();

        Assert.False(await LocalTenantAuthHelper.SignInToLocalTenantAsync(auth, Person, tenants, "admin", "wrong", created));
        Assert.False(Person.IsPersonLogin);
        Assert.True(await LocalTenantAuthHelper.SignInToLocalTenantAsync(auth, Person, tenants, "Admin", options.AdminPassword, created));
        Assert.True(Person.IsPersonLogin);
        Assert.Equal("admin", created.LastUserLogin);
        var admin = Person.User!.Guid;

        await auth.LogOutUser(Person);
        Assert.False(await LocalTenantAuthHelper.SignInToLocalTenantWithPinAsync(auth, Person, tenants, "9999", created));
        Assert.True(await LocalTenantAuthHelper.SignInToLocalTenantWithPinAsync(auth, Person, tenants, "4321", created));
        Assert.Equal(admin, Person.User?.Guid);
    }
}
