using System.Globalization;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using SQLite;

namespace Wrap.Services;

/// <summary>Business unit device settings.</summary>
/// <remarks>
/// Persisted in the active tenant data DB in the settings table
/// (guid = "devicelocalsett", data = json).
/// The whole map is persisted with a single WRITE and a single row.
/// All methods are synchronous; operations run under a lock.
/// </remarks>
public static class TenantSettingsStore
{
    public static ILogger? Logger { get; set; }

    /// <summary>Key of the settings row in the DB settings table.</summary>
    public const string DbSettingsKey = "devicelocalsett";

    /// <summary>DB table name of the settings table.</summary>
    private const string TableName = "settings";

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = false };
    private static readonly object _lock = new();
    private static Dictionary<string, string> _values = new(StringComparer.Ordinal);

    // Which tenant this snapshot is loaded for.
    private static string _loadedTenantId = string.Empty;
    private static readonly Dictionary<string, string?> _pending = new(StringComparer.Ordinal);

    private static string? _loadedDbPath;   //path of the loaded DB
    private static bool _hasSnapshot;       //false = never loaded yet
    private static bool _loaded;            //false = the load did not succeed - nothing is written until a load succeeds
    private static bool _loadedFromFile;    //false = the DB file did not exist when the snapshot was loaded

    /// <summary>Current active business unit id without the ".pos" suffix.</summary>
    private static string GetActiveTenantId()
    {
        var raw = TenantRegistry.Current?.ActiveTenantId ?? string.Empty;
        // For example, "shop1.pos" becomes "shop1", whose DB is wrap_shop1_data.db3. The suffix
        // comparison is culture-sensitive.
        if (raw.EndsWith(".pos"))
            raw = raw.Substring(0, raw.Length - 4);
        return raw;
    }

    /// <summary>Path to the DB file of the tenant.
    /// Returns null if the path cannot be resolved.</summary>
    private static string? GetDbPath(string tenantId)
    {
        if (string.IsNullOrEmpty(tenantId)) return null;
        try
        {
            return Path.Combine(TenantPaths.GetDbFolder(), TenantPaths.GetDataDbName(tenantId));
        }
        catch (Exception e)
        {
            Logger?.LogError(e, "TenantSettingsStore: cestu k DB prevadzky sa nepodarilo zlozit.");
            return null;
        }
    }

    public static string? GetString(string key, string? defaultValue = null)
    {
        lock (_lock)
        {
            EnsureLoadedLocked();
            return _values.TryGetValue(key, out var v) ? v : defaultValue;
        }
    }

    public static bool GetBool(string key, bool defaultValue)
    {
        var raw = GetString(key);
        // A value that does not parse gives the default instead of throwing.
        return string.IsNullOrEmpty(raw) ? defaultValue : bool.TryParse(raw, out var b) ? b : defaultValue;
    }

    public static int GetInt(string key, int defaultValue)
    {
        var raw = GetString(key);
        return string.IsNullOrEmpty(raw) ? defaultValue : int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) ? i : defaultValue;
    }

    public static long GetLong(string key, long defaultValue)
    {
        var raw = GetString(key);
        return string.IsNullOrEmpty(raw) ? defaultValue : long.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var l) ? l : defaultValue;
    }

    /// <summary>null value = deletion (semantics of Settings.SetOrRemove).</summary>
    public static void SetString(string key, string? value)
    {
        lock (_lock)
        {
            EnsureLoadedLocked();

            if (value == null)
            {
                // A removal is recorded only if the key existed or a pending change for it is
                // being overridden.
                if (!_values.Remove(key) && !_pending.ContainsKey(key)) return; // already absent
            }
            else
            {
                if (_values.TryGetValue(key, out var current) && string.Equals(current, value, StringComparison.Ordinal))
                    return; // no change - no write
                _values[key] = value;
            }

            // Remember the change until it is written to the DB.
            if (_loadedDbPath != null)
                _pending[key] = value;
            SaveLocked();
        }
    }

    /// <summary>
    /// The values are stored as "True" and "False", which bool.TryParse reads back
    /// case-insensitively.
    /// </summary>
    public static void SetBool(string key, bool value) => SetString(key, value ? true.ToString() : false.ToString());

    public static void SetInt(string key, int value) => SetString(key, value.ToString(CultureInfo.InvariantCulture));

    public static void SetLong(string key, long value) => SetString(key, value.ToString(CultureInfo.InvariantCulture));

    /// <summary>
    /// Clears the in-memory settings set — the next read will reload it from the active tenant data DB.
    /// Unsaved writes are discarded.
    /// </summary>
    public static void Invalidate()
    {
        lock (_lock)
        {
            if (_pending.Count > 0)
                Logger?.LogWarning("TenantSettingsStore: neulozene nastavenia prevadzky sa zahadzuju (DB nebola dostupna).");
            _values = new Dictionary<string, string>(StringComparer.Ordinal);
            _pending.Clear();
            _loadedDbPath = null;
            _loadedTenantId = string.Empty; // force a reload on the next access

            _hasSnapshot = false;
            _loaded = false;
        }
    }

    /// <summary>
    /// If there are unsaved writes, forces loading and writing them.
    /// </summary>
    public static void FlushPending()
    {
        lock (_lock)
        {
            if (_pending.Count == 0) return;
            // The load path retries the write when the snapshot is already loaded, and otherwise
            // reloads and reapplies pending values.
            EnsureLoadedLocked();
        }
    }

    /// <summary>
    /// Are there any unsaved settings.
    /// </summary>
    public static bool HasPendingWrites
    {
        get { lock (_lock) { return _pending.Count > 0; } }
    }

    // ---------------------------------------------------------------- internal ---

    /// <summary>Loads the settings values from the active tenant DB (only if the active
    /// tenant changed or the previous load failed).
    /// Unsaved writes of the current business unit are reapplied after the load;
    /// unsaved writes from a previous business unit are discarded.</summary>
    private static void EnsureLoadedLocked()
    {
        var tenantId = GetActiveTenantId();
        var already = _hasSnapshot && string.Equals(_loadedTenantId, tenantId, StringComparison.Ordinal);

        // If the snapshot is current, the only remaining job is to retry earlier failed writes.
        if (already && _loaded && (_loadedFromFile || !File.Exists(_loadedDbPath)))
        {
            if (_pending.Count > 0) SaveLocked();
            return;
        }

        if (!already && _pending.Count > 0)
        {
            Logger?.LogWarning("TenantSettingsStore: prepnutie prevadzky s neulozenymi nastaveniami ({Old} -> {New}) - zahadzuju sa.", _loadedTenantId, tenantId);
            _pending.Clear(); // unfinished writes of the OLD business unit - do not write to the new DB later
        }

        // The tenant is marked loaded even if the read fails; _loaded being false causes a retry
        // on the next access.
        _loadedDbPath = GetDbPath(tenantId);
        _loadedTenantId = tenantId;
        _hasSnapshot = true;
        _loadedFromFile = File.Exists(_loadedDbPath);

        var dbRead = LoadFromDb(_loadedDbPath);
        _values = dbRead ?? new Dictionary<string, string>(StringComparer.Ordinal);
        _loaded = dbRead != null;   // write only after a successful load

        // reapply the unsaved values of the current business unit over the loaded ones
        if (_pending.Count > 0)
        {
            foreach (var (key, value) in _pending)
            {
                if (value == null) _values.Remove(key);
                else _values[key] = value;
            }

            if (_loaded) SaveLocked();    // otherwise the values stay pending
        }
    }

    /// <summary>Reads the settings from the tenant DB. null = not readable. An empty dictionary is
    /// a VALID result - the DB or the record does not exist.</summary>
    private static Dictionary<string, string>? LoadFromDb(string? dbPath)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        // A missing DB counts as a successful empty load, but SaveLocked skips writing until the
        // file exists.
        if (string.IsNullOrEmpty(dbPath) || !File.Exists(dbPath)) return result;

        try
        {
            using var conn = OpenConnection(dbPath);
            var json = conn.ExecuteScalar<string?>($"SELECT data FROM {TableName} WHERE guid = ?", DbSettingsKey);
            if (string.IsNullOrWhiteSpace(json)) return result;

            var dict = JsonSerializer.Deserialize<Dictionary<string, string>>(json);
            // The dictionary is copied to force ordinal key comparison.
            return dict == null ? result : new Dictionary<string, string>(dict, StringComparer.Ordinal);
        }
        catch (Exception e)
        {
            Logger?.LogWarning(e, "TenantSettingsStore: nastavenia prevadzky sa nepodarilo nacitat z {Db}.", dbPath);
            return null;
        }
    }

    /// <summary>Writes the current set to the tenant DB (a single INSERT OR REPLACE row).</summary>
    private static void SaveLocked()
    {
        if (!_loaded)   // writing is allowed only after a successful load
        {
            Logger?.LogWarning("TenantSettingsStore: nastavenie sa zatial neuklada, citanie z DB zlyhalo - skusi sa znovu.");
            return;
        }

        var dbPath = _loadedDbPath;
        if (string.IsNullOrEmpty(dbPath)) return;
        // The store never creates the tenant DB or the settings table; some other component must
        // have done that.
        if (!_loadedFromFile || !File.Exists(dbPath)) return; // the DB does not exist yet or was not read

        try
        {
            var json = JsonSerializer.Serialize(_values, JsonOptions);
            using var conn = OpenConnection(dbPath);
            // hash stays NULL
            conn.Execute(
                $"INSERT OR REPLACE INTO {TableName} (guid, time_stamp, hash, data) VALUES (?, ?, ?, ?)",
                DbSettingsKey, DateTime.Now.Ticks, null, json);
            // Pending entries are cleared only after the row is written. A failed write keeps them
            // for the next access.
            _pending.Clear(); // safe - the write succeeded
        }
        catch (Exception e)
        {
            Logger?.LogError(e, "TenantSettingsStore: nastavenia prevadzky sa nepodarilo ulozit do {Db}.", dbPath);
        }
    }

    // busy_timeout is set for the whole lifetime of the connection.
    private static SQLiteConnection OpenConnection(string dbPath) =>
        new SQLiteConnection(dbPath, SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.SharedCache, storeDateTimeAsTicks: true)
        {
            BusyTimeout = TimeSpan.FromSeconds(3)
        };
}
