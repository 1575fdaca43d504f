using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Sarah.License
{
    /// <summary>
    /// A licence of a device type for an app ident, as the cloud's licence feed gives it.
    /// </summary>
    public class License
    {
        public byte DeviceType { get; set; }
        public string AppIdent { get; set; }
        public string Key { get; set; }
        public DateTime? ValidTo { get; set; }
    }

    /// <summary>
    /// The licences of this server: set from the cloud's feed, kept in the server's storage. None is made here.
    /// </summary>
    public class LicensesManager
    {
        private const string StorageKey = "Licenses.";
        private List<License> licenses = new List<License>();
        private string appIdent;

        public void LoadLicenses(IStoragePersistVariables storage, string appIdent)
        {
            this.appIdent = appIdent;
            var text = storage?.GetValue(StorageKey + appIdent);
            licenses = string.IsNullOrEmpty(text) ? new List<License>() : JsonConvert.DeserializeObject<List<License>>(text) ?? new List<License>();
        }

        /// <summary>
        /// Takes the feed's licences for the app ident (those of other idents are left out).
        /// </summary>
        public void SetLicenses(IEnumerable<License> newLicenses, string appIdent)
        {
            this.appIdent = appIdent;
            licenses = (newLicenses ?? Enumerable.Empty<License>())
                .Where(l => l != null && (string.IsNullOrEmpty(l.AppIdent) || string.Equals(l.AppIdent, appIdent, StringComparison.OrdinalIgnoreCase)))
                .ToList();
        }

        public void SaveLicenses(IStoragePersistVariables storage)
        {
            storage.SetValue(StorageKey + appIdent, JsonConvert.SerializeObject(licenses));
        }

        /// <summary>
        /// The licences in force (not expired).
        /// </summary>
        public ICollection<License> GetLicenses()
        {
            return licenses.Where(l => l.ValidTo == null || l.ValidTo >= DateTime.Now).ToList();
        }

        public IEnumerable<License> GetLicense(byte deviceType)
        {
            return GetLicenses().Where(l => l.DeviceType == deviceType);
        }
    }
}
