namespace Wrap.Helpers;

/// <summary>One permission as PermissionsGate found it.</summary>
public record AppPermissionState(AppPermissionKind Kind, bool IsGranted, bool IsCritical, bool CanRequestInApp);
