using CommunityToolkit.Mvvm.ComponentModel;
using Wrap.Helpers;
using Wrap.Properties;

namespace Wrap.Models;

/// <summary>A row of the permission check: the permission, its state and the button that grants it.</summary>
public partial class PermissionCheckItem : ObservableObject
{
    public PermissionCheckItem(AppPermissionState state)
    {
        // Kind is set before Update because Title and Why are built from it.
        Kind = state.Kind;
        Update(state);
    }

    public AppPermissionKind Kind { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusText), nameof(StatusColor), nameof(ShowAction))]
    private bool _isGranted;

    [ObservableProperty]
    private bool _isCritical;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ActionText))]
    private bool _canRequestInApp;

    /// <summary>
    /// The resource key is e.g. "Permission" + Kind + "Title"; a missing resource falls back to the
    /// kind's name.
    /// </summary>
    public string Title => AppResources.ResourceManager.GetString($"Permission{Kind}Title", AppResources.Culture) ?? Kind.ToString();
    public string Why => AppResources.ResourceManager.GetString($"Permission{Kind}Why", AppResources.Culture) ?? string.Empty;
    public string StatusText => IsGranted ? AppResources.PermissionsCheckStatusOk : AppResources.PermissionsCheckStatusMissing;
    public Color StatusColor => IsGranted ? Color.FromArgb("#40BA31") : Color.FromArgb("#C25B56");
    public string ActionText => CanRequestInApp ? AppResources.PermissionsCheckBtnAllow : AppResources.PermissionsCheckBtnOpenSettings;
    /// <summary>
    /// The action button shows only while the permission is missing.
    /// </summary>
    public bool ShowAction => !IsGranted;

    public void Update(AppPermissionState state)
    {
        IsGranted = state.IsGranted;
        IsCritical = state.IsCritical;
        CanRequestInApp = state.CanRequestInApp;
    }
}
