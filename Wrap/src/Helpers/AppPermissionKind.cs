namespace Wrap.Helpers;

/// <summary>The permissions the permission check lists (their texts: AppResources Permission{Kind}Title/Why).</summary>
public enum AppPermissionKind
{
    Notifications,
    NearbyWifi,
    Battery,
    Overlay,
}
