using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using Sarah;
using Wrap.Properties;
using Wrap.Services;

namespace Wrap.Helpers
{
    public class SarahSettingsMethods
    {
        public SarahSettingsMethods()
        {
        }

        /// <summary>
        /// Logging tag: the full type name.
        /// </summary>
        static string TAG = typeof(SarahSettingsMethods).FullName;

        private static bool isSetting = false;
        /// <summary>
        /// A legacy setting or a failed load also counts as set, so these states are still treated
        /// as configured.
        /// </summary>
        public static bool IsSetting => isSetting || (!string.IsNullOrEmpty(Wrap.Settings.Sarah.SettingOld) || LoadState == SarahConfigLoadState.Failed);

        // Load State of Sarah config settings.
        // Failed = the configuration file exists but can't be loaded -> the config must NOT be
        // saved on top of it, otherwise the original settings are lost for good.
        public static SarahConfigLoadState LoadState { get; private set; } = SarahConfigLoadState.NotLoaded;

        public static bool IsLoadFailed => LoadState == SarahConfigLoadState.Failed;

        public static bool IsRecoveredFromBackup => LoadState == SarahConfigLoadState.RecoveredFromBackup;

        // A second load attempt beats a transient read failure.
        private const int LoadRetryDelayMs = 500;

        // overrideLoadFailure = true is an explicit decision to overwrite the broken
        // config with a fresh one. The broken file is preserved
        // next to it with a .broken-<timestamp> suffix before being replaced.
        public static bool SetSetting(ConfigDriver config, bool allowEmptyDevices = false, bool overrideLoadFailure = false)
        {
            // While a load has failed, saving is refused unless the caller overrides it
            // explicitly, because the unreadable file would otherwise be replaced.
            if (IsLoadFailed && !overrideLoadFailure)
            {
                App.Log?.LogError("Sarah settings NOT saved — configuration " + ConfigDriver.ConfigFileFullName + " could not be loaded, saving would overwrite it.", TAG);
                return false;
            }

            // The file name has to match the current profile before the broken file is copied
            // aside and before saving.
            SetSettingFileProfile();
            if (IsLoadFailed && overrideLoadFailure)
            {
                PreserveBrokenConfig(ConfigDriver.ConfigFileFullName);
            }

            try
            {
                config.Save(allowEmptyDevices);
                App.Log?.LogInformation("Saved Sarah settings to file " + ConfigDriver.ConfigFileFullName, TAG);
                // A successful save after an override or a backup recovery writes a good main
                // file, so the state becomes Loaded. Any other state is left unchanged.
                if (overrideLoadFailure || LoadState == SarahConfigLoadState.RecoveredFromBackup)
                {
                    LoadState = SarahConfigLoadState.Loaded;
                }
            }
            catch (Exception ex)
            {
                App.Log?.LogError(ex, "Can't save Sarah settings. Can't save to file " + ConfigDriver.ConfigFileFullName + ".", TAG);
                return false;
            }
            return true;
        }

        // Load Sarah config
        public static ConfigDriver GetSetting(string configDir = null)
        {
            // Resolves the per-profile file name first; every path below uses
            // ConfigDriver.ConfigFileFullName.
            SetSettingFileProfile(configDir);

            // Sarah master configuration (setting.sarah.json)
            if (File.Exists(ConfigDriver.ConfigFileFullName))
            {
                ConfigDriver configDriver = ConfigDriver.Load();
                if (configDriver.LoadFailed)
                {
                    // A single failed read can be transient.
                    App.Log?.LogWarning($"Sarah settings: first load of {ConfigDriver.ConfigFileFullName} failed, retrying in {LoadRetryDelayMs} ms.", TAG);
                    // Blocking sleep of 500 ms on the calling thread before the single retry.
                    Thread.Sleep(LoadRetryDelayMs);
                    configDriver = ConfigDriver.Load();
                }

                if (configDriver.LoadFailed)
                {
                    // The main configuration is unreadable. Fall back to the backup copy,
                    // otherwise nothing can be done automatically.
                    ConfigDriver backupConfig = TryLoadBackup(ConfigDriver.ConfigFileFullName + ".bak");
                    if (backupConfig != null)
                    {
                        // RecoveredFromBackup still allows saving, and the next successful save
                        // sets the state to Loaded.
                        LoadState = SarahConfigLoadState.RecoveredFromBackup;
                        isSetting = true;
                        App.Log?.LogWarning($"Sarah settings: {ConfigDriver.ConfigFileFullName} could not be loaded, using backup ({backupConfig.ConfigDevices?.Count ?? 0} devices).", TAG);
                        return backupConfig;
                    }

                    // Saving stays blocked until the configuration loads.
                    LoadState = SarahConfigLoadState.Failed;
                    App.Log?.LogError("Can't get Sarah settings. Can't load file " + ConfigDriver.ConfigFileFullName + " (no usable backup). Saving is blocked until it loads.", TAG);
                    // Nothing usable - does not throw away valid data.
                    return null;
                }
                else
                {
                    LoadState = SarahConfigLoadState.Loaded;
                    isSetting = true;
                }
                return configDriver;
            }
            // Zero version Sarah config
            else
            {
                if (!string.IsNullOrEmpty(Wrap.Settings.Sarah.SettingOld))
                {
                    // With no config file, the legacy JSON kept in settings is used.
                    Version vers = null;
                    JObject jObject = null;
                    try
                    {
                        jObject = JObject.Parse(Wrap.Settings.Sarah.SettingOld);
                        // A missing "Version" key makes the Version constructor throw, which is
                        // caught below. The parsed object is then discarded as well.
                        vers = new Version(jObject["Version"]?.Value<string>());
                    }
                    catch(Exception ex)
                    {
                        jObject = null;
                        vers = null;
                        App.Log?.LogError(ex, $"Can't get Sarah settings. Can't parse legacy data ({Wrap.Settings.Sarah.SettingOld?.Length ?? 0} chars).", TAG);
                    }

                    if (vers != null)
                    {
                        if (vers == new Version("1.2.0.0") || !Wrap.Settings.Sarah.OldMigrationDoneV1)
                        {
                            jObject = ConfigDriver.MigrationEmbeddedConfig(jObject);
                            Wrap.Settings.Sarah.OldMigrationDoneV1 = true;
                        }
                    }

                    // A null jObject, from a parse failure, gives a null config, so the state
                    // becomes NotFound.
                    ConfigDriver configDriver = jObject?.ToObject<ConfigDriver>();
                    if (configDriver != null)
                    {
                        LoadState = SarahConfigLoadState.Loaded;
                        // Save to file as first or after migration
                        SetSetting(configDriver);
                    }
                    else
                    {
                        // Configuriaton can't be parsed and will be empty as default.
                        LoadState = SarahConfigLoadState.NotFound;
                    }
                    isSetting = true;
                    return configDriver;
                }
                else
                {
                    // Configuriaton can't be found in config file and shared settings and will be empty as default.
                    LoadState = SarahConfigLoadState.NotFound;
                    return null;
                }
            }
        }

