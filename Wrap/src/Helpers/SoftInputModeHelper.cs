namespace Wrap.Helpers;

/// <summary>
/// The soft-keyboard mode of the window (Android's adjustResize/adjustPan), set by the sign-in and
/// web view pages. A Windows window has no soft-input mode: the on-screen keyboard overlays it and
/// the pages scroll their focused field into view themselves, so there is nothing to switch here.
/// </summary>
public static class SoftInputModeHelper
{
    public static void UseAdjustResize() { }

    public static void RestorePrevious() { }

    public static void ApplyForWebUrl(string? url) { }
}
