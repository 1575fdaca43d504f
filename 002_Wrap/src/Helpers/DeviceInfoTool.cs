namespace Wrap.Helpers;

/// <summary>What kind of device the app runs on: name, serial number and the known POS terminal models.</summary>
public static class DeviceInfoTool
{
    /// <summary>POS terminal models with their own printer, reader or payment setup (None: any other device, e.g. a PC).</summary>
    public enum AndroidDevices
    {
        None,
        IngenicoUnknow, IngenicoDX8000,
        SunmiUnknow, SunmiP2EU, SunmiP2SMARTPAD, SunmiP3MIXSTD, SunmiP3HD, SunmiP3, SunmiD3, SunmiD3MINI,
        iMinSwan1, iMinSwan2, iMinD1, iMinFalcon1, iMinM2Max, iMinD4,
        LandiA8, XgdN5, SprdN86, SprdN92, EF60, xxxN3, FeitianF20,
        PaxA920Pro, PaxA80,
    }

    private static string Manufacturer => DeviceInfo.Current.Manufacturer ?? string.Empty;
    private static string Model => (DeviceInfo.Current.Model ?? string.Empty).Replace(" ", "").Replace("-", "").ToUpperInvariant();

    /// <summary>The device's name; with details, its manufacturer and model follow it.</summary>
    public static string GetDeviceName(bool withDetails)
        => withDetails ? $"{DeviceInfo.Current.Name} ({DeviceInfo.Current.Manufacturer} {DeviceInfo.Current.Model})" : DeviceInfo.Current.Name;

    /// <summary>The device's serial number; empty where the system does not give one (a PC).</summary>
    public static string GetDeviceSerialNo() => string.Empty;

    public static string GetDeviceOSVersion() => $"{DeviceInfo.Current.Platform} {DeviceInfo.Current.VersionString}";

    public static bool IsSunmi() => Has("SUNMI");
    public static bool IsiMin() => Has("IMIN");
    public static bool IsPax() => Has("PAX");
    public static bool IsTeya() => Has("TEYA");
    public static bool IsIngenico() => Has("INGENICO");

    private static bool Has(string maker) => Manufacturer.Contains(maker, StringComparison.OrdinalIgnoreCase);

    /// <summary>The known terminal model, the maker's "Unknow" entry for another model of a known maker, else None.</summary>
    public static AndroidDevices GetDeviceType()
    {
        var model = Model;
        foreach (var value in Enum.GetValues<AndroidDevices>())
        {
            var name = value.ToString().ToUpperInvariant();
            foreach (var maker in new[] { "INGENICO", "SUNMI", "IMIN", "LANDI", "XGD", "SPRD", "FEITIAN", "PAX" })
                if (name.StartsWith(maker) && Has(maker) && model.Length > 0 && model.EndsWith(name.Substring(maker.Length)))
                    return value;
        }
        if (IsIngenico()) return AndroidDevices.IngenicoUnknow;
        if (IsSunmi()) return AndroidDevices.SunmiUnknow;
        return AndroidDevices.None;
    }
}
