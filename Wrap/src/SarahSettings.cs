/*
 * Typed properties over MAUI Preferences for the Sarah features, stored in three places: a shared
 * Preferences file named by fileName, a per-profile file whose name appends the current Profile,
 * and tenant-scoped values read and written through Settings.GetTenant and Settings.SetTenant.
 * Profile itself lives in the shared file because it selects the per-profile file.
 * MigrateTransportsFromPreferences copies old transport flags from the shared file into the tenant
 * store, and ApplyLocalTenantTransports writes a fixed set of transport flags. Every getter reads
 * storage on each access, and nothing is cached in the instance.
 */
using Microsoft.Maui.Storage;

namespace Wrap;

public class SarahSettings
{
	private const string fileName = "lorvito";

	private static readonly string SettingsDefault = string.Empty;

	/// <summary>
	/// This prefix is used only by MigrateTransportsFromPreferences to rebuild the old shared-file
	/// keys; the properties spell their keys out in full.
	/// </summary>
	private const string SettingsKey = "sarah.";

	public bool AutoStart
	{
		get { return Preferences.Get("sarah.autoStart", defaultValue: false, fileName); }
		set { Preferences.Set("sarah.autoStart", value, fileName); }
	}

	public bool MDnsAdvertise
	{
		get { return Preferences.Get("sarah.mDnsAdvertise", defaultValue: true, fileName); }
		set { Preferences.Set("sarah.mDnsAdvertise", value, fileName); }
	}

	public string DeviceCodeNo
	{
		get { return Preferences.Get("sarah.deviceCodeNo", "", fileName); }
		set { Preferences.Set("sarah.deviceCodeNo", value, fileName); }
	}

	public bool DebugMode
	{
		get { return Preferences.Get("sarah.debugMode", defaultValue: false, fileName); }
		set { Preferences.Set("sarah.debugMode", value, fileName); }
	}

	public bool LowBatteryNotification
	{
		get { return Preferences.Get("sarah.lowBatteryNotification", defaultValue: true, fileName); }
		set { Preferences.Set("sarah.lowBatteryNotification", value, fileName); }
	}

	public bool NetworkNotification
	{
		get { return Preferences.Get("sarah.networkNotification", defaultValue: true, fileName); }
		set { Preferences.Set("sarah.networkNotification", value, fileName); }
	}

	public bool IsPortos
	{
		get { return Preferences.Get("sarah.isPortos", defaultValue: false, fileName); }
		set { Preferences.Set("sarah.isPortos", value, fileName); }
	}

	public string PortosSetupUrl
	{
		get { return Preferences.Get("sarah.portosSetupUrl", "http://localhost:3010/", fileName); }
		set { Preferences.Set("sarah.portosSetupUrl", value, fileName); }
	}

	public bool LocalDevices
	{
		get { return Preferences.Get("sarah.localDevices", defaultValue: true, fileName); }
		set { Preferences.Set("sarah.localDevices", value, fileName); }
	}

	public bool IsScannerReadData
	{
		get { return Preferences.Get("sarah.isScannerReadData", defaultValue: false, fileName); }
		set { Preferences.Set("sarah.isScannerReadData", value, fileName); }
	}

	/// <summary>
	/// Unlike the flags above, this value is tenant-scoped and reads false when the tenant has no
	/// entry.
	/// </summary>
	public bool DiscoveryServer
	{
		get { return Settings.GetTenant(TenantKeyDiscoveryServer, false); }
		set { Settings.SetTenant(TenantKeyDiscoveryServer, value); }
	}

	public string Profile
	{
		get
		{
			// Stored in the shared file, not the per-profile one, because its value chooses which
			// per-profile file the other properties use.
			return Preferences.Get("sarah.Profile", string.Empty, fileName);
		}
		set
		{
			Preferences.Set("sarah.Profile", value, fileName);
		}
	}

	/// <summary>
	/// Suffix for the per-profile Preferences file. With Profile "a" the file is "lorvito.a"; with
	/// no profile it is empty, so per-profile keys fall back to the shared file.
	/// </summary>
	private string profileFile
	{
		get
		{
			if (!string.IsNullOrEmpty(Profile))
			{
				return "." + Profile;
			}
			return string.Empty;
		}
	}

	/// <summary>Mena Preferences suboru odstraneneho profilu.</summary>
	internal static string GetProfileFileName(string profile)
		=> fileName + "." + profile;

	/// <summary>Zmaze vsetky lokalne nastavenia pritlohy odstrananeho profilu.</summary>
	public void DeleteProfileSettings(string profile)
	{
		// A blank name would resolve to "lorvito.", not the shared file, so it is ignored instead
		// of clearing anything.
		if (string.IsNullOrWhiteSpace(profile))
		{
			return;
		}

		// Clear removes every key in that profile's file and leaves the shared file and other
		// profiles' files untouched.
		Preferences.Clear(GetProfileFileName(profile));
	}

	public string ServiceURL
	{
		get
		{
			// Nothing is stored here; reads and writes pass straight through to
			// Settings.ServiceURL.
			return Settings.ServiceURL;
		}
		set
		{
			Settings.ServiceURL = value;
		}
	}

	public string ClientKey
	{
		get
		{
			// Per-profile: with no Profile set this reads the shared file, so changing Profile
			// switches which client key is returned.
			return Preferences.Get("sarah.clientKey", SettingsDefault, fileName + profileFile);
		}
		set
		{
			Preferences.Set("sarah.clientKey", value, fileName + profileFile);
		}
	}

