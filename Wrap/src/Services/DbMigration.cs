using Microsoft.Extensions.Logging;
using SQLite;
using Wrap.Helpers;
using Wrap.Maui.Data;

namespace Wrap.Services;

/// <summary>Outcome of bringing the active business unit's DB to the app's schema.</summary>
public enum DbMigrationResult
{
    NotRun,
    NoDatabase,
    UpToDate,
    Created,
    Migrated,
    /// <summary>The DB belongs to another application (application_id).</summary>
    Foreign,
    /// <summary>The DB has a newer schema than this build knows.</summary>
    TooNew,
    Failed,
}

/// <summary>
/// Brings the active business unit's DB to the build's DatabaseVersion: at start (MauiProgram), and
/// again after a cloud sign-in has chosen the unit.
/// </summary>
public static class DbMigrationBootstrap
{
    public static DbMigrationResult LastResult { get; private set; }

    /// <summary>True when the active DB must not be used: another app's, or of a newer schema.</summary>
    public static bool IsDatabaseUnusable => LastResult is DbMigrationResult.Foreign or DbMigrationResult.TooNew;

    public static void Run(IServiceProvider services, ILogger? logger = null) =>
        RunCoreAsync(services, logger).GetAwaiter().GetResult();

    public static Task RunAsync(IServiceProvider services) => RunCoreAsync(services, null);

    private static async Task RunCoreAsync(IServiceProvider services, ILogger? logger)
    {
        logger ??= LogTools.Log;
        var db = services.GetRequiredService<LocalDbIndex>();
        // With no business unit chosen there is no DB to create.
        if (Path.GetFileName(db.GetCurrentDatabasePath()) == TenantPaths.GetDataDbName(string.Empty))
        {
            LastResult = DbMigrationResult.NoDatabase;
            return;
        }

        var target = (services.GetService<IBuildInfoProps>() ?? new BuildInfoProps()).DatabaseVersion;
        LastResult = await db.MigrateAsync(target, logger).ConfigureAwait(false);
        logger.LogInformation("DB migracia: {Result} (schema {Version}).", LastResult, target);
    }
}

/// <summary>Runs the registered schema steps above a DB's version, each with its user_version, and marks the DB as this app's.</summary>
internal sealed class DbMigrationService
{
    /// <summary>PRAGMA application_id of the app's DBs: "WRAP".</summary>
    public const int ApplicationId = 0x57524150;

    private readonly ILogger _logger;
    private readonly SortedDictionary<int, Action<SQLiteConnection>> _steps = new();

    public DbMigrationService(ILogger logger) => _logger = logger;

    public void Add(int version, Action<SQLiteConnection> step) => _steps[version] = step;

    /// <summary>True when every step above <paramref name="fromVersion"/> ran; a failed step is rolled back and stops the run.</summary>
    public async Task<bool> RunAsync(SQLiteAsyncConnection conn, int fromVersion)
    {
        try
        {
            foreach (var (version, step) in _steps.Where(s => s.Key > fromVersion))
            {
                _logger.LogInformation("DB migracia {Path}: krok {Version}.", conn.DatabasePath, version);
                await conn.RunInTransactionAsync(db =>
                {
                    step(db);
                    db.Execute($"PRAGMA user_version = {version};");
                }).ConfigureAwait(false);
            }
            await conn.ExecuteAsync($"PRAGMA application_id = {ApplicationId};").ConfigureAwait(false);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "DB migracia {Path} zlyhala.", conn.DatabasePath);
            return false;
        }
    }
}

/// <summary>The schema steps of the business unit DB; the last step's version is the build's DatabaseVersion.</summary>
internal static class DbMigrationSteps
{
    public static void Register(DbMigrationService service)
    {
        // 1: settings of the unit and its users.
        service.Add(1, db =>
        {
            db.CreateTable<DbLocalSettings>();
            db.CreateTable<DbUser>();
        });
    }
}
