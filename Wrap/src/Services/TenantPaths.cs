using Microsoft.Maui.Storage;

namespace Wrap.Services;
/// <summary>
/// Centralized path management for tenants.
/// </summary>
public static class TenantPaths
{
    /// <summary>
    /// Returns the path to the DB folder (APPDATA/db/), creating it if missing.
    /// </summary>
    public static string GetDbFolder()
    {
        var dbFolder = Path.Combine(FileSystem.AppDataDirectory, "db");
        // CreateDirectory succeeds if the folder already exists, so a race with another creator is
        // harmless.
        if (!Directory.Exists(dbFolder))
        {
            Directory.CreateDirectory(dbFolder);
        }
        return dbFolder;
    }

    /// <summary>
    /// Returns the name of the tenant data DB file.
    /// </summary>
    public static string GetDataDbName(string tenantId) => $"wrap_{tenantId}_data.db3";

    /// <summary>
    /// Path to the tenant registry JSON file.
    /// </summary>
    public static string GetTenantsFilePath() => Path.Combine(GetDbFolder(), "wrap_tenants.json");
}
