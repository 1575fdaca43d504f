/*
 * Runs the Artemis and Callisto cloud clients against the cloud server app, which each test
 * instance starts on a port the OS picks, with a users file in its own temporary directory.
 * InitializeAsync writes that file, starts the server, reads its bound address into TestConfig,
 * and builds a service provider where TestConfig is the IApiConfigBaseProvider the clients use.
 * SignInAsync chains store look-up, login and device registration, and stores the device
 * credentials in TestConfig for the calls after it. Tests cover refusals, an unreachable server,
 * token refresh, the venue calls of the old API and the backup round trip; DisposeAsync stops
 * everything and deletes the directory.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Artemis.Shared.Api;
using Artemis.Shared.Data;
using Callisto.Api.Core;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using static Wrap.Tests.Loopback;

namespace Wrap.Tests;

// Cloud sign-in, PIN sign-in, Home, backup and restore (cloud parts): the Artemis and Callisto clients against the cloud stand-in on a free port.
public sealed class CloudApiTests : IAsyncLifetime
{
    /// <summary>
    /// One store with one user; the store ident, e-mail, password and PIN the tests send must match
    /// these values.
    /// </summary>
    private const string Users = """
        {"stores":[{"appIdent":"demo","name":"demo","venueName":"Demo Bistro","legislative":"SK",
          "users":[{"guid":"u-1","name":"Admin","email":"admin@demo.test","password":"secret","pin":"1234"}]}]}
        """;

    /// <summary>
    /// A new directory for each test instance, removed with its contents in DisposeAsync.
    /// </summary>
    private readonly string _dataDir = Directory.CreateTempSubdirectory("cloud-test").FullName;
    private readonly TestConfig _config = new();
    private WebApplication _server;
    private string _url;
    private ServiceProvider _services;

    /// <summary>
    /// Resolved from the provider on each use.
    /// </summary>
    private IApiAuthService Auth => _services.GetRequiredService<IApiAuthService>();
    private IApiBackupService Backups => _services.GetRequiredService<IApiBackupService>();

    public async Task InitializeAsync()
    {
        // Written before the server is built, as the server is given this directory as its data.
        File.WriteAllText(Path.Combine(_dataDir, "users.json"), Users);
        // Port 0 lets the OS choose a free port; Address then reads the one actually bound, which
        // the clients need.
        _server = CloudServer.CloudServerApp.Build(["--urls", "http://127.0.0.1:0", "--data", _dataDir]);
        await _server.StartAsync();
        _url = Address(_server);
        _config.ApiBaseUrl = _url;
        // The same _config instance is registered, so a later change to its ApiBaseUrl or
        // credentials is what the clients see; ServerDownGivesOffline relies on this.
        _services = new ServiceCollection()
            .AddSingleton<IApiConfigBaseProvider>(_config)
            .AddArtemisSharedApi(new ConfigurationBuilder().Build())
            .BuildServiceProvider();
    }

    public async Task DisposeAsync()
    {
        // Services are disposed before the server they call, and the directory only after the
        // server is gone.
        await _services.DisposeAsync();
        await _server.DisposeAsync();
        Directory.Delete(_dataDir, true);
    }

    /// <summary>Store look-up, e-mail sign-in and device registration, as the sign-in page runs them.</summary>
    private async Task<(LoginUserCredentials user, CredentialsTokenBase device)> SignInAsync()
    {
        var store = await Auth.IsValidUrlAsync("demo");
        var login = await Auth.LoginUserAsync("admin@demo.test", "secret", ApiLoginGrantTypes.Password, store.AppIdent, _config.DeviceId);
        Assert.True(login.IsOk());
        var device = await Auth.RegisterDeviceAsync(login.Response.UserCredentials.AccessToken, _config.DeviceId, store.AppIdent, "Till 1");
        Assert.True(device.IsOk());
        // From here on, AccessToken on the config gives the device token.
        _config.UpdateCredentials(device.Response.DeviceCredentials);
        return (login.Response, device.Response.DeviceCredentials);
    }

    [Fact]
    public async Task EmailSignInAndDeviceRegistrationGiveCredentials()
    {
        var (user, device) = await SignInAsync();

        Assert.Equal("u-1", user.User.Guid);
        Assert.True(user.User.Active);
        Assert.True(user.UserCredentials.IsValidToken());
        Assert.Equal("demo", user.UserCredentials.AppIdent);
        Assert.Equal(_config.DeviceId, device.Guid);
        Assert.False(string.IsNullOrEmpty(device.RefreshToken));
        Assert.True(device.IsValidToken());

        // PIN sign-in runs with the device token.
        var pin = await Auth.LoginUserPinAsync("1234", device.AccessToken, "demo", _config.DeviceId);
        Assert.Equal("u-1", pin.Response.User.Guid);
    }

    [Fact]
    public async Task UnknownStoreUserOrPinAreRefused()
    {
        // An unknown store gives null, not an error result.
        Assert.Null(await Auth.IsValidUrlAsync("nosuchstore"));

        var unknown = await Auth.LoginUserAsync("nobody@demo.test", "secret", ApiLoginGrantTypes.Password, "demo", _config.DeviceId);
        // Not found by the server is an answer, so IsOffline stays false and the code is 404; a
        // wrong password gives 401, and an unknown PIN 404 below.
        Assert.False(unknown.IsOk());
        Assert.False(unknown.IsOffline);
        Assert.Equal(404, unknown.Error.Code);

        var badPassword = await Auth.LoginUserAsync("admin@demo.test", "wrong", ApiLoginGrantTypes.Password, "demo", _config.DeviceId);
        Assert.Equal(401, badPassword.Error.Code);

        var (_, device) = await SignInAsync();
        Assert.Equal(404, (await Auth.LoginUserPinAsync("9999", device.AccessToken, "demo", _config.DeviceId)).Error.Code);
    }

    [Fact]
    public async Task ServerDownGivesOffline()
    {
        // FreePort returns a port nobody listens on, so every call fails to connect.
        _config.ApiBaseUrl = $"http://127.0.0.1:{FreePort()}";

        var login = await Auth.LoginUserAsync("admin@demo.test", "secret", ApiLoginGrantTypes.Password, "demo", _config.DeviceId);
        Assert.True(login.IsOffline);
        Assert.False(login.IsOk());
        Assert.Null(await Auth.IsValidUrlAsync("demo"));
        // The upload also reports offline rather than throwing.
        Assert.True((await Backups.UploadBackupAsync(new BackupUploadMetadataDto(), new MemoryStream([1]), "b.zip")).IsOffline);
    }

    [Fact]
    public async Task TokenIsRefreshedOnceWithItsRefreshToken()
    {
        var (user, _) = await SignInAsync();

        var refreshed = await Auth.RefreshAccessTokenAsync(user.UserCredentials.RefreshToken, _config.DeviceId, "demo");
        Assert.True(refreshed.IsOk());
        // Refreshing gives a new access token for the same user.
        Assert.NotEqual(user.UserCredentials.AccessToken, refreshed.Response.AccessToken);
        Assert.Equal("u-1", refreshed.Response.Guid);
        Assert.Equal("u-1", (await Auth.ValidateAccessTokenAsync(refreshed.Response.AccessToken, _config.DeviceId, "demo")).Response.User.Guid);

        // The spent refresh token is refused.
        Assert.Equal(401, (await Auth.RefreshAccessTokenAsync(user.UserCredentials.RefreshToken, _config.DeviceId, "demo")).Error.Code);
    }

    [Fact]
    public async Task VenueIdentAndInformationThroughTheOldApi()
    {
        var (user, device) = await SignInAsync();
        // The old API client is given the server address, the store and the device id directly,
        // not through the config.
        var api = new ApiRequest(_url, "demo", _config.DeviceId);

        Assert.True(api.Ping().IsSuccessStatusCode);
        Assert.Equal("demo", (await api.GetVenueIdentAsync(user.UserCredentials.AccessToken)).Response.Ident);
        var venue = await api.GetVenueInformationAsync(device.AccessToken);
        Assert.True(venue.IsSuccessStatusCode);
        Assert.Equal("Demo Bistro", venue.Response.VenueName);
        Assert.Equal("SK", venue.Response.Legislative);
        // Venue information needs the device token; the user's token is refused.
        Assert.False((await api.GetVenueInformationAsync(user.UserCredentials.AccessToken)).IsSuccessStatusCode);
    }

    [Fact]
    public async Task BackupIsUploadedListedAndDownloadedWithItsChecksum()
    {
        await SignInAsync();
        var zip = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable after the archive is disposed, and disposing the
        // writer and the archive first puts the whole zip in it before it is hashed.
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            using (var writer = new StreamWriter(archive.CreateEntry("manifest.json").Open()))
                writer.Write("{\"Name\":\"Till 1\"}");
        // Lowercase hex SHA-256 of the exact bytes uploaded; the download must give back the same
        // value.
        var sha = Convert.ToHexString(SHA256.HashData(zip.ToArray())).ToLowerInvariant();
        // Rewound, as writing left the position at the end.
        zip.Position = 0;
        var meta = new BackupUploadMetadataDto { Name = "Till 1", DeviceId = _config.DeviceId, AppIdent = "demo", AppVersion = "1.0.1", DbSchemaVersion = 3, Sha256 = sha, SizeBytes = zip.Length };

        var upload = await Backups.UploadBackupAsync(meta, zip, "backup.demo.dev-1.20250101000000.zip");
        Assert.NotNull(upload.Response?.Id);

        var list = await Backups.GetBackupsAsync(deviceName: null, deviceId: _config.DeviceId, take: 10, skip: 0);
        Assert.Equal(upload.Response.Id, Assert.Single(list.Response).Id);
        // The list is filtered by device id, so another device sees nothing.
        Assert.Empty((await Backups.GetBackupsAsync(deviceName: null, deviceId: "other", take: 10, skip: 0)).Response);

        var dest = Path.Combine(_dataDir, "restore.zip");
        var (ok, downloaded) = await Backups.DownloadBackupAsync(upload.Response.Id, dest);
        Assert.True(ok);
        Assert.Equal(sha, downloaded.Sha256);
        // Hashing the downloaded file checks its bytes, not just the checksum the server reports.
        Assert.Equal(sha, Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(dest))).ToLowerInvariant());
        Assert.Equal(3, downloaded.DbSchemaVersion);
    }

    /// <summary>
    /// Fixed device id and store ident; the base URL can be changed and the credentials set or
    /// cleared.
    /// </summary>
    private sealed class TestConfig : IApiConfigBaseProvider
    {
        public string DeviceId => "dev-1";
        public string AppIdent => "demo";
        public CredentialsTokenBase Credentials { get; private set; }
        public string AccessToken => Credentials?.AccessToken;
        public string ApiBaseUrl { get; set; }
        public void UpdateCredentials(CredentialsTokenBase credentials) => Credentials = credentials;
        public void ClearCredentials() => Credentials = null;
    }
}
