using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Sarah;
using Wrap.Helpers;

namespace Wrap.Services;

/// Import of legacy Sarah configuration (POSManagerConfigServer.json) into the new model.
/// The device pairings and the Sarah settings of the old version are taken over.
public class SarahConfigImportService
{
    private static readonly string TAG = typeof(SarahConfigImportService).FullName!;

    /// Config version from which the configuration no longer needs the migration of the old shape.
    private static readonly System.Version FlatConfigVersion = new System.Version("1.3.0.0");

    public const string LegacyConfigFileName = "POSManagerConfigServer.json";

    /// Locates the legacy Sarah configuration file in the POSManager* folders
    /// under the known parent directories.
    public string? FindLegacyConfigFile()
    {
        // Roots are probed in the order yielded, and the first POSManager* folder holding the file
        // wins, so a local-app-data copy shadows a roaming or common one.
        foreach (var root in CandidateRoots())
        {
            // GetFolderPath returns an empty string when a special folder does not exist on the
            // platform.
            if (string.IsNullOrEmpty(root)) continue;
            var parent = Path.Combine(root, "lorviTo");
            if (!SafeDirExists(parent)) continue;

            foreach (var dir in SafeGetDirs(parent, "POSManager*"))
            {
                var file = Path.Combine(dir, LegacyConfigFileName);
                if (File.Exists(file))
                {
                    LogTools.Log?.LogInformation("Import: najdena stara konfiguracia {File}", file);
                    return file;
                }
            }
        }
        return null;
    }

    private static IEnumerable<string?> CandidateRoots()
    {
        yield return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        yield return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        yield return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
    }

    // permission and I/O errors of some of the probed directories must not abort the import —
    // the folder is simply skipped
    private static bool SafeDirExists(string dir) { try { return Directory.Exists(dir); } catch { return false; } }

    private static IEnumerable<string> SafeGetDirs(string parent, string pattern) { try { return Directory.GetDirectories(parent, pattern); } catch { return Array.Empty<string>(); } }

    /// Loads the legacy Sarah configuration (ConfigDriver with the ConfigDevices list).
    public LegacyConfigImport? Load(string path)
    {
        try
        {
            var root = JObject.Parse(File.ReadAllText(path));
            System.Version? version = null;
            // A missing or malformed Version becomes null, which routes the file through the
            // old-shape migration below.
            try { version = new System.Version(root["Version"]?.Value<string>() ?? string.Empty); }
            catch { version = null; }
            if (version == null || version < FlatConfigVersion)
            {
                //old format -> first migrate
                try
                {
                    // A failed migration is only logged, and the unmigrated root is still handed
                    // to ToObject; if that throws, the outer catch returns null.
                    root = ConfigDriver.MigrationEmbeddedConfig(root);
                }
                catch (Exception e)
                {
                    LogTools.Log?.LogWarning(e, "Import: migracia stareho tvaru konfiguracie zlyhala, skusam parsovat priamo.");
                }
            }
            // ToObject returns null only for a JSON null; shape mismatches throw and end up in the
            // outer catch.
            var driver = root.ToObject<ConfigDriver>();
            if (driver is null)
            {
                LogTools.Log?.LogError("Import: konfiguraciu {File} sa nepodarilo deserializovat.", path);
                return null;
            }
            return new LegacyConfigImport
            {
                Driver = driver,
                SourcePath = path,
                DeviceCount = driver.ConfigDevices?.Count ?? 0,
                CountryCode = CountryFromPath(path)
            };
        }
        catch (Exception e)
        {
            LogTools.Log?.LogError(e, "Import: subor {File} sa nepodarilo nacitat.", path);
            return null;
        }
    }

