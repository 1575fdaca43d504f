/*
 * Reads and writes the server's master config as indented JSON, by default in a Sarah folder under
 * the user's local application data. Load turns a missing file into default settings and an
 * unreadable one into defaults marked LoadFailed. Save always writes to ConfigFileFullName and
 * keeps the previous file as a .bak.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace Sarah
{
    /// <summary>
    /// Master configuration of the Sarah server (setting.sarah.json): server options and the device list.
    /// </summary>
    public partial class ConfigDriver
    {
        /// <summary>
        /// Load falls back to this path when given no file name; Save ignores any other name and
        /// writes only here.
        /// </summary>
        public static string ConfigFileFullName { get; set; } =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Sarah", "setting.sarah.json");

        public List<ConfigDevice> ConfigDevices { get; set; } = new List<ConfigDevice>();

        public bool FregyServer { get; set; }
        public string FregyServerUrl { get; set; }
        public string FregyDestinationGroup { get; set; }
        public int? FregyClientReconnectIntervalMs { get; set; }
        public string ServerClientKey { get; set; }
        public string PomServerUrl { get; set; }

        /// <summary>
        /// The file existed but could not be read.
        /// </summary>
        [JsonIgnore]
        public bool LoadFailed { get; set; }

        private static readonly JsonSerializerSettings jsonSettings = new JsonSerializerSettings { Formatting = Formatting.Indented };

        public static ConfigDriver Load(string fileName = null)
        {
            // A missing file is not a failure: the caller gets a fresh default config with
            // LoadFailed false.
            fileName ??= ConfigFileFullName;
            if (!File.Exists(fileName))
                return new ConfigDriver();
            try
            {
                // Deserializing yields null when the file holds only a JSON null, which counts as
                // a failed load and not as an empty config.
                return JsonConvert.DeserializeObject<ConfigDriver>(File.ReadAllText(fileName), jsonSettings) ?? new ConfigDriver { LoadFailed = true };
            }
            catch (Exception ex)
            {
                GlobalSarah.HandleException(ex, false, "Can't load " + fileName + ": " + ex.Message);
                // Errors are logged and not rethrown, so callers must check LoadFailed before
                // saving this default config over the file.
                return new ConfigDriver { LoadFailed = true };
            }
        }

        /// <summary>
        /// Writes the config to ConfigFileFullName; the previous file is kept as .bak.
        /// </summary>
        public void Save()
        {
            var dir = Path.GetDirectoryName(ConfigFileFullName);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);
            // The copy overwrites the previous .bak, so only the last version before this save is
            // kept.
            if (File.Exists(ConfigFileFullName))
                File.Copy(ConfigFileFullName, ConfigFileFullName + ".bak", true);
            File.WriteAllText(ConfigFileFullName, JsonConvert.SerializeObject(this, jsonSettings));
        }
    }
}
