namespace Wrap.Components;

/// <summary>
/// A button that cannot be pressed again while its action runs: IsBusy (bound to the view model's
/// busy flag) disables it on top of IsEnabled and the command's CanExecute.
/// </summary>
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
