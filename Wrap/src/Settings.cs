/*
 * Settings is a static facade over two stores. Global values go to MAUI Preferences: strings
 * through GetString/SetOrRemove, and bools and numbers straight through Preferences.Get/Set with
 * the default written in the getter. Per-unit values go through TenantSettingsStore, using
 * GetTenant/SetTenant for bools and strings and calling the store directly for ints and longs.
 * DeviceID and DbGuid write a value the first time they are read, so every later read returns the
 * same one. The GlobalBackupSettings table drives both the export and the import of settings.json,
 * so one list decides which globals travel in a backup.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;
using Wrap.Helpers;
using Wrap.Services;

namespace Wrap;

/// <summary>
/// The app's settings. Global values live in MAUI Preferences (default container); the values of
/// one business unit (Local*, the last backup) live in its DB through TenantSettingsStore and follow
/// the active unit. The Sarah options are <see cref="Sarah"/>.
/// </summary>
public static partial class Settings
{
    // ---------------------------------------------------------------- global: sign-in, store ---

    public static string AppIdent { get => GetString("appIdent"); set => SetOrRemove("appIdent", value); }
    /// <summary>
    /// String settings read through GetString, so a missing key returns "" or the default given
    /// there. They write through SetOrRemove, so assigning null deletes the key and the next read
    /// returns the default again.
    /// </summary>
    public static string Subdomain { get => GetString("subDomain"); set => SetOrRemove("subDomain", value); }
    public static string LoginName { get => GetString("loginName"); set => SetOrRemove("loginName", value); }
    public static string ServiceURL { get => GetString("serviceURL"); set => SetOrRemove("serviceURL", value); }
    public static string WebCoreProtocol { get => GetString("webCoreProtocol", "https://"); set => SetOrRemove("webCoreProtocol", value); }
    // The maker's domain, as the licence page (LicenseConsentGuard) and the trusted web origin name it.
    public static string WebCoreDomain { get => GetString("webCoreDomain", "lorvito.com"); set => SetOrRemove("webCoreDomain", value); }
    public static string WebBasicCoreDomain { get => GetString("webBasicCoreDomain", "lorvito.com"); set => SetOrRemove("webBasicCoreDomain", value); }
    // API host name: ServiceURL = protocol + WebApiUrl + "." + WebBasicCoreDomain (SignInPageViewModel).
    public static string WebApiUrl { get => GetString("webApiUrl", "app-api"); set => SetOrRemove("webApiUrl", value); }
    // Base URL of the cloud API the Artemis clients call (DeviceSettings); by default the API host the sign-in names.
    public static string ArtemisApiUrl { get => GetString("artemisApiUrl", WebCoreProtocol + WebApiUrl + "." + WebBasicCoreDomain); set => SetOrRemove("artemisApiUrl", value); }
    public static string SupportEmail { get => GetString("supportEmail"); set => SetOrRemove("supportEmail", value); }
    /// <summary>
    /// These bool settings have no remove path: once a value has been set, it is returned instead
    /// of the getter's default.
    /// </summary>
    public static bool AlwaysLogin { get => Preferences.Get("alwaysLogin", false); set => Preferences.Set("alwaysLogin", value); }
    public static string AlwaysLoginUserGuid { get => GetString("alwaysLoginUserGuid"); set => SetOrRemove("alwaysLoginUserGuid", value); }
    public static bool AllowPINLogin { get => Preferences.Get("allowPINLogin", false); set => Preferences.Set("allowPINLogin", value); }
    public static bool AlwaysOpenSale { get => Preferences.Get("alwaysOpenSale", false); set => Preferences.Set("alwaysOpenSale", value); }
    /// <summary>
    /// LegacyStateMigrationService sets this to true only when a non-empty stored device id is
    /// replaced by a different system id.
    /// </summary>
    public static bool ForceInteractiveLoginOnce { get => Preferences.Get("forceInteractiveLoginOnce", false); set => Preferences.Set("forceInteractiveLoginOnce", value); }
    /// <summary>
    /// With nothing stored, the getter returns DateTime.MinValue.
    /// </summary>
    public static DateTime LockOutExpiration { get => Preferences.Get("lockOutExpiration", DateTime.MinValue); set => Preferences.Set("lockOutExpiration", value); }
    /// <summary>Adding a business unit in progress: "", "choice", "cloud" or "local".</summary>
    public static string PendingAddTenant { get => GetString("pendingAddTenant"); set => SetOrRemove("pendingAddTenant", value); }
    /// <summary>Tokens kept by the 1.9.x versions, migrated once at sign-in.</summary>
    public static string AccessTokenUserOld { get => GetString("accessTokenUser"); set => SetOrRemove("accessTokenUser", value); }
    /// <summary>
    /// As with AccessTokenUserOld, assigning null deletes the Preferences key.
    /// </summary>
    public static string AccessTokenDeviceOld { get => GetString("accessTokenDevice"); set => SetOrRemove("accessTokenDevice", value); }

    /// <summary>The device id: stored once; the system id (IDeviceIdService) or, without one, a new GUID.</summary>
    public static string DeviceID
    {
        // Reading this property may write to Preferences. The first read with no stored id picks
        // one and keeps it, so every later read returns the same id.
        get
        {
            // Uses DeviceIdKey, the same key LegacyStateMigrationService compares against and
            // overwrites at start.
            var id = GetString(DeviceIdKey);
            if (string.IsNullOrEmpty(id))
            {
                // Either the service lookup or GetDeviceId can yield null; both cases fall through
                // to the GUID below.
                id = AppServices.GetService<IDeviceIdService>()?.GetDeviceId();
                // The "N" format gives 32 hex digits with no hyphens.
                if (string.IsNullOrEmpty(id)) id = Guid.NewGuid().ToString("N");
                // Stored at once, so a random fallback is not made again on the next read.
                Preferences.Set(DeviceIdKey, id);
            }
            return id;
        }
    }

    /// <summary>
    /// Internal, so LegacyStateMigrationService reads and writes exactly the same Preferences key
    /// as this getter.
    /// </summary>
    internal const string DeviceIdKey = "deviceID";

    /// <summary>GUID of this device's data, made once.</summary>
    public static string DbGuid
    {
        // Unlike DeviceID, this never asks the system for an id. It uses the default "D" format,
        // which is 36 characters with hyphens.
        get
        {
            var guid = GetString("dbGuid");
            if (string.IsNullOrEmpty(guid))
            {
                guid = Guid.NewGuid().ToString();
                // Written at once, so every later read and every backup sees the same GUID.
                Preferences.Set("dbGuid", guid);
            }
            return guid;
        }
    }

    // ---------------------------------------------------------------- global: app ---

    /// <summary>Language code, e.g. "sk" or "sk-SK"; by default the system's language, else "en".</summary>
    public static string CultureInfo
    {
        // The default is worked out again on each read, so until a value is stored it follows the
        // current UI culture.
        get
        {
            // The invariant culture reports "iv", which falls back to "en". A system culture of
            // sk-SK gives "sk".
            var system = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            return GetString("cultureInfo", system.Length >= 2 && system != "iv" ? system : "en");
        }
        // Assigning null removes the stored code, so reads follow the system language again.
        set => SetOrRemove("cultureInfo", value);
    }

    /// <summary>
    /// The default is DeviceInfo.Current.Name, read on each call until a name is stored.
    /// </summary>
    public static string DeviceName { get => GetString("deviceName", DeviceInfo.Current.Name); set => SetOrRemove("deviceName", value); }
    public static bool DebugMode { get => Preferences.Get("debugMode", false); set => Preferences.Set("debugMode", value); }
    public static bool UnattendMode { get => Preferences.Get("unattendMode", false); set => Preferences.Set("unattendMode", value); }
    public static bool AutoStart { get => Preferences.Get("autoStart", false); set => Preferences.Set("autoStart", value); }
    /// <summary>0 follows the system, 1 light, 2 dark.</summary>
    public static int AppThemePreference { get => Preferences.Get("appThemePreference", 0); set => Preferences.Set("appThemePreference", value); }
    /// <summary>
    /// These three default to true, so on a fresh install they read as on.
    /// </summary>
    public static bool CheckUpdate { get => Preferences.Get("checkUpdate", true); set => Preferences.Set("checkUpdate", value); }
    public static bool UseWebView { get => Preferences.Get("useWebView", true); set => Preferences.Set("useWebView", value); }
    public static bool IsWebBrowserAvailable { get => Preferences.Get("isWebBrowserAvailable", true); set => Preferences.Set("isWebBrowserAvailable", value); }
    public static bool SendCrashAutomatic { get => Preferences.Get("sendCrashAutomatic", false); set => Preferences.Set("sendCrashAutomatic", value); }
    /// <summary>0 off, 3 on.</summary>
    public static int AnalyticsMode { get => Preferences.Get("analyticsMode", 0); set => Preferences.Set("analyticsMode", value); }
    /// <summary>Off by default: on Windows ServiceState reports every permission granted, and the NFC and GPS pages do the same with this off.</summary>
    public static bool CheckPerrmisions { get => Preferences.Get("checkPerrmisions", false); set => Preferences.Set("checkPerrmisions", value); }
    public static bool HomePageDisplaySarahStatus { get => Preferences.Get("homePageDisplaySarahStatus", true); set => Preferences.Set("homePageDisplaySarahStatus", value); }
    public static bool HomePageDisplayDevicesStatus { get => Preferences.Get("homePageDisplayDevicesStatus", false); set => Preferences.Set("homePageDisplayDevicesStatus", value); }

    /// <summary>
    /// The window geometry is kept as doubles. With nothing stored, the window is 1280 by 800 at
    /// position 100, 100.
    /// </summary>
    public static bool WindowIsMaximized { get => Preferences.Get("windowIsMaximized", false); set => Preferences.Set("windowIsMaximized", value); }
    public static double WindowWidth { get => Preferences.Get("windowWidth", 1280d); set => Preferences.Set("windowWidth", value); }
    public static double WindowHeight { get => Preferences.Get("windowHeight", 800d); set => Preferences.Set("windowHeight", value); }
    public static double WindowX { get => Preferences.Get("windowX", 100d); set => Preferences.Set("windowX", value); }
    public static double WindowY { get => Preferences.Get("windowY", 100d); set => Preferences.Set("windowY", value); }

    // ---------------------------------------------------------------- global: position, NFC, phone ---

    public static bool IsGPSAwailable { get => Preferences.Get("isGPSAwailable", false); set => Preferences.Set("isGPSAwailable", value); }
    /// <summary>
    /// The key strings are what is stored. Changing a key's spelling makes existing installs read
    /// the default instead of their saved value.
    /// </summary>
    public static bool IsNFCAwailable { get => Preferences.Get("isNFCAwailable", false); set => Preferences.Set("isNFCAwailable", value); }
    public static bool UseGPSBroadcast { get => Preferences.Get("useGPSBroadcast", false); set => Preferences.Set("useGPSBroadcast", value); }
    public static bool UseNFCReader { get => Preferences.Get("useNFCReader", false); set => Preferences.Set("useNFCReader", value); }
    public static bool UsePhoneBroadcast { get => Preferences.Get("usePhoneBroadcast", false); set => Preferences.Set("usePhoneBroadcast", value); }
    /// <summary>Seconds between two positions sent.</summary>
    public static int IntervalGPSBroadcast { get => Preferences.Get("intervalGPSBroadcast", 300); set => Preferences.Set("intervalGPSBroadcast", value); }
    /// <summary>Metres moved before a position is sent (at least 25).</summary>
    public static int MetersGPSBroadcast { get => Preferences.Get("metersGPSBroadcast", 25); set => Preferences.Set("metersGPSBroadcast", value); }

    // ---------------------------------------------------------------- global: app update ---

    public static bool AutoUpdateEnabled { get => Preferences.Get("autoUpdateEnabled", true); set => Preferences.Set("autoUpdateEnabled", value); }
    /// <summary>Install window "HH:mm".</summary>
    public static string AutoUpdateWindowStart { get => GetString("autoUpdateWindowStart", "08:30"); set => SetOrRemove("autoUpdateWindowStart", value); }
    /// <summary>
    /// The window bounds are kept as plain strings. Nothing here parses or checks their "HH:mm"
    /// form.
    /// </summary>
    public static string AutoUpdateWindowEnd { get => GetString("autoUpdateWindowEnd", "11:00"); set => SetOrRemove("autoUpdateWindowEnd", value); }
    public static bool AutoUpdateWorkdaysOnly { get => Preferences.Get("autoUpdateWorkdaysOnly", false); set => Preferences.Set("autoUpdateWorkdaysOnly", value); }
    public static int AutoUpdateRandomDelayMinutes { get => Preferences.Get("autoUpdateRandomDelayMinutes", 30); set => Preferences.Set("autoUpdateRandomDelayMinutes", value); }
    public static string PendingUpdateVersion { get => GetString("pendingUpdateVersion"); set => SetOrRemove("pendingUpdateVersion", value); }
    public static string PendingUpdateUrl { get => GetString("pendingUpdateUrl"); set => SetOrRemove("pendingUpdateUrl", value); }
    /// <summary>
    /// A DateTime stored as ticks in a long; 0 when nothing is stored.
    /// </summary>
    public static long PendingUpdatePlannedAtTicks { get => Preferences.Get("pendingUpdatePlannedAtTicks", 0L); set => Preferences.Set("pendingUpdatePlannedAtTicks", value); }
    /// <summary>
    /// Defaults to 0 when the key is missing.
    /// </summary>
    public static int PendingUpdateAttempts { get => Preferences.Get("pendingUpdateAttempts", 0); set => Preferences.Set("pendingUpdateAttempts", value); }
    public static string PendingUpdateLastError { get => GetString("pendingUpdateLastError"); set => SetOrRemove("pendingUpdateLastError", value); }

    // ---------------------------------------------------------------- global: backup ---

    public static bool BackupIncludeLogs { get => Preferences.Get("backupIncludeLogs", false); set => Preferences.Set("backupIncludeLogs", value); }

    // ---------------------------------------------------------------- per business unit ---

    public static string LocalCompanyName { get => GetTenant("local.companyName", string.Empty); set => SetTenant("local.companyName", value ?? string.Empty); }
    /// <summary>
    /// The per-unit string setters turn null into "" before calling SetTenant, so a null is never
    /// stored. Reads fall back to the default through GetTenant.
    /// </summary>
    public static string LocalIco { get => GetTenant("local.ico", string.Empty); set => SetTenant("local.ico", value ?? string.Empty); }
    public static string LocalDic { get => GetTenant("local.dic", string.Empty); set => SetTenant("local.dic", value ?? string.Empty); }
    public static string LocalIcDph { get => GetTenant("local.icDph", string.Empty); set => SetTenant("local.icDph", value ?? string.Empty); }
    /// <summary>
    /// Bools go through the GetTenant/SetTenant bool overloads, which pass straight to
    /// TenantSettingsStore.GetBool/SetBool.
    /// </summary>
    public static bool LocalIsVatPayer { get => GetTenant("local.isVatPayer", false); set => SetTenant("local.isVatPayer", value); }
    /// <summary>Legislation of a local unit: 0 SK, 1 CZ.</summary>
    public static int LocalLegislative { get => TenantSettingsStore.GetInt("local.legislative", 0); set => TenantSettingsStore.SetInt("local.legislative", value); }
    /// <summary>True when the unit has its legislation stored.</summary>
    public static bool HasLocalLegislative => TenantSettingsStore.GetString("local.legislative") != null;
    public static bool LocalLicenseAccepted { get => GetTenant("local.licenseAccepted", false); set => SetTenant("local.licenseAccepted", value); }
    /// <summary>Unix seconds of the licence consent; 0 none.</summary>
    public static long LocalLicenseAcceptedAt { get => TenantSettingsStore.GetLong("local.licenseAcceptedAt", 0); set => TenantSettingsStore.SetLong("local.licenseAcceptedAt", value); }

    public static bool LocalBackupAutoEnabled { get => GetTenant("local.backupAutoEnabled", false); set => SetTenant("local.backupAutoEnabled", value); }
    /// <summary>
    /// Ints and longs call TenantSettingsStore directly, because GetTenant and SetTenant only have
    /// bool and string overloads. The defaults here are 7 days and, below, 5 backups kept.
    /// </summary>
    public static int LocalBackupIntervalDays { get => TenantSettingsStore.GetInt("local.backupIntervalDays", 7); set => TenantSettingsStore.SetInt("local.backupIntervalDays", value); }
    /// <summary>Time of the automatic backup, "HH:mm".</summary>
    public static string LocalBackupTime { get => GetTenant("local.backupTime", "02:00"); set => SetTenant("local.backupTime", value ?? string.Empty); }
    public static int LocalBackupKeepCount { get => TenantSettingsStore.GetInt("local.backupKeepCount", 5); set => TenantSettingsStore.SetInt("local.backupKeepCount", value); }
    /// <summary>BackupMode as int; 0 none.</summary>
    public static int LocalBackupMode { get => TenantSettingsStore.GetInt("local.backupMode", 0); set => TenantSettingsStore.SetInt("local.backupMode", value); }
    public static string LocalBackupFolder { get => GetTenant("local.backupFolder", string.Empty); set => SetTenant("local.backupFolder", value ?? string.Empty); }
    public static bool LocalGoogleDriveConnected { get => GetTenant("local.googleDriveConnected", false); set => SetTenant("local.googleDriveConnected", value); }
    /// <summary>BackupMode of the last backup page choice, as int.</summary>
    public static int LastBackupMode { get => TenantSettingsStore.GetInt("local.lastBackupMode", 0); set => TenantSettingsStore.SetInt("local.lastBackupMode", value); }
    /// <summary>Time (UTC) of the unit's last backup; MinValue never.</summary>
    public static DateTime LastBackupAt
    {
        // Stored as UTC ticks. A missing key gives MinValue.Ticks, which reads back as
        // DateTime.MinValue, and every read is tagged DateTimeKind.Utc.
        get => new(TenantSettingsStore.GetLong("local.lastBackupAt", DateTime.MinValue.Ticks), DateTimeKind.Utc);
        // ToUniversalTime treats Local and Unspecified values as local time. For example, 02:00
        // local at UTC+1 is stored as the ticks of 01:00 UTC, so the getter's Utc tag stays
        // correct.
        set => TenantSettingsStore.SetLong("local.lastBackupAt", value.ToUniversalTime().Ticks);
    }

    /// <summary>
    /// The bool and string overloads let per-unit properties share one call shape whatever the
    /// value type.
    /// </summary>
    public static bool GetTenant(string key, bool def) => TenantSettingsStore.GetBool(key, def);

    /// <summary>
    /// The ?? def still returns the caller's default if TenantSettingsStore.GetString gives back
    /// null.
    /// </summary>
    public static string GetTenant(string key, string def) => TenantSettingsStore.GetString(key, def) ?? def;

    public static void SetTenant(string key, bool value) => TenantSettingsStore.SetBool(key, value);

    public static void SetTenant(string key, string value) => TenantSettingsStore.SetString(key, value);

    // ---------------------------------------------------------------- stores ---

    /// <summary>Values kept as JSON in Preferences or SecureStorage (tokens, the device record).</summary>
    public static ICustomPreferences CustomPreferences { get; } = new CustomPreferences();

    // ---------------------------------------------------------------- global backup ---

    /// <summary>The global settings that travel in a backup (settings.json), by their backup key.</summary>
    private static readonly (string Key, Func<object?> Get, Action<JsonNode> Set)[] GlobalBackupSettings =
    [
        ("global.webCoreDomain", () => WebCoreDomain, v => WebCoreDomain = v.GetValue<string>()),
        ("global.cultureInfo", () => CultureInfo, v => CultureInfo = v.GetValue<string>()),
        ("global.serviceURL", () => ServiceURL, v => ServiceURL = v.GetValue<string>()),
        ("global.subDomain", () => Subdomain, v => Subdomain = v.GetValue<string>()),
        ("global.loginName", () => LoginName, v => LoginName = v.GetValue<string>()),
        ("global.supportEmail", () => SupportEmail, v => SupportEmail = v.GetValue<string>()),
        ("global.alwaysLogin", () => AlwaysLogin, v => AlwaysLogin = v.GetValue<bool>()),
        ("global.alwaysLoginUserGuid", () => AlwaysLoginUserGuid, v => AlwaysLoginUserGuid = v.GetValue<string>()),
        ("global.allowPINLogin", () => AllowPINLogin, v => AllowPINLogin = v.GetValue<bool>()),
        ("global.alwaysOpenSale", () => AlwaysOpenSale, v => AlwaysOpenSale = v.GetValue<bool>()),
        ("global.checkUpdate", () => CheckUpdate, v => CheckUpdate = v.GetValue<bool>()),
        ("global.useWebView", () => UseWebView, v => UseWebView = v.GetValue<bool>()),
        ("global.sendCrashAutomatic", () => SendCrashAutomatic, v => SendCrashAutomatic = v.GetValue<bool>()),
        ("global.analyticsMode", () => AnalyticsMode, v => AnalyticsMode = v.GetValue<int>()),
        ("global.usePhoneBroadcast", () => UsePhoneBroadcast, v => UsePhoneBroadcast = v.GetValue<bool>()),
        ("global.useGPSBroadcast", () => UseGPSBroadcast, v => UseGPSBroadcast = v.GetValue<bool>()),
        ("global.useNFCReader", () => UseNFCReader, v => UseNFCReader = v.GetValue<bool>()),
        ("global.intervalGPSBroadcast", () => IntervalGPSBroadcast, v => IntervalGPSBroadcast = v.GetValue<int>()),
        ("global.metersGPSBroadcast", () => MetersGPSBroadcast, v => MetersGPSBroadcast = v.GetValue<int>()),
        ("global.deviceName", () => DeviceName, v => DeviceName = v.GetValue<string>()),
        ("global.unattendMode", () => UnattendMode, v => UnattendMode = v.GetValue<bool>()),
        ("global.appThemePreference", () => AppThemePreference, v => AppThemePreference = v.GetValue<int>()),
    ];

    /// <summary>The global settings as a JSON object { "global.key": value }.</summary>
    public static string ExportGlobalBackupJson()
    {
        // Each Get lambda reads the live setting when this runs, so computed defaults are exported
        // too; for example CultureInfo gives the system language if none was stored. ToDictionary
        // throws if the table ever holds the same key twice.
        var values = GlobalBackupSettings.ToDictionary(s => s.Key, s => s.Get());
        // The values are boxed objects, so the serializer writes each by its runtime type: strings
        // as JSON strings, bools as true/false and ints as numbers, matching what the import's
        // GetValue<T> calls expect.
        return JsonSerializer.Serialize(values, new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>Sets the global settings present in the JSON; unknown keys and values of another type are skipped.</summary>
    public static void ImportGlobalBackupJson(string json)
    {
        // Malformed JSON makes JsonNode.Parse throw, and that exception is not caught here. A root
        // that is valid but not an object, such as an array or null, just returns without changing
        // anything.
        if (JsonNode.Parse(json) is not JsonObject values) return;
        // The loop walks the table, not the JSON, so only listed keys can be written; any other
        // keys in the file are ignored.
        foreach (var (key, _, set) in GlobalBackupSettings)
        {
            // The indexer returns null both for a missing key and for a JSON null, so neither one
            // changes the current setting.
            if (values[key] is not { } value) continue;
            // GetValue<T> throws InvalidOperationException when the node is the wrong kind, such
            // as a string where a bool is expected. It throws FormatException when a number does
            // not fit, such as 1.5 for an int. Settings already imported stay set, and any other
            // exception ends the import.
            try
            {
                set(value);
            }
            catch (Exception e) when (e is InvalidOperationException or FormatException)
            {
                // The bad entry is only logged, and the loop goes on with the next key.
                LogTools.LogWarning(nameof(Settings), "{0}: setting " + key + " skipped, " + e.Message);
            }
        }
    }

    /// <summary>
    /// The ?? def keeps the result non-null even if Preferences returns null for a string key.
    /// </summary>
    private static string GetString(string key, string def = "") => Preferences.Get(key, def) ?? def;

    /// <summary>Sets the value, or removes the key for null.</summary>
    private static void SetOrRemove(string key, string? value)
    {
        // A null value deletes the key instead of being stored, so the getter's default applies
        // again.
        if (value == null) Preferences.Remove(key);
        else Preferences.Set(key, value);
    }
}
