namespace Wrap.Helpers;

/// <summary>How the Sarah configuration file was last loaded (SarahSettingsMethods.LoadState).</summary>
public enum SarahConfigLoadState
{
    NotLoaded,
    Loaded,
    Failed,
    RecoveredFromBackup,
    NotFound,
}
