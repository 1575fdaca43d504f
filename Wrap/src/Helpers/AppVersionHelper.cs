/*
 * Builds the display version string once and caches it, so later reads of FullVersionString return
 * the same text. The base comes from AppDisplayVersion metadata, or from the platform app version
 * when that is absent. A suffix and a vendor are appended only when present.
 */
using Microsoft.Maui.ApplicationModel;
using System.Reflection;
using System.Linq;

namespace Wrap.Helpers;

public static class AppVersionHelper
{
    private static string _fullVersionString;

    /// <summary>Kompletny verzny retazec s VersionSuffix a Vendor (z csproj)</summary>
    public static string FullVersionString
        => _fullVersionString ??= BuildVersionString();

    private static string BuildVersionString()
    {
        var assembly = typeof(AppVersionHelper).Assembly;
        var suffix = GetMetadata(assembly, "VersionSuffix");
        var vendor = GetMetadata(assembly, "Vendor");
        var version = GetMetadata(assembly, "AppDisplayVersion");

        if (string.IsNullOrEmpty(version))
            version = AppInfo.VersionString;

        // Example: version "2.1", suffix "rc1" and vendor "x" give "2.1-rc1 (x)".
        if (!string.IsNullOrEmpty(suffix))
            version += $"-{suffix}";

        if (!string.IsNullOrEmpty(vendor))
            version += $" ({vendor})";

        return version;
    }

    private static string GetMetadata(Assembly assembly, string key)
    {
        var value = assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == key);

        // Whitespace-only values count as missing, so the caller sees null.
        if (!string.IsNullOrWhiteSpace(value?.Value))
            return value.Value;

        return null;
    }
}
