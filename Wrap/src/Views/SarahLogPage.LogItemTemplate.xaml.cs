/*
 * Builds the view for one list item: a rounded, padded border holding a single-line label bound to
 * the item itself, with light and dark colours taken from the application's resources.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;

namespace Wrap.Views;

public partial class SarahLogPage : BaseContentPage
{
    private sealed partial class LogItemTemplate
    {
        internal object LoadDataTemplate()
        {
            // The current application is assumed to exist, and each resource key must be present
            // and hold the cast type, or building throws.
            var resources = Application.Current!.Resources;

            var border = new Border
            {
                Padding = new Thickness(8, 6),
                Margin = new Thickness(0, 0, 0, 4),
                StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(4) },
            };
            // The first colour applies in the light theme and the second in the dark theme.
            border.SetAppThemeColor(VisualElement.BackgroundColorProperty, (Color)resources["Gray100"], (Color)resources["Gray800"]);

            var label = new Label
            {
                FontSize = (double)resources["FontSizeXSmall"],
                LineBreakMode = LineBreakMode.TailTruncation,
            };
            // Path "." binds to the item itself, so its text form is shown.
            label.SetBinding(Label.TextProperty, new Binding("."));
            label.SetAppThemeColor(Label.TextColorProperty, (Color)resources["Gray900"], (Color)resources["Gray100"]);

            border.Content = label;
            return border;
        }
    }
}
