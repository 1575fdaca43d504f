namespace Wrap.Helpers;

/// <summary>Keys of the help pages (WebUrl.GetURL): one per screen, under the manual's key.</summary>
public static class HelpKeys
{
    public const string Root = "posmanazer2";

    /// <summary>The help key of a screen: "sarah-setup" → "posmanazer2.sarah-setup".</summary>
    public static string ForSlug(string slug) => $"{Root}.{slug}";
}
