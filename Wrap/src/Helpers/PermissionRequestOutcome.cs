namespace Wrap.Helpers;

public enum PermissionRequestOutcome
{
    Granted,
    Denied,
    /// <summary>The app cannot ask; the user grants it in the system settings.</summary>
    NeedsSystemSettings,
}
