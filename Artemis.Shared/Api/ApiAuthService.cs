/*
 * Wraps each sign-in server endpoint as one HTTP call, built by ArtemisHttpClient.Request and sent
 * by SendAsync against the configured base URL. Every method except the store lookup hands back
 * the ApiResult with its offline and error flags intact. The store lookup unwraps the result to
 * its answer alone, so the reason for a failure is lost. Calls share no state beyond the injected
 * client and configuration.
 */
using Artemis.Shared.Data;
using static Artemis.Shared.ArtemisHttpClient;

namespace Artemis.Shared.Api;

/// <summary>Sign-in server client: store lookup, e-mail/PIN login, device registration, token refresh and validation.</summary>
public class ApiAuthService : IApiAuthService
{
    private readonly HttpClient _http;
    private readonly IApiConfigBaseProvider _config;

    public ApiAuthService(HttpClient http, IApiConfigBaseProvider config)
    {
        _http = http;
        _config = config;
    }

    /// <summary>
    /// Read on each call, so a base URL changed in the configuration applies to the next request.
    /// </summary>
    private string BaseUrl => _config.ApiBaseUrl;

    /// <summary>Null when the store is unknown or the server cannot be reached.</summary>
    public async Task<ApiResponseBase> IsValidUrlAsync(string appIdent, CancellationToken ct = default)
        => (await SendAsync<ApiResponseBase>(_http, Request(HttpMethod.Get, BaseUrl, "/auth/store/" + Uri.EscapeDataString(appIdent ?? "")), ct).ConfigureAwait(false)).Response;

    /// <summary>
    /// Sends no bearer header. The grant type goes as its enum name, e.g. "Password", and the
    /// anonymous object's properties are serialized camelCase by the web JSON defaults.
    /// </summary>
    public Task<ApiResult<LoginUserCredentials>> LoginUserAsync(string email, string password, ApiLoginGrantTypes grantType, string appIdent, string deviceId, CancellationToken ct = default)
        => SendAsync<LoginUserCredentials>(_http, Request(HttpMethod.Post, BaseUrl, "/auth/login", null, new { email, password, grantType = grantType.ToString(), appIdent, deviceId }), ct);

    /// <summary>
    /// The device token goes as the bearer header, while the PIN travels in the JSON body.
    /// </summary>
    public Task<ApiResult<LoginUserCredentials>> LoginUserPinAsync(string pin, string deviceAccessToken, string appIdent, string deviceId, CancellationToken ct = default)
        => SendAsync<LoginUserCredentials>(_http, Request(HttpMethod.Post, BaseUrl, "/auth/login/pin", deviceAccessToken, new { pin, appIdent, deviceId }), ct);

    /// <summary>
    /// Authorized by the user's token from a login, not the device token; the answer carries the
    /// device's own credentials.
    /// </summary>
    public Task<ApiResult<RegisterDeviceResponse>> RegisterDeviceAsync(string userAccessToken, string deviceId, string appIdent, string deviceName, CancellationToken ct = default)
        => SendAsync<RegisterDeviceResponse>(_http, Request(HttpMethod.Post, BaseUrl, "/auth/device", userAccessToken, new { deviceId, appIdent, deviceName }), ct);

    /// <summary>
    /// Refresh and validation both send the token in the JSON body and no Authorization header.
    /// </summary>
    public Task<ApiResult<CredentialsTokenBase>> RefreshAccessTokenAsync(string token, string deviceId, string appIdent, CancellationToken ct = default)
        => SendAsync<CredentialsTokenBase>(_http, Request(HttpMethod.Post, BaseUrl, "/auth/refresh", null, new { token, deviceId, appIdent }), ct);

    public Task<ApiResult<ValidateAccessTokenResponse>> ValidateAccessTokenAsync(string token, string deviceId, string appIdent, CancellationToken ct = default)
        => SendAsync<ValidateAccessTokenResponse>(_http, Request(HttpMethod.Post, BaseUrl, "/auth/validate", null, new { token, deviceId, appIdent }), ct);
}
