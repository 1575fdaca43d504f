using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Tools;

namespace Sarah
{
    /// <summary>
    /// Kind of document the file server writes; None when there is no file server.
    /// </summary>
    public enum SarahBillType
    {
        None,
    }

    /// <summary>
    /// The options of Sarah embedded in a host app.
    /// </summary>
    public class ConfigEmbedded
    {
        public bool TryIcon { get; set; }
        public bool BalloonEnabled { get; set; }
        public bool AutomaticPortControl { get; set; }
        public bool AllowReports { get; set; }
        public bool AllowUserFunctions { get; set; }
        public bool AllowChangeAppDataFolder { get; set; }
        public bool KeepSerialPortOpen { get; set; }
        public bool LogTemp { get; set; }
        public bool LogBills { get; set; }
        public bool LogAllCommands { get; set; }
        public bool PrintCopyLastBillAuto { get; set; }
        public bool OpenDrawerBeforeSale { get; set; }
    }

    public partial class ConfigDriver
    {
        /// <summary>
        /// Name of the config file (ConfigFileFullName is it in its folder).
        /// </summary>
        public static string ConfigFileRawName { get; set; } = "setting.sarah.json";

        /// <summary>
        /// The host names the config file itself (ConfigFileFullName) instead of the service's own place.
        /// </summary>
        public static bool TestModeUseFile { get; set; }

        public string Version { get; set; }
        public bool AutoRun { get; set; }

        // servers
        public bool POSServer { get; set; }
        public int POSServerPort { get; set; } = 21210;
        public bool FileServer { get; set; }
        public string WorkingFolderPath { get; set; }
        public bool PomServer { get; set; }
        public string PomAccessToken { get; set; }
        public bool HttpServer { get; set; }
        public bool UseHttps { get; set; }
        public bool PublishHttpInMDns { get; set; }
        public bool DiscoveryServer { get; set; }

        // identity
        public string AppIdent { get; set; }
        public string DeviceName { get; set; }
        public string ClientKey { get; set; }
        public string KelpDBGuid { get; set; }

        // behaviour and logs
        public bool TryIcon { get; set; }
        public bool BalloonEnabled { get; set; }
        public bool AutomaticPortControl { get; set; }
        public bool Log { get; set; } = true;
        public bool LogBills { get; set; }
        public bool LogAllCommands { get; set; }
        public bool ShowLogs { get; set; }
        public SarahBillType BillType { get; set; }
        public bool AllowReports { get; set; }
        public bool AllowUserFunctions { get; set; }
        public bool AllowUserTestSale { get; set; }
        public bool AllowChangeAppDataFolder { get; set; }
        public bool PrintCopyLastBillAuto { get; set; }
        public bool DeleteReturnFile { get; set; }
        public ConfigEmbedded Embedded { get; set; } = new ConfigEmbedded();

        /// <summary>
        /// Saves the config; a config without devices is written only when allowEmptyDevices, so a
        /// device list is never lost to an empty config.
        /// </summary>
        public void Save(bool allowEmptyDevices)
        {
            if (!allowEmptyDevices && (ConfigDevices == null || ConfigDevices.Count == 0) && File.Exists(ConfigFileFullName))
                throw new MessageException("The Sarah config has no devices; it is not saved over " + ConfigFileFullName + ".");
            Save();
        }

        /// <summary>
        /// Migrates a config of the embedded (pre-1.3) shape, whose server options sat in the object
        /// "Embedded", to the flat shape: the options the root lacks are taken from "Embedded".
        /// </summary>
        public static JObject MigrationEmbeddedConfig(JObject config)
        {
            if (config == null)
                return null;
            if (config["Embedded"] is JObject embedded)
            {
                foreach (var property in embedded.Properties().ToList())
                {
                    if (config[property.Name] == null)
                        config[property.Name] = property.Value.DeepClone();
                }
            }
            config["ConfigDevices"] ??= new JArray();
            config["Version"] = "1.3.0.0";
            return config;
        }
    }
}
