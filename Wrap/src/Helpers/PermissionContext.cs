namespace Wrap.Helpers;

/// <summary>What a save is about to switch on, so PermissionsGate asks only for the permissions it needs.</summary>
public class PermissionContext
{
    public bool AppAutoStart { get; init; }
    public bool SarahAutoStart { get; init; }
    public bool DiscoveryServer { get; init; }
}
