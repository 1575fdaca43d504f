namespace Wrap.Helpers;

/// <summary>
/// The POS terminal model Wrap runs on. The models are Android terminals (their makers' printers,
/// displays and scanners); on Windows the device is a PC: None.
/// </summary>
public static class DeviceInfoTool
{
    public enum AndroidDevices
    {
        None,
        IngenicoUnknow,
        IngenicoDX8000,
        SunmiUnknow,
        SunmiP2EU,
        SunmiP2SMARTPAD,
        SunmiP3MIXSTD,
        SunmiP3HD,
        SunmiP3,
        SunmiD3,
        SunmiD3MINI,
        iMinSwan1,
        iMinSwan2,
        iMinD1,
        iMinFalcon1,
        iMinM2Max,
        iMinD4,
        LandiA8,
        XgdN5,
        SprdN86,
        SprdN92,
        EF60,
        xxxN3,
        FeitianF20,
        PaxA920Pro,
        PaxA80,
    }

    public static AndroidDevices GetDeviceType() => AndroidDevices.None;

    /// <summary>The device's name; with model, its maker and model ("LENOVO ThinkCentre").</summary>
    public static string GetDeviceName(bool withModel)
        => withModel ? $"{DeviceInfo.Current.Manufacturer} {DeviceInfo.Current.Model}".Trim() : DeviceInfo.Current.Name;

    public static string GetDeviceOSVersion() => DeviceInfo.Current.VersionString;

    /// <summary>The terminal's serial number (Android terminals); a PC has none.</summary>
    public static string GetDeviceSerialNo() => string.Empty;

    public static bool IsPax() => GetDeviceType() is AndroidDevices.PaxA920Pro or AndroidDevices.PaxA80;

    public static bool IsiMin() => GetDeviceType().ToString().StartsWith("iMin", StringComparison.Ordinal);

    public static bool IsSunmi() => GetDeviceType().ToString().StartsWith("Sunmi", StringComparison.Ordinal);

    public static bool IsIngenico() => GetDeviceType().ToString().StartsWith("Ingenico", StringComparison.Ordinal);

    /// <summary>A terminal with the Teya payment app (Android terminals only).</summary>
    public static bool IsTeya() => false;
}
