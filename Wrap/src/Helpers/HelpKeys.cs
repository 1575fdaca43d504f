namespace Wrap.Helpers;

/// <summary>
/// The help page key of a screen: the screens' pages live under the manual's root key
/// ("posmanazer2.navody", BaseViewModel.HelpKeyRef), e.g. "setup-backup" -> "posmanazer2.navody.setup-backup".
/// </summary>
public static class HelpKeys
{
    public const string Root = "posmanazer2.navody";

    public static string ForSlug(string slug) => string.IsNullOrWhiteSpace(slug) ? Root : $"{Root}.{slug}";
}
