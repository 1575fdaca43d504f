namespace Wrap.Helpers;

/// <summary>Sizes read from the app's style dictionaries (Styles.xaml).</summary>
public static class StyleRes
{
    /// <summary>The double under the key in the application resources, else the fallback.</summary>
    public static double FontSize(string resourceKey, double fallback)
    {
        if (Application.Current?.Resources.TryGetValue(resourceKey, out var value) == true && value is double size)
            return size;
        return fallback;
    }
}
