namespace Wrap.Components;

/// <summary>A button that is disabled while the work it started runs (IsBusy).</summary>
public class ActivityButton : Button
{
    public static readonly BindableProperty IsBusyProperty = BindableProperty.Create(
        nameof(IsBusy), typeof(bool), typeof(ActivityButton), false,
        propertyChanged: (b, o, n) => ((ActivityButton)b).RefreshIsEnabledProperty());

    public bool IsBusy
    {
        get => (bool)GetValue(IsBusyProperty);
        set => SetValue(IsBusyProperty, value);
    }

    protected override bool IsEnabledCore => base.IsEnabledCore && !IsBusy;
}
