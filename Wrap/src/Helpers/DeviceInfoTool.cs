namespace Wrap.Helpers;

/// <summary>
/// The device the app runs on. The POS terminals it knows (Sunmi, iMin, Pax, Ingenico, ...) are
/// Android hardware, told apart by maker and model; a Windows PC is none of them.
/// </summary>
public static class DeviceInfoTool
{
    public enum AndroidDevices
    {
        None,
        IngenicoUnknow, IngenicoDX8000,
        SunmiUnknow, SunmiP2EU, SunmiP2SMARTPAD, SunmiP3MIXSTD, SunmiP3HD, SunmiP3, SunmiD3, SunmiD3MINI,
        iMinSwan1, iMinSwan2, iMinD1, iMinD4, iMinFalcon1, iMinM2Max,
        LandiA8, XgdN5, SprdN86, SprdN92, EF60, xxxN3, FeitianF20,
        PaxA920Pro, PaxA80,
    }

    /// <summary>The terminal model; this build runs on Windows PCs, which are none of them.</summary>
    public static AndroidDevices GetDeviceType() => AndroidDevices.None;

    public static bool IsIngenico() => GetDeviceType().ToString().StartsWith("Ingenico");
    public static bool IsSunmi() => GetDeviceType().ToString().StartsWith("Sunmi");
    public static bool IsiMin() => GetDeviceType().ToString().StartsWith("iMin");
    public static bool IsPax() => GetDeviceType().ToString().StartsWith("Pax");
    /// <summary>A Pax terminal carrying the Teya payment app.</summary>
    public static bool IsTeya() => false;

    /// <summary>The device's name, with its maker and model when asked.</summary>
    public static string GetDeviceName(bool withModel)
    {
        string name = DeviceInfo.Name;
        return withModel && !string.IsNullOrEmpty(DeviceInfo.Model) ? $"{name} ({DeviceInfo.Manufacturer} {DeviceInfo.Model})".Trim() : name;
    }

    /// <summary>The hardware serial number; a PC gives none to the app.</summary>
    public static string GetDeviceSerialNo() => string.Empty;

    public static string GetDeviceOSVersion() => DeviceInfo.VersionString;
}
