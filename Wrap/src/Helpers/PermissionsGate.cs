namespace Wrap.Helpers;

/// <summary>
/// The runtime permissions the app needs (notifications; on Android terminals also nearby Wi-Fi
/// for the discovery server, and battery-optimisation and overlay exemptions for the services that
/// start by themselves), and whether the user has reviewed them for this app version. A Windows
/// PC grants all of them to an installed app without a prompt, so here they are all granted and
/// the check is never offered (IsSupportedPlatform).
/// </summary>
public static class PermissionsGate
{
    private const string ReviewedVersionKey = "permissions_reviewed_version";
    private const string ReviewSkippedKey = "permissions_review_skipped";

    public static bool IsSupportedPlatform => DeviceInfo.Platform == DevicePlatform.Android;

    public static Task<IReadOnlyList<AppPermissionState>> EvaluateAsync()
    {
        IReadOnlyList<AppPermissionState> states =
        [
            new AppPermissionState(AppPermissionKind.Notifications, IsGranted: true, IsCritical: false, CanRequestInApp: true),
        ];
        return Task.FromResult(states);
    }

    public static async Task<PermissionRequestOutcome> RequestAsync(AppPermissionKind kind)
    {
        var state = (await EvaluateAsync()).FirstOrDefault(s => s.Kind == kind);
        if (state is null || state.IsGranted)
            return PermissionRequestOutcome.Granted;
        return state.CanRequestInApp ? PermissionRequestOutcome.Denied : PermissionRequestOutcome.NeedsSystemSettings;
    }

    public static void OpenSystemSettings(AppPermissionKind kind, bool trackForReevaluation)
    {
        try
        {
            AppInfo.Current.ShowSettingsUI();
        }
        catch (Exception ex)
        {
            LogTools.LogWarning(nameof(PermissionsGate), $"Nastavenia systemu pre {kind} sa nepodarilo otvorit: {ex.Message}");
        }
    }

    /// <summary>
    /// Asks for what the context switches on; false when a critical one stays missing (the caller
    /// then saves nothing).
    /// </summary>
    public static async Task<bool> EnsureGrantedInteractiveAsync(PermissionContext ctx)
    {
        var needed = new List<AppPermissionKind> { AppPermissionKind.Notifications };
        if (ctx.DiscoveryServer) needed.Add(AppPermissionKind.NearbyWifi);
        if (ctx.AppAutoStart || ctx.SarahAutoStart) needed.AddRange([AppPermissionKind.Battery, AppPermissionKind.Overlay]);
        foreach (var state in (await EvaluateAsync()).Where(s => needed.Contains(s.Kind) && !s.IsGranted))
        {
            if (await RequestAsync(state.Kind) != PermissionRequestOutcome.Granted && state.IsCritical)
                return false;
        }
        return true;
    }

    /// <summary>The check is offered once per app version, when a permission is missing.</summary>
    public static async Task<bool> ShouldPromptAsync()
    {
        if (!IsSupportedPlatform || Preferences.Default.Get(ReviewedVersionKey, string.Empty) == AppInfo.Current.VersionString)
            return false;
        return (await EvaluateAsync()).Any(s => !s.IsGranted);
    }

    public static void MarkReviewDone()
    {
        Preferences.Default.Set(ReviewedVersionKey, AppInfo.Current.VersionString);
        Preferences.Default.Set(ReviewSkippedKey, false);
    }

    public static void MarkReviewSkipped()
    {
        Preferences.Default.Set(ReviewedVersionKey, AppInfo.Current.VersionString);
        Preferences.Default.Set(ReviewSkippedKey, true);
    }

    /// <summary>A new app version asks for the review again.</summary>
    public static void SyncVersionAtStartup()
    {
        var reviewed = Preferences.Default.Get(ReviewedVersionKey, string.Empty);
        if (!string.IsNullOrEmpty(reviewed) && reviewed != AppInfo.Current.VersionString)
            Preferences.Default.Remove(ReviewedVersionKey);
    }

    public static async Task LogStateAsync(string reason)
    {
        var states = await EvaluateAsync();
        LogTools.LogInfo(nameof(PermissionsGate), $"Stav prav ({reason}): " +
            string.Join(", ", states.Select(s => $"{s.Kind}={(s.IsGranted ? "OK" : "CHYBA")}")));
    }
}
