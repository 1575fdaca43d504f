/*
 * Creates a local business unit from the wizard's options, and deletes one. Creation registers a
 * profile, makes it active, creates its DB through the migration, writes the company data through
 * Settings and TenantSettingsStore, then adds the admin user. Any failure deletes everything of
 * the new unit and reactivates the previous one. Deletion removes the registry entry, drops cached
 * settings and pooled connections, and deletes the DB file, its side files and the unit's Sarah
 * config file.
 */
using Artemis.Shared.Data;
using Microsoft.Extensions.Logging;
using Wrap.Helpers;
using Wrap.Maui.Data;

namespace Wrap.Services;

/// <summary>What the new local store wizard collects.</summary>
public class LocalTenantCreateOptions
{
    public string DisplayName { get; set; } = string.Empty;
    public string CompanyName { get; set; } = string.Empty;
    public string Ico { get; set; } = string.Empty;
    public string Dic { get; set; } = string.Empty;
    public string IcDph { get; set; } = string.Empty;
    public bool IsVatPayer { get; set; }
    /// <summary>0 SK, 1 CZ.</summary>
    public int Legislative { get; set; }
    public bool LicenseAccepted { get; set; }
    public string AdminLogin { get; set; } = string.Empty;
    public string AdminPassword { get; set; } = string.Empty;
    public string? AdminPin { get; set; }
    public TenantVenueKind VenueKind { get; set; }
}

/// <summary>Creates and deletes a local business unit: its registry entry, DB, company data and admin user.</summary>
public class LocalTenantInitializer
{
    private readonly ITenantContext _tenants;
    private readonly Microsoft.Maui.Storage.IFileSystem _fileSystem;
    private readonly IBuildInfoProps _buildInfo;
    private readonly ILogger<LocalTenantInitializer> _logger;

    public LocalTenantInitializer(ITenantContext tenants, Microsoft.Maui.Storage.IFileSystem fileSystem, IBuildInfoProps buildInfo, ILogger<LocalTenantInitializer> logger)
    {
        _tenants = tenants;
        _fileSystem = fileSystem;
        _buildInfo = buildInfo;
        _logger = logger;
    }

    /// <summary>
    /// Creates the unit and makes it the active one; null when it could not be created (then nothing
    /// of it is left and the previous unit stays active).
    /// </summary>
    public async Task<TenantProfile?> CreateLocalTenantAsync(LocalTenantCreateOptions options)
    {
        var previous = _tenants.ActiveTenantId;
        // The id is "local-" plus the first 12 hex digits of a new Guid. PIN login is allowed only
        // when an admin PIN was given.
        var profile = new TenantProfile
        {
            TenantId = "local-" + Guid.NewGuid().ToString("N")[..12],
            DisplayName = options.DisplayName,
            Type = TenantType.Local,
            LastUserLogin = options.AdminLogin,
            AllowPinLogin = !string.IsNullOrEmpty(options.AdminPin),
            VenueKind = options.VenueKind,
        };

        try
        {
            _tenants.AddOrUpdate(profile);
            _tenants.SetActive(profile.TenantId);

            var db = new LocalDbIndex(_fileSystem, () => profile.TenantId);
            // A new unit must come out as Created; any other result, UpToDate included, throws and
            // triggers the cleanup below.
            var migration = await db.MigrateAsync(_buildInfo.DatabaseVersion, _logger).ConfigureAwait(false);
            if (migration != DbMigrationResult.Created)
                throw new InvalidOperationException($"DB prevadzky sa nepodarilo vytvorit ({migration}).");

            // Company data goes to the new unit's DB (the active one).
            TenantSettingsStore.Invalidate();
            Settings.LocalCompanyName = options.CompanyName;
            Settings.LocalIco = options.Ico;
            Settings.LocalDic = options.Dic;
            Settings.LocalIcDph = options.IcDph;
            Settings.LocalIsVatPayer = options.IsVatPayer;
            Settings.LocalLegislative = options.Legislative;
            if (options.LicenseAccepted)
            {
                // The acceptance time is stored as Unix seconds in UTC.
                Settings.LocalLicenseAccepted = true;
                Settings.LocalLicenseAcceptedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            }
            // Pending writes are flushed here. Any writes still pending afterwards mean the save
            // failed, and the exception rolls the unit back.
            TenantSettingsStore.FlushPending();
            if (TenantSettingsStore.HasPendingWrites)
                throw new InvalidOperationException("Udaje firmy sa nepodarilo ulozit.");

            // The login is stored in lower case while Name keeps the typed case. The password and
            // the optional PIN are kept only as HashSecret hashes.
            await db.UpdateUser(new User
            {
                Guid = Guid.NewGuid().ToString(),
                Name = options.AdminLogin,
                Login = options.AdminLogin.ToLowerInvariant(),
                Active = true,
                PasswordHash = LocalDbIndex.HashSecret(options.AdminPassword),
                PinHash = string.IsNullOrEmpty(options.AdminPin) ? null : LocalDbIndex.HashSecret(options.AdminPin),
            }).ConfigureAwait(false);

            _logger.LogInformation("Lokalna prevadzka {Tenant} vytvorena.", profile.TenantId);
            return profile;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Vytvorenie lokalnej prevadzky zlyhalo.");
            // Cleanup runs with the new id even when the failure came before the DB existed;
            // File.Delete does not fail on a missing file.
            await DeleteTenantAsync(profile.TenantId).ConfigureAwait(false);
            // When no unit was active before, none is reactivated.
            if (!string.IsNullOrEmpty(previous)) _tenants.SetActive(previous);
            return null;
        }
    }

    /// <summary>Removes the unit from the registry and deletes its DB and its Sarah config file.</summary>
    public Task<bool> DeleteTenantAsync(string tenantId)
    {
        try
        {
            _tenants.Remove(tenantId);
            TenantSettingsStore.Invalidate();
            // The connection pool is reset before deleting, so no pooled connection still holds
            // the DB file.
            BaseDatabase.ResetConnectionPool();

            var dbPath = Path.Combine(TenantPaths.GetDbFolder(), TenantPaths.GetDataDbName(tenantId));
            // Besides the DB itself, the WAL, shared-memory and rollback journal files SQLite may
            // keep beside it are deleted.
            foreach (var suffix in new[] { "", "-wal", "-shm", "-journal" })
                File.Delete(dbPath + suffix);
            File.Delete(Path.Combine(TenantPaths.GetDbFolder(), $"setting.sarah.{tenantId}.json"));
            // The cached migration result for this path is dropped, so a later DB at the same path
            // is migrated again.
            LocalDbIndex.InvalidateMigrationCache(dbPath);
            // The work runs synchronously, and the Task only wraps the result.
            return Task.FromResult(true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Zmazanie prevadzky {Tenant} zlyhalo.", tenantId);
            return Task.FromResult(false);
        }
    }
}
