/*
 * Talks to the old cloud API through one static HttpClient shared by every ApiRequest, prefixing
 * each path with the instance's URL and "/api". Request stamps each message with the optional
 * bearer, the store and device headers and the optional User-Agent. SendAsync and its blocking
 * twin Send hand the answer to Read, which turns an error status into an ApiResponse rather than
 * an exception. Links for the web app are built from the same URL without "/api".
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Callisto.Api.Data.Response;

namespace Callisto.Api.Core;

/// <summary>The answer of one call of the old cloud API.</summary>
public class ApiResponse
{
    /// <summary>
    /// False for every non-success status; Message then holds the raw body.
    /// </summary>
    public bool IsSuccessStatusCode { get; set; }
    public string Message { get; set; }
}

public class ApiResponse<T> : ApiResponse
{
    public T Response { get; set; }
}

/// <summary>
/// Client of the old cloud API at one URL, for one store (app ident) and device. Calls carry the user or device
/// token given to them; a server that cannot be reached throws (the callers catch it).
/// </summary>
public class ApiRequest
{
    /// <summary>
    /// A single client for all instances reuses sockets. The five-minute connection lifetime makes
    /// pooled connections reopen, so DNS changes are picked up. A call longer than 30 s throws
    /// TaskCanceledException to the caller.
    /// </summary>
    private static readonly HttpClient Http = new(new SocketsHttpHandler { PooledConnectionLifetime = TimeSpan.FromMinutes(5) }) { Timeout = TimeSpan.FromSeconds(30) };
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly string _url;
    private readonly string _appIdent;
    private readonly string _deviceId;

    public ApiRequest(string url, string appIdent, string deviceId)
    {
        // A null URL becomes empty, and a trailing '/' is dropped so "/api" joins without a double
        // slash.
        _url = (url ?? string.Empty).TrimEnd('/');
        _appIdent = appIdent;
        _deviceId = deviceId;
    }

    public string UserAgent { get; set; }

    private HttpRequestMessage Request(HttpMethod method, string path, string token, object body = null)
    {
        var request = new HttpRequestMessage(method, _url + "/api" + path);
        if (!string.IsNullOrEmpty(token)) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        // Both headers go on every request, empty when the value is null; TryAddWithoutValidation
        // skips header-format checks.
        request.Headers.TryAddWithoutValidation("X-App-Ident", _appIdent ?? string.Empty);
        request.Headers.TryAddWithoutValidation("X-Device-Id", _deviceId ?? string.Empty);
        // Added per message rather than on the shared HttpClient, so instances with different
        // agents do not affect each other.
        if (!string.IsNullOrEmpty(UserAgent)) request.Headers.TryAddWithoutValidation("User-Agent", UserAgent);
        if (body is not null) request.Content = JsonContent.Create(body, body.GetType(), options: JsonOptions);
        return request;
    }

    private static async Task<ApiResponse<T>> Read<T>(HttpResponseMessage response)
    {
        // Disposes the answer once its body is read, on both the error path and the success path.
        using (response)
        {
            var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            // An error status never throws: the answer's text goes to Message, and Response stays
            // default.
            if (!response.IsSuccessStatusCode) return new ApiResponse<T> { Message = text };
            // An empty success body gives default instead of a JSON parse exception.
            return new ApiResponse<T> { IsSuccessStatusCode = true, Response = text.Length == 0 ? default : JsonSerializer.Deserialize<T>(text, JsonOptions) };
        }
    }

    /// <summary>
    /// A failure to reach the server is not caught here and surfaces as the exception of the
    /// awaited task.
    /// </summary>
    private async Task<ApiResponse<T>> SendAsync<T>(HttpMethod method, string path, string token, object body = null)
        => await Read<T>(await Http.SendAsync(Request(method, path, token, body)).ConfigureAwait(false)).ConfigureAwait(false);

    /// <summary>
    /// HttpClient.Send makes the request itself synchronous; the async Read is then blocked on.
    /// </summary>
    private ApiResponse<T> Send<T>(HttpMethod method, string path, string token)
        => Read<T>(Http.Send(Request(method, path, token))).GetAwaiter().GetResult();

    /// <summary>
    /// Callers get only IsSuccessStatusCode and Message; the body is parsed as object and dropped.
    /// </summary>
    public ApiResponse Ping() => Send<object>(HttpMethod.Get, "/ping", null);

    public ApiResponse<ApiTokenResponse> ValidAccessToken(string userToken) => Send<ApiTokenResponse>(HttpMethod.Get, "/token", userToken);

    public Task<ApiResponse<ApiGetVenueIdentResponse>> GetVenueIdentAsync(string userToken) => SendAsync<ApiGetVenueIdentResponse>(HttpMethod.Get, "/venue/ident", userToken);

    public ApiResponse<ApiGetVenueIdentResponse> GetVenueIdent(string userToken) => Send<ApiGetVenueIdentResponse>(HttpMethod.Get, "/venue/ident", userToken);

    public Task<ApiResponse<ApiGetVenueInformationResponse>> GetVenueInformationAsync(string deviceToken) => SendAsync<ApiGetVenueInformationResponse>(HttpMethod.Get, "/venue/information", deviceToken);

    public async Task<ApiResponse> LogoutUserAsync(string userToken) => await SendAsync<object>(HttpMethod.Post, "/logout", userToken).ConfigureAwait(false);

    /// <summary>Registers this device (the id given at construction) with the user's store.</summary>
    public Task<ApiResponse<ApiRegisterDeviceResponse>> RegisterDeviceAsync(string userToken) => SendAsync<ApiRegisterDeviceResponse>(HttpMethod.Post, "/device/register", userToken);

    /// <summary>
    /// The new name goes in a JSON body {"name":...}, authorized by the device token.
    /// </summary>
    public async Task<ApiResponse> UpdateDeviceNameAsync(string deviceToken, string name)
        => await SendAsync<object>(HttpMethod.Put, "/device/name", deviceToken, new { name }).ConfigureAwait(false);

    /// <summary>Stores one device's configuration (its codes joined by "; " and its JSON) on the server.</summary>
    public async Task<ApiResponse> SetDeviceConfigurationAsync(string deviceToken, string codes, string configuration)
        => await SendAsync<object>(HttpMethod.Put, "/device/configuration", deviceToken, new { codes, configuration }).ConfigureAwait(false);

    public async Task<ApiResponse> SetPhoneStateAsync(string deviceToken, int state, string phoneNo, int direction)
        => await SendAsync<object>(HttpMethod.Post, "/device/phone-state", deviceToken, new { state, phoneNo, direction }).ConfigureAwait(false);

    public async Task<ApiResponse> SetGPSPositionAsync(string deviceToken, double latitude, double longitude, double altitude, DateTime time)
        => await SendAsync<object>(HttpMethod.Post, "/device/gps", deviceToken, new { latitude, longitude, altitude, time }).ConfigureAwait(false);

    public async Task<ApiResponse> LogEventAsync(string userToken, string subject, string data, int? type, DateTime? time)
        => await SendAsync<object>(HttpMethod.Post, "/log", userToken, new { subject, data, type, time }).ConfigureAwait(false);

    /// <summary>Path of the web app that signs the user in with the token (the caller puts the web host before it).</summary>
    public string GetOpenAppUrlPath(string userToken) => "/open?token=" + Uri.EscapeDataString(userToken ?? string.Empty);

    public string GetOpenAppUrl(string userToken) => _url + GetOpenAppUrlPath(userToken);

    public string GetOpenDisplayAppUrlPath(string deviceToken) => "/display?token=" + Uri.EscapeDataString(deviceToken ?? string.Empty);

    public string GetOpenDisplayAppUrl(string userToken) => _url + GetOpenDisplayAppUrlPath(userToken);
}
