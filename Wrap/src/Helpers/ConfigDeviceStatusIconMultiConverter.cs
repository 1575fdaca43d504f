/*
 * Multi-binding form of the device status converter. It takes Active and Dynamic as separate bound
 * values and returns the same icon names or colors with the same precedence. It also serves as its
 * own markup extension.
 */
using System;
using System.Globalization;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using Wrap.Properties;

namespace Wrap.Helpers;

[AcceptEmptyServiceProvider]
public class ConfigDeviceStatusIconMultiConverter : IMultiValueConverter, IMarkupExtension
{
    private static readonly Color
        ColorActive = Color.FromArgb("#40BA31"),
        ColorInactive = Color.FromArgb("#C25B56"),
        ColorDynamic = Color.FromArgb("#D4913D");

    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        // values[0] is Active and values[1] is Dynamic. A missing, null or non-bool entry counts
        // as false, so an empty array yields "cancel" or the inactive color, never an unknown
        // state.
        var active = values?.Length > 0 && values[0] is bool b1 && b1;
        var dynamic = values?.Length > 1 && values[1] is bool b2 && b2;

        if (parameter?.ToString() == "color")
        {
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

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        => throw new NotImplementedException();

    public object ProvideValue(IServiceProvider serviceProvider) => this;
}
