using System;
using System.IO;
using Sarah.License;

namespace Sarah
{
    public partial class GlobalSarah
    {
        /// <summary>
        /// Folder of the server's data (licences, variables).
        /// </summary>
        public static DirectoryInfo AppDataPath { get; set; }

        public static LicensesManager LicensesManager { get; } = new LicensesManager();

        /// <summary>
        /// The store of persisted variables the host registered (StoragePersistVariables).
        /// </summary>
        public static IStoragePersistVariables Storage => StoragePersistVariables.Current;

        /// <summary>
        /// The output devices of the config have been created.
        /// </summary>
        public static bool IsOutputDevicesLoaded { get; internal set; }

        public static bool IsInternet { get; internal set; } = true;
        public static bool IsLocalNetwork { get; internal set; } = true;

        /// <summary>
        /// Switches a named debug parameter on ("true") or off.
        /// </summary>
        public static void SetDebugModeParam(string name, string value)
        {
            if (bool.TryParse(value, out var on) && on)
                DebugParams.Add(name);
            else
                DebugParams.Remove(name);
        }

        /// <summary>
        /// Searches the LAN for other Sarah servers again (when discovery is on).
        /// </summary>
        public static void RequestLanDiscoveryRefresh()
        {
            ServerManager?.RefreshLanDiscovery();
        }
    }

    /// <summary>
    /// Variables the server keeps between runs (licences, ...), stored where the host says.
    /// </summary>
    public interface IStoragePersistVariables
    {
        string GetValue(string key);
        void SetValue(string key, string value);
    }

    public static class StoragePersistVariables
    {
        private static Func<IStoragePersistVariables> provider;

        /// <summary>
        /// The host's store; a file in AppDataPath when the host registered none.
        /// </summary>
        public static IStoragePersistVariables Current =>
            provider?.Invoke() ?? new FileStoragePersistVariables(Path.Combine((GlobalSarah.AppDataPath?.FullName ?? Path.GetTempPath()), "sarah.variables.json"));

        public static void RegisterStoragePersistVariablesProvider(Func<IStoragePersistVariables> storageProvider)
        {
            provider = storageProvider;
        }
    }

    /// <summary>
    /// Variables in a JSON file.
    /// </summary>
    public class FileStoragePersistVariables : IStoragePersistVariables
    {
        private readonly string fileName;

        public FileStoragePersistVariables(string fileName)
        {
            this.fileName = fileName;
        }

        public string GetValue(string key)
        {
            lock (typeof(FileStoragePersistVariables))
                return Read().TryGetValue(key, out var value) ? value : null;
        }

        public void SetValue(string key, string value)
        {
            lock (typeof(FileStoragePersistVariables))
            {
                var values = Read();
                values[key] = value;
                Directory.CreateDirectory(Path.GetDirectoryName(fileName));
                File.WriteAllText(fileName, Newtonsoft.Json.JsonConvert.SerializeObject(values));
            }
        }

        private System.Collections.Generic.Dictionary<string, string> Read() =>
            File.Exists(fileName)
                ? Newtonsoft.Json.JsonConvert.DeserializeObject<System.Collections.Generic.Dictionary<string, string>>(File.ReadAllText(fileName)) ?? new()
                : new();
    }
}
