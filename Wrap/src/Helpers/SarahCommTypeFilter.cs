namespace Wrap.Helpers;

/// <summary>
/// The connection types a device editor offers. A device family's general comm-type enum holds every
/// connection; its Android enum names the ones an Android terminal has. On Android only those are offered;
/// elsewhere all of the general enum. The chosen name is parsed back as the general enum.
/// </summary>
public static class SarahCommTypeFilter
{
    public static PropSetup.PickerItems Picker(Type commType, Type androidCommType = null)
    {
        if (androidCommType == null || DeviceInfo.Current.Platform != DevicePlatform.Android)
            return new PropSetup.PickerItems(commType);
        var androidNames = Enum.GetNames(androidCommType);
        return new PropSetup.PickerItems(commType,
            Enum.GetValues(commType).Cast<Enum>().Where(v => !androidNames.Contains(v.ToString())).ToArray());
    }

    /// <summary>A curated enum whose member names are a subset of the general enum's.</summary>
    public static PropSetup.PickerItems PickerFromCurated(Type curatedEnum) => new PropSetup.PickerItems(curatedEnum);
}
