/*
 * Reads required build metadata on first access and caches each value in a nullable field, so the
 * lookup runs once per instance after it succeeds. A missing, blank or non-integer value throws
 * InvalidOperationException and is not cached, so every later access throws again.
 */
using System.Globalization;
using System.Reflection;
using System.Linq;
using Wrap.Services;

namespace Wrap.Helpers;

/// <summary>
/// Build konstanty ziskane z assembly metadata definovanej v
/// Wrap.Maui/Directory.Build.props (ItemGroup AssemblyMetadata). Hodnoty su zapecene
/// pri build-e, nie su runtime konfiguracia a v UI/locale sa nemozu prepisat.
/// </summary>
internal sealed class BuildInfoProps : IBuildInfoProps
{
    private static readonly Assembly _assembly = typeof(BuildInfoProps).Assembly;

    private int? _databaseVersion;
    private int? _appVersion;
    private string _appBaseVersion;

    public int DatabaseVersion => _databaseVersion ??= ReadRequiredInt(nameof(DatabaseVersion));

    /// <summary>
    /// Reads the key AppVersionInt, not the property's own name as the other two properties do.
    /// </summary>
    public int AppVersion => _appVersion ??= ReadRequiredInt("AppVersionInt");

    public string AppBaseVersion => _appBaseVersion ??= ReadRequired(nameof(AppBaseVersion));

    private static string ReadRequired(string key)
    {
        var value = _assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == key)?.Value;

        if (string.IsNullOrWhiteSpace(value))
            throw new InvalidOperationException(
                $"Build metadata '{key}' chyba — over ItemGroup s AssemblyMetadata vo Wrap.Maui/Directory.Build.props.");

        return value;
    }

    private static int ReadRequiredInt(string key)
    {
        var raw = ReadRequired(key);
        // Parses with invariant culture and integer style: "42" or " -3" pass, while "1.2" or
        // "1,000" throw.
        if (!int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
            throw new InvalidOperationException($"Build metadata '{key}' ma necitatelnu hodnotu '{raw}' — ocakava sa cele cislo.");

        return value;
    }
}
