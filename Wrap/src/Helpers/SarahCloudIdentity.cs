using Artemis.Shared.Api;

namespace Wrap.Helpers;

/// <summary>This Sarah's identity towards the cloud channels (Pom server, MSS hub).</summary>
public static class SarahCloudIdentity
{
    /// <summary>The device's cloud access token (device registration), or empty.</summary>
    public static string AccessKey => AppServices.GetService<IApiConfigBaseProvider>()?.AccessToken ?? string.Empty;

    /// <summary>The key this instance has on the hub: the profile's client key, else the device id.</summary>
    public static string InstanceKey => string.IsNullOrWhiteSpace(Settings.Sarah.ClientKey) ? Settings.DeviceID : Settings.Sarah.ClientKey;
}
