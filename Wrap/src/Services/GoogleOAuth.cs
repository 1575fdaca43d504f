/*
 * Google Drive OAuth. GoogleOAuthFlowService opens the authorize page in the external browser,
 * takes the redirect on a loopback HTTP listener, checks the state and passes the code to
 * GoogleOAuthTokenProvider. The provider posts form requests to the API's token endpoint and keeps
 * the answer in memory and in SecureStorage. When the access token is within a minute of expiring,
 * it is renewed with the refresh token. Stored tokens are loaded once, starting in the
 * constructor.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json.Serialization;
using Artemis.Shared.Api;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;
using Wrap.Helpers;

namespace Wrap.Services;

/// <summary>
/// The Google account's OAuth tokens for Drive backups, kept in SecureStorage; the access token is
/// renewed with the refresh token at {ApiBaseUrl}/oauth/token.
/// </summary>
public class GoogleOAuthTokenProvider : IGoogleOAuthTokenProvider
{
    private const string StorageKey = "google.oauth";
    /// <summary>
    /// One HttpClient serves every token request; a request running past 30 seconds ends in an
    /// exception rather than returning false.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private readonly IApiConfigBaseProvider _config;
    private Tokens? _tokens;

    public GoogleOAuthTokenProvider(IApiConfigBaseProvider config)
    {
        _config = config;
        // The load runs without being awaited here; GetAccessTokenAsync awaits this task first, so
        // it cannot answer null just because the stored tokens are not read yet.
        InitializationTask = LoadAsync();
    }

    /// <summary>Done when the stored tokens are read.</summary>
    public Task InitializationTask { get; }

    /// <summary>
    /// Connected means a refresh token is held, not that the current access token is still valid.
    /// </summary>
    public bool IsConnected => !string.IsNullOrEmpty(_tokens?.RefreshToken);

    /// <summary>
    /// Trimming the slash makes a base URL with or without a trailing '/' give the same token URL.
    /// </summary>
    internal string TokenUrl => _config.ApiBaseUrl.TrimEnd('/') + "/oauth/token";

    internal string AuthorizeUrl(string redirectUri, string state) =>
        _config.ApiBaseUrl.TrimEnd('/') + "/oauth/authorize?response_type=code&scope=drive.file&redirect_uri="
        + Uri.EscapeDataString(redirectUri) + "&state=" + Uri.EscapeDataString(state);

    public void ClearTokens()
    {
        _tokens = null;
        SecureStorage.Default.Remove(StorageKey);
    }

    public async Task<string?> GetAccessTokenAsync(CancellationToken ct = default)
    {
        await InitializationTask.ConfigureAwait(false);
        if (_tokens == null) return null;
        // A token valid for more than one more minute is returned as it is. Otherwise a refresh is
        // posted, and a failed refresh yields null.
        if (_tokens.ExpiresAt > DateTime.UtcNow.AddMinutes(1)) return _tokens.AccessToken;
        return await RequestAsync(new() { ["grant_type"] = "refresh_token", ["refresh_token"] = _tokens.RefreshToken! }, ct).ConfigureAwait(false)
            ? _tokens.AccessToken : null;
    }

    /// <summary>Exchanges the code of the browser's sign-in for the tokens.</summary>
    internal Task<bool> ExchangeCodeAsync(string code, string redirectUri, CancellationToken ct) =>
        RequestAsync(new() { ["grant_type"] = "authorization_code", ["code"] = code, ["redirect_uri"] = redirectUri }, ct);

    private async Task<bool> RequestAsync(Dictionary<string, string> form, CancellationToken ct)
    {
        using var response = await Http.PostAsync(TokenUrl, new FormUrlEncodedContent(form), ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode) return false;
        var answer = await response.Content.ReadFromJsonAsync<TokenAnswer>(ct).ConfigureAwait(false);
        if (string.IsNullOrEmpty(answer?.AccessToken)) return false;
        // When the answer has no refresh token, the previous one is kept. ExpiresAt uses the local
        // clock: expires_in 3600 received now gives now plus one hour.
        _tokens = new Tokens(answer.AccessToken, answer.RefreshToken ?? _tokens?.RefreshToken, DateTime.UtcNow.AddSeconds(answer.ExpiresIn));
        await SecureStorage.Default.SetAsync(StorageKey, System.Text.Json.JsonSerializer.Serialize(_tokens)).ConfigureAwait(false);
        return true;
    }

    private async Task LoadAsync()
    {
        try
        {
            var json = await SecureStorage.Default.GetAsync(StorageKey).ConfigureAwait(false);
            _tokens = string.IsNullOrEmpty(json) ? null : System.Text.Json.JsonSerializer.Deserialize<Tokens>(json);
        }
        catch (Exception ex)
        {
            LogTools.LogWarning(nameof(GoogleOAuthTokenProvider), "Google tokens can't be read. " + ex.Message);
        }
    }

    private sealed record Tokens(string AccessToken, string? RefreshToken, DateTime ExpiresAt);

    private sealed record TokenAnswer(
        [property: JsonPropertyName("access_token")] string AccessToken,
        [property: JsonPropertyName("refresh_token")] string? RefreshToken,
        [property: JsonPropertyName("expires_in")] int ExpiresIn);
}

/// <summary>
/// The browser sign-in to Google: opens the authorize page and takes the code on a loopback
/// address (http://127.0.0.1:port/), then the tokens.
/// </summary>
public class GoogleOAuthFlowService
{
    private static readonly TimeSpan SignInTimeout = TimeSpan.FromMinutes(3);
    private readonly GoogleOAuthTokenProvider _tokens;

    public GoogleOAuthFlowService(IGoogleOAuthTokenProvider tokens) => _tokens = (GoogleOAuthTokenProvider)tokens;

    public async Task<bool> SignInAsync()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // Port 0 lets the OS choose a free port. The TcpListener only learns that number and is
        // stopped, so the HttpListener can bind the same port as the redirect URI.
        var redirectUri = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/";
        listener.Stop();
        using var http = new HttpListener();
        http.Prefixes.Add(redirectUri);
        http.Start();
        // Random state sent with the authorize request; the redirect must return it unchanged, or
        // it is not accepted as this sign-in's answer.
        var state = Guid.NewGuid().ToString("N");
        await Browser.Default.OpenAsync(_tokens.AuthorizeUrl(redirectUri, state), BrowserLaunchMode.External);

        var contextTask = http.GetContextAsync();
        // If no redirect arrives within three minutes, the sign-in returns false.
        if (await Task.WhenAny(contextTask, Task.Delay(SignInTimeout)) != contextTask) return false;
        var context = await contextTask;
        var code = context.Request.QueryString["code"];
        var ok = context.Request.QueryString["state"] == state && !string.IsNullOrEmpty(code);
        // The browser gets a plain-text result page before the code exchange starts.
        var page = System.Text.Encoding.UTF8.GetBytes(ok ? "Signed in. You may close this window." : "Sign-in failed.");
        context.Response.ContentType = "text/plain; charset=utf-8";
        await context.Response.OutputStream.WriteAsync(page);
        context.Response.Close();

        // Only a matching state with a non-empty code reaches the exchange, and the Settings flag
        // is set only once the tokens are stored.
        ok = ok && await _tokens.ExchangeCodeAsync(code!, redirectUri, CancellationToken.None);
        if (ok) Settings.LocalGoogleDriveConnected = true;
        return ok;
    }
}
