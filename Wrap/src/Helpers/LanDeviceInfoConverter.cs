/*
 * Converts a ConfigDevice into display values for bindings, with the converter parameter choosing
 * the result. "hasaddress" returns a bool, "address" returns the server address text, and any
 * other parameter returns a device name. The class also acts as its own markup extension, so XAML
 * can use it inline.
 */
using System.Globalization;
using Microsoft.Maui.Controls.Xaml;
using Sarah;
using DeviceType = Sarah.DeviceType;
using Galviren.Devices.ServerService;
using Wrap.Services;

namespace Wrap.Helpers;

[AcceptEmptyServiceProvider]
public class LanDeviceInfoConverter : IValueConverter, IMarkupExtension
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var mode = parameter?.ToString() ?? string.Empty;

        if (value is not ConfigDevice configDevice)
            return string.Empty;

        // Only POS client devices have a client config; every other device type gets null here and
        // falls through to the defaults.
        var clientCfg = configDevice.DeviceType == DeviceType.POSClient
            ? configDevice.ConfigDeviceInternal as POSClientConfig
            : null;

        if (mode is "address" or "hasaddress")
        {
            var hasAddr = clientCfg is not null && !string.IsNullOrEmpty(clientCfg.ServerIP);
            if (mode == "hasaddress") return hasAddr;
            if (!hasAddr) return string.Empty;
            // A port of zero or less leaves the address as just ServerIP; with port 8080 the
            // result is ServerIP followed by ":8080".
            return clientCfg!.ServerPort > 0
                ? $"{clientCfg.ServerIP}:{clientCfg.ServerPort}"
                : clientCfg.ServerIP;
        }

        // An empty or missing client device name falls back to DeviceTypeName.
        var pcName = clientCfg?.DeviceName;
        return !string.IsNullOrEmpty(pcName) ? pcName : configDevice.DeviceTypeName;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();

    public object ProvideValue(IServiceProvider serviceProvider) => this;
}
