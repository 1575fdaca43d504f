/*
 * Declares an attached bindable property Hint of type AutofillHintKind, defaulting to None, with
 * the static GetHint/SetHint pair that XAML uses to set it on any BindableObject.
 */
namespace Wrap.Helpers;

public static class AutofillHints
{
    public static readonly BindableProperty HintProperty =
        BindableProperty.CreateAttached(
            "Hint",
            typeof(AutofillHintKind),
            typeof(AutofillHints),
            AutofillHintKind.None);

    public static AutofillHintKind GetHint(BindableObject view)
    {
        return (AutofillHintKind)view.GetValue(HintProperty);
    }

    public static void SetHint(BindableObject view, AutofillHintKind value)
    {
        view.SetValue(HintProperty, value);
    }
}
