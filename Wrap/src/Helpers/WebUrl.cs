namespace Wrap.Helpers;

/// <summary>Addresses of the maker's web (help, licence, sign-up) and opening them in the browser.</summary>
public static partial class WebUrl
{
    /// <summary>The web page of a key, e.g. "posmanazer2.navody" (the site's "?key=" pages).</summary>
    public static string GetURL(string key) => $"https://www.{Settings.WebBasicCoreDomain}/?key={Uri.EscapeDataString(key)}";

    /// <summary>Opens the address in the system browser; false when it cannot be opened.</summary>
    public static async Task<bool> OpenURL(string url)
    {
        try
        {
            return await Launcher.Default.OpenAsync(new Uri(url));
        }
        catch (Exception ex)
        {
            LogTools.LogWarning(nameof(WebUrl), $"OpenURL {url}: {ex.Message}");
            return false;
        }
    }
}
