/*
 * Adds to every HttpClient the factory builds a User-Agent made of the app name and version, the
 * platform and OS version, and the device name.
 */
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Options;

namespace Wrap.Helpers;

/// <summary>Gives every HttpClient the factory makes (named or not) the app's User-Agent.</summary>
public sealed class GlobalUserAgentConfiguration : IConfigureNamedOptions<HttpClientFactoryOptions>
{
    /// <summary>
    /// The unnamed overload routes to the default name, so both paths add the same action.
    /// </summary>
    public void Configure(HttpClientFactoryOptions options) => Configure(Options.DefaultName, options);

    /// <summary>
    /// TryAddWithoutValidation keeps the built text as it is, without header format checks.
    /// </summary>
    public void Configure(string? name, HttpClientFactoryOptions options) =>
        options.HttpClientActions.Add(client => client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent",
            $"{AppInfo.Name}/{AppInfo.VersionString} ({DeviceInfo.Platform} {DeviceInfo.VersionString}; {Settings.DeviceName})"));
}
