/*
 * Maps a ConfigDevice's Active and Dynamic flags to an icon glyph name, or to a color when the
 * parameter's text is exactly "color". Icons and colors follow the same precedence. The class is
 * its own markup extension, so XAML can use it inline without a resource entry.
 */
using System;
using System.Globalization;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using Wrap.Properties;
using Sarah;

namespace Wrap.Helpers;

/// <summary>
/// Vrati ikonu (alebo farbu, ak parameter = "color") podla stavu zariadenia:
///   neaktivne               -> cancel
///   aktivne                 -> check_circle
///   aktivne a dynamicke     -> lan
/// </summary>
[AcceptEmptyServiceProvider]
public class ConfigDeviceStatusIconConverter : IValueConverter, IMarkupExtension
{
    private static readonly Color
        ColorActive = Color.FromArgb("#40BA31"),
        ColorInactive = Color.FromArgb("#C25B56"),
        ColorDynamic = Color.FromArgb("#D4913D");

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Any value that is not a ConfigDevice, including null, gets gray or "device_unknown"
        // instead of a status.
        if (value is not ConfigDevice config)
            return parameter?.ToString() == "color" ? Colors.Gray : "device_unknown";

        var active = config.Active;
        var dynamic = config.Dynamic;

        if (parameter?.ToString() == "color")
        {
            // Inactive wins over Dynamic: Active false with Dynamic true still yields the inactive
            // color.
            return active switch
            {
                false => ColorInactive,
                _ when !dynamic => ColorActive,
                _ => ColorDynamic
            };
        }

        return active switch
        {
            false => "cancel",
            _ when !dynamic => "check_circle",
            _ => "lan"
        };
    }

    /// <summary>
    /// One-way only; a two-way binding would throw here.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotImplementedException();

    public object ProvideValue(IServiceProvider serviceProvider) => this;
}