    /// Applies the imported configuration into the new model: the devices are
    /// stored into the Sarah setting and the Sarah settings are transferred to LocalSarahSetting.
    public void Apply(LegacyConfigImport data)
    {
        if (data?.Driver is null) return;
        var driver = data.Driver;

        //device pairings
        var current = SarahSettingsMethods.GetSetting() ?? new ConfigDriver();
        // Only the device list is replaced; every other field of the current setting is kept. A
        // missing legacy list clears the devices rather than keeping the old ones.
        current.ConfigDevices = driver.ConfigDevices ?? new List<ConfigDevice>();
        SarahSettingsMethods.SetSetting(current, false, true);
        // The setting is already persisted, so a failure here only leaves the in-memory
        // GlobalSarah stale.
        try { GlobalSarah.Config = current; } catch (Exception e) { LogTools.Log?.LogWarning(e, "Import: GlobalSarah.Config sa nepodarilo nastavit."); }

        //Sarah settings -> LocalSarahSetting
        Settings.Sarah.AutoStart = driver.AutoRun;
        //HTTP server: the old POSServer flag enables both HttpServer and PublishHttpInMDns
        Settings.Sarah.HttpServer = driver.HttpServer;
        Settings.Sarah.UseHttps = driver.UseHttps;
        Settings.Sarah.PublishHttpInMDns = driver.PublishHttpInMDns;
        // This runs after the plain copies on purpose: POSServer can only turn the two flags on,
        // never off.
        if (driver.POSServer) { Settings.Sarah.HttpServer = true; Settings.Sarah.PublishHttpInMDns = true; }
        Settings.Sarah.DiscoveryServer = driver.DiscoveryServer;
        Settings.Sarah.SignalRServer = driver.PomServer;   //PomServer = SignalR server
        Settings.Sarah.FregyServer = driver.FregyServer;
        Settings.Sarah.FregyDestinationGroup = driver.FregyDestinationGroup?.Trim() ?? string.Empty;
        var legacyFregyUrl = driver.FregyServerUrl?.Trim() ?? string.Empty;
        // Trailing slashes are trimmed on both sides, so "…:8080" and "…:8080/" both count as the
        // legacy default.
        Settings.Sarah.FregyServerUrl = string.Equals(legacyFregyUrl.TrimEnd('/'), "https://fregypos.cloud.example:8080/".TrimEnd('/'), StringComparison.OrdinalIgnoreCase)
            ? string.Empty   //legacy prefilled production URL -> new product default
            : legacyFregyUrl;
        // A blank legacy key never wipes a key that is already set.
        if (!string.IsNullOrWhiteSpace(driver.ClientKey))
            Settings.Sarah.ClientKey = driver.ClientKey;
        // An unknown country (null) keeps the current CountryCode.
        if (data.CountryCode is int cc)
            Settings.Sarah.CountryCode = cc;


        Settings.Sarah.NoWizard = true;  //the wizard ended in the old version; no wizard after the import
        LogTools.Log?.LogInformation("Import: hotovo — {Count} zariadeni, zdroj {File}.", data.DeviceCount, data.SourcePath);
    }

    /// Country code from the POSManagerConfigServer folder name:
    /// POSManager -> 0, POSManagerCZ -> 1; other / renamed -> unknown.
    private static int? CountryFromPath(string filePath)
    {
        try
        {
            // For ".../POSManagerCZ/POSManagerConfigServer.json" the folder is "POSManagerCZ",
            // which gives 1.
            var folder = Path.GetFileName(Path.GetDirectoryName(filePath) ?? string.Empty);
            if (string.IsNullOrEmpty(folder)) return null;
            // The CZ check comes first, so any folder ending in CZ gives 1 even if the rest of the
            // name differs.
            if (folder.EndsWith("CZ", StringComparison.OrdinalIgnoreCase)) return 1;
            if (folder.Equals("POSManager", StringComparison.OrdinalIgnoreCase)) return 0;
        }
        catch { /* unknown */ }
        return null;
    }
}

/// Legacy Sarah configuration loaded from POSManagerConfigServer.json.
public class LegacyConfigImport
{
    public string SourcePath { get; init; } = string.Empty;
    public int DeviceCount { get; init; }
    public Sarah.ConfigDriver? Driver { get; init; }
    public int? CountryCode { get; init; }   //Settings.Sarah.CountryCode
}
