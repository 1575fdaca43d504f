/*
 * Sends one GET to Sarah's state endpoint on the loopback address. It logs the status and body,
 * and reports success plus a status line.
 */
using Microsoft.Extensions.Logging;
using Sarah;

namespace Wrap.Helpers;

/// <summary>Checks that Sarah's local HTTP server answers; the details go to the log.</summary>
public static class SarahConnectionDiagnostics
{
    public static async Task<(bool httpOk, string httpCode)> RunAsync()
    {
        // The port comes from the loaded config, else from the default local HTTP port when there
        // is no config.
        var url = $"http://127.0.0.1:{GlobalSarah.Config?.POSServerPort ?? SarahServerInfo.HttpLocalhostPort}/api/v1/state";
        try
        {
            // After a five-second timeout, as after a connection error, the catch returns false
            // with the message.
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
            using var response = await client.GetAsync(url);
            var text = $"HTTP {(int)response.StatusCode} {response.ReasonPhrase} ({url})";
            LogTools.Log?.LogInformation("Sarah diagnostics: {text}: {body}", text, await response.Content.ReadAsStringAsync());
            // httpOk is true only for 2xx codes.
            return (response.IsSuccessStatusCode, text);
        }
        catch (Exception ex)
        {
            LogTools.Log?.LogWarning(ex, "Sarah diagnostics: {url}", url);
            return (false, $"HTTP: {ex.Message} ({url})");
        }
    }
}
