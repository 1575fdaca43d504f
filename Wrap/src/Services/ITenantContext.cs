using System.Linq;
using System.Text.Json;
using Microsoft.Maui.Storage;

namespace Wrap.Services;

/// <summary>
/// Profile of one business unit.
/// </summary>
public class TenantProfile
{
    /// Data identifier of the business unit.
    public string TenantId { get; set; } = string.Empty;

    /// <summary>Display name of the subject; an empty field falls back to the identification in code.</summary>
    public string? DisplayName { get; set; }

    public TenantType Type { get; set; }

    /// <summary>
    /// Subdomain of the business unit.
    /// </summary>
    public string? Subdomain { get; set; }

    /// <summary>GUID of the last user logged in on this unit.</summary>
    public string? LastUserGuid { get; set; }

    /// <summary>The login of the last user who logged into this unit.</summary>
    public string? LastUserLogin { get; set; }

    /// <summary>Whether PIN login is allowed for this unit — default false.</summary>
    public bool AllowPinLogin { get; set; }

    /// <summary>Venue-kind role of the subject; <see langword="null"/> means no role assigned.</summary>
    public TenantVenueKind? VenueKind { get; set; }
}

/// <summary>
/// Profile registry of business units + the active one, persisted as JSON.
/// Implements <see cref="ITenantContext"/>; <see cref="Current"/> gives static access to the registry.
/// </summary>
public sealed class TenantRegistry : ITenantContext
{
    /// <summary>Singleton of the registry for read; set by the constructor and by Load().</summary>
    public static ITenantContext? Current { get; private set; }

    public TenantRegistry() => Current = this;

    public TenantProfile? ActiveTenant
    {
        // The lookup matches by exact TenantId; a stale id gives null instead of throwing.
        get { lock (_lock) { return _data.Tenants.FirstOrDefault(t => t.TenantId == _data.ActiveTenantId); } }
    }

    public string ActiveTenantId
    {
        get { lock (_lock) { return _data.ActiveTenantId ?? string.Empty; } }
    }

    /// <summary>True if the active business unit is a local tenant.</summary>
    public bool IsActiveTenantLocal => ActiveTenant?.Type == TenantType.Local;

    public IReadOnlyList<TenantProfile> Tenants
    {
        // A copy is returned, so callers can enumerate it while another thread changes the
        // registry.
        get { lock (_lock) { return _data.Tenants.ToList(); } }
    }

    /// <summary>Loads the registry from JSON. If the file does not exist
    /// or is corrupted, it starts empty.</summary>
    public void Load()
    {
        lock (_lock)
        {
            var path = TenantPaths.GetTenantsFilePath();
            if (!File.Exists(path))
            {
                _data = new RegistryData();
                return;
            }

            try
            {
                var json = File.ReadAllText(path);
                // JSON "null" deserializes to null and is replaced by an empty registry.
                _data = JsonSerializer.Deserialize<RegistryData>(json, JsonOptions) ?? new RegistryData();
            }
            catch
            {
                // Corrupted file - ignore and start fresh. (Log is not available early yet.)
                _data = new RegistryData();
            }
            // A stale active id is repaired on load, and the repair is saved.
            NormalizeActiveTenant();
        }
        // The last registry to be constructed or loaded is the one Current points to.
        Current = this;
    }

    public bool SetActive(string tenantId)
    {
        lock (_lock)
        {
            // An unknown id leaves the active tenant unchanged and nothing is saved.
            if (!_data.Tenants.Any(t => t.TenantId == tenantId)) return false;
            _data.ActiveTenantId = tenantId;
            Save();

            return true;
        }
    }

    public TenantProfile AddOrUpdate(TenantProfile profile)
    {
        lock (_lock)
        {
            var existing = _data.Tenants.FirstOrDefault(t => t.TenantId == profile.TenantId);
            // Replacing the profile moves it to the end of the list, which changes which tenant is
            // "first" in the fallbacks.
            if (existing != null) _data.Tenants.Remove(existing);
            _data.Tenants.Add(profile);
            Save();
        }
        return profile;
    }

    /// <summary>
    /// Removes the business unit from the registry on disk. Does not touch the DB
    /// of the subject. If the removed one was the active one, the first remaining one takes over.
    /// </summary>
    public bool Remove(string tenantId)
    {
        lock (_lock)
        {
            var tenant = _data.Tenants.FirstOrDefault(t => t.TenantId == tenantId);
            if (tenant == null) return false;                //target not found

            _data.Tenants.Remove(tenant);
            if (_data.ActiveTenantId == tenantId)
                _data.ActiveTenantId = _data.Tenants.FirstOrDefault()?.TenantId ?? string.Empty;
            Save();
            return true;
        }
    }

    // heals a stale ActiveTenantId: falls back to the first profile (or empty)
    private void NormalizeActiveTenant()
    {
        var activeTenantId = _data.Tenants.Any(t => t.TenantId == _data.ActiveTenantId)
            ? _data.ActiveTenantId
            : _data.Tenants.FirstOrDefault()?.TenantId ?? string.Empty;

        if (string.Equals(activeTenantId, _data.ActiveTenantId, StringComparison.Ordinal))
            return;

        _data.ActiveTenantId = activeTenantId;
        // A failed save during a repair is ignored; the repaired id stays in memory only, and the
        // repair runs again on the next load.
        try { Save(); } catch { }
    }

    private void Save()
    {
        var path = TenantPaths.GetTenantsFilePath();
        var tmp = path + ".tmp";
        var json = JsonSerializer.Serialize(_data, JsonOptions);
        // The file is written to a temp file and then moved over the target, so a crash mid-write
        // never leaves a truncated registry file.
        File.WriteAllText(tmp, json);
        File.Move(tmp, path, overwrite: true);
    }

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private sealed class RegistryData
    {
        public string ActiveTenantId { get; set; } = string.Empty;
        public List<TenantProfile> Tenants { get; set; } = [];
    }

    private readonly object _lock = new();
    private RegistryData _data = new();
}