        // A config that cannot be parsed on load is kept aside before it gets overwritten,
        // so nothing is destroyed silently.
        private static void PreserveBrokenConfig(string filePath)
        {
            try
            {
                if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
                {
                    return;
                }
                // The second-resolution timestamp keeps each copy separate. File.Copy with
                // overwrite false throws if the name already exists; that exception is logged and
                // the overwrite still goes ahead.
                string target = filePath + ".broken-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
                File.Copy(filePath, target, false);
                App.Log?.LogWarning("Sarah settings: unreadable configuration kept as " + target + " before it is overwritten.", TAG);
            }
            catch (Exception ex)
            {
                App.Log?.LogError(ex, "Sarah settings: unreadable configuration " + filePath + " could not be preserved.", TAG);
            }
        }

        private static ConfigDriver TryLoadBackup(string backupPath)
        {
            try
            {
                if (!File.Exists(backupPath))
                {
                    return null;
                }
                ConfigDriver backupConfig = ConfigDriver.Load(backupPath);
                if (backupConfig == null || backupConfig.LoadFailed)
                {
                    return null;
                }
                // An empty backup device list is as useless as nothing.
                if (backupConfig.ConfigDevices == null || backupConfig.ConfigDevices.Count == 0)
                {
                    return null;
                }
                return backupConfig;
            }
            catch (Exception ex)
            {
                App.Log?.LogError(ex, "Sarah settings: backup " + backupPath + " could not be loaded.", TAG);
                return null;
            }
        }

        // Deletes the per-profile Sarah configuration so that GetSetting() will
        // never re-load it. Removes the "setting.sarah.<profile>.json*" files
        // and the per-profile settings.
        public static void DeleteProfile(string profile, string configDir = null)
        {
            if (string.IsNullOrWhiteSpace(profile))
            {
                return;
            }

            try
            {
                string folder = configDir ?? GetConfigDir();
                if (!string.IsNullOrEmpty(folder) && Directory.Exists(folder))
                {
                    // The pattern "setting.sarah.<profile>.json*" also matches the .bak and
                    // .broken-* copies.
                    string marker = string.Format("setting.{0}{1}.json", "sarah.", profile);
                    foreach (string file in Directory.GetFiles(folder, marker + "*"))
                    {
                        try
                        {
                            File.Delete(file);
                        }
                        catch (Exception ex)
                        {
                            App.Log?.LogError(ex, "DeleteProfile: subor sa neda zmazat " + file, TAG);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                App.Log?.LogError(ex, "DeleteProfile: mazanie konfiguracie Sarah profilu " + profile + " zlyhalo", TAG);
            }

            try
            {
                Wrap.Settings.Sarah.DeleteProfileSettings(profile);
            }
            catch (Exception ex)
            {
                App.Log?.LogError(ex, "DeleteProfile: mazanie per-profil nastaveni " + profile + " zlyhalo", TAG);
            }

            // Clears the cached profile so the next load rebuilds the file path even when the same
            // profile name is reused.
            if (string.Equals(lastProfile, profile, StringComparison.InvariantCultureIgnoreCase))
            {
                lastProfile = null;
            }
        }

        // Common folder where server's configuration file located
        public static string GetConfigDir()
        {
            return TenantPaths.GetDbFolder();
        }

        // ------ Sarah setting file loading support ------

        static string lastProfile = null;

        // Set filename of master configuration by profile if changed
        private static void SetSettingFileProfile(string configDir = null)
        {
            // The comparison ignores case, so a change of case alone does not rebuild the path.
            if (!string.Equals(lastProfile, Wrap.Settings.Sarah.Profile, StringComparison.InvariantCultureIgnoreCase))
            {
                // Build configuration file name based on selected profile
                string configMask = string.Format("setting.{0}{1}.json", "sarah.", Wrap.Settings.Sarah.Profile);
                ConfigDriver.TestModeUseFile = true;
                ConfigDriver.ConfigFileRawName = configMask;
                // A configDir passed in only counts when the profile changes; otherwise the cached
                // path is kept.
                ConfigDriver.ConfigFileFullName = Path.Combine(configDir ?? SarahSettingsMethods.GetConfigDir(), ConfigDriver.ConfigFileRawName);
                lastProfile = Wrap.Settings.Sarah.Profile;
            }
        }
    }
}