	public int CountryCode
	{
		get
		{
			// The default is 0 when the saved culture starts with sk and 1 otherwise, so sk-SK
			// gives 0 and en-US gives 1. A stored value always takes precedence over this default.
			int num = ((Settings.CultureInfo.Substring(0, 2) != "sk") ? 1 : 0);
			return Preferences.Get("sarah.countryCode", num, fileName + profileFile);
		}
		set
		{
			Preferences.Set("sarah.countryCode", value, fileName + profileFile);
		}
	}

	public string SettingOld
	{
		get
		{
			return Preferences.Get("sarah.Setting", string.Empty, fileName + profileFile);
		}
		set
		{
			Preferences.Set("sarah.Setting", value, fileName + profileFile);
		}
	}

	public bool NoWizard
	{
		get { return Preferences.Get("sarah.NoWizard", defaultValue: false, fileName + profileFile); }
		set { Preferences.Set("sarah.NoWizard", value, fileName + profileFile); }
	}

	public bool OldMigrationDoneV1
	{
		get { return Preferences.Get("sarah.oldMigrationDoneV1", defaultValue: false, fileName + profileFile); }
		set { Preferences.Set("sarah.oldMigrationDoneV1", value, fileName + profileFile); }
	}

	private const string TenantKeyHttpServer = "sarah.httpServer";
	private const string TenantKeySignalRServer = "sarah.signalRServer";
	private const string TenantKeyPublishHttpInMDns = "sarah.publishHttpInMDns";
	private const string TenantKeyDiscoveryServer = "sarah.discoveryServer";

	private const string TenantKeyFregyServer = "sarah.fregyServer";
	private const string TenantKeyFregyDestinationGroup = "sarah.fregyDestinationGroup";
	private const string TenantKeyFregyServerUrl = "sarah.fregyServerUrl";

	/// <summary>
	/// False when no TenantRegistry is current, so the tenant defaults below then follow the
	/// non-local branch.
	/// </summary>
	private static bool IsActiveTenantLocal => Services.TenantRegistry.Current?.IsActiveTenantLocal ?? false;

	public bool HttpServer
	{
		// HttpServer defaults to true and SignalRServer to false for a local tenant, and the
		// reverse otherwise, so exactly one of them is on while neither has a stored value.
		get => Settings.GetTenant(TenantKeyHttpServer, IsActiveTenantLocal); // klient versus lokalna Sarah
		set => Settings.SetTenant(TenantKeyHttpServer, value);
	}

	public bool SignalRServer
	{
		get => Settings.GetTenant(TenantKeySignalRServer, !IsActiveTenantLocal);
		set => Settings.SetTenant(TenantKeySignalRServer, value);
	}

	public bool PublishHttpInMDns
	{
		get => Settings.GetTenant(TenantKeyPublishHttpInMDns, false);
		set => Settings.SetTenant(TenantKeyPublishHttpInMDns, value);
	}

	public bool FregyServer
	{
		get => Settings.GetTenant(TenantKeyFregyServer, false);
		set => Settings.SetTenant(TenantKeyFregyServer, value);
	}

	public string FregyDestinationGroup
	{
		get => Settings.GetTenant(TenantKeyFregyDestinationGroup, string.Empty);
		// Null is stored as an empty string, matching the getter default.
		set => Settings.SetTenant(TenantKeyFregyDestinationGroup, value ?? string.Empty);
	}

	public string FregyServerUrl
	{
		get => Settings.GetTenant(TenantKeyFregyServerUrl, string.Empty);
		set => Settings.SetTenant(TenantKeyFregyServerUrl, value ?? string.Empty);
	}

	internal void MigrateTransportsFromPreferences()
	{
		void MigratePrefBool(string prefKey, string tenantKey)
		{
			string key = SettingsKey + prefKey;
			// Only keys present in the shared file are copied, so absent ones keep the tenant
			// default. The old keys are left in place.
			if (Preferences.ContainsKey(key, fileName)) Settings.SetTenant(tenantKey, Preferences.Get(key, false, fileName));
		}

		MigratePrefBool("httpServer", TenantKeyHttpServer);
		MigratePrefBool("signalRServer", TenantKeySignalRServer);
		MigratePrefBool("publishHttpInMDns", TenantKeyPublishHttpInMDns);
		MigratePrefBool("discoveryServer", TenantKeyDiscoveryServer);
	}

	internal void ApplyLocalTenantTransports()
	{
		// Explicit values are written for all four flags, so afterwards the defaults based on
		// IsActiveTenantLocal no longer apply.
		SignalRServer = false;
		HttpServer = true;
		PublishHttpInMDns = false;
		DiscoveryServer = false;
	}

	public bool UseHttps
	{
		get { return Preferences.Get("sarah.useHttps", defaultValue: false, fileName); }
		set { Preferences.Set("sarah.useHttps", value, fileName); }
	}

	public Sarah.EKasaLocation EKasaLocation
	{
		get
		{
			// The location is stored as JSON. An empty entry or text that fails to deserialize
			// yields null instead of throwing.
			string text = Preferences.Get("sarah.eKasaLocation", string.Empty, fileName);
			if (string.IsNullOrEmpty(text))
			{
				return null;
			}
			try
			{
				return Newtonsoft.Json.JsonConvert.DeserializeObject<Sarah.EKasaLocation>(text);
			}
			catch
			{
				return null;
			}
		}
		set
		{
			// Null is saved as an empty string, which the getter maps back to null.
			string text = value == null ? string.Empty : Newtonsoft.Json.JsonConvert.SerializeObject(value);
			Preferences.Set("sarah.eKasaLocation", text, fileName);
		}
	}
}
