namespace Wrap.Helpers;

public static partial class WebUrl
{
    /// <summary>
    /// The maker's "try it" page in the user's language: "skusit" (sk), "try" (en), "zkusit" (cs),
    /// a page of the site's root.
    /// </summary>
    public static string GetTryURL(string key) => $"https://www.{Settings.WebBasicCoreDomain}/{Uri.EscapeDataString(key)}";

    /// <summary>
    /// The query parameters the web app reads about this app, appended to an address that has a
    /// query already: language, app version and device.
    /// </summary>
    public static string GetParams() =>
        $"&lang={Uri.EscapeDataString(Settings.CultureInfo ?? string.Empty)}" +
        $"&appVersion={Uri.EscapeDataString(AppInfo.Current.VersionString)}" +
        $"&deviceId={Uri.EscapeDataString(Settings.DeviceID ?? string.Empty)}";

    /// <summary>The parameters of the support page: those of <see cref="GetParams"/> and the store.</summary>
    public static string GetSupportParams() =>
        GetParams() + $"&store={Uri.EscapeDataString(Settings.Subdomain ?? string.Empty)}";

    /// <summary>A mailto: or tel: address goes to the mail or phone app (true); any other is left to the caller.</summary>
    public static async Task<bool> OpenIfUriIsMailtoOrPhoneNumber(Uri uri)
    {
        if (uri.Scheme != Uri.UriSchemeMailto && uri.Scheme != "tel")
            return false;
        try
        {
            await Launcher.Default.OpenAsync(uri).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            LogTools.LogWarning(nameof(WebUrl), $"OpenIfUriIsMailtoOrPhoneNumber {uri.Scheme}: {ex.Message}");
        }
        return true;
    }
}
