using Artemis.Shared;
using Artemis.Shared.Api;
using Artemis.Shared.Data;
using Wrap.Maui.Data;

namespace Wrap.Services;

/// <summary>Kind of a business unit: signed in through the cloud, or kept only in its local DB.</summary>
public enum TenantType
{
    Cloud,
    Local,
}

/// <summary>Venue role of a business unit.</summary>
public enum TenantVenueKind
{
    Store,
}

/// <summary>The registry of business units and the active one (TenantRegistry).</summary>
public interface ITenantContext
{
    TenantProfile? ActiveTenant { get; }
    string ActiveTenantId { get; }
    bool IsActiveTenantLocal { get; }
    IReadOnlyList<TenantProfile> Tenants { get; }
    void Load();
    bool SetActive(string tenantId);
    TenantProfile AddOrUpdate(TenantProfile profile);
    bool Remove(string tenantId);
}

/// <summary>The signed-in person (PersonService).</summary>
public interface IAuthPerson
{
    User? User { get; }
    CredentialsTokenBase? UserCredentials { get; }
    PersonSettings PersonSettings { get; }
    bool IsPersonLoaded { get; }
    bool IsPersonLogin { get; }
    void SetUser(User user, CredentialsTokenBase? userCredentials);
    void ClearUser();
}

/// <summary>Permissions of the signed-in person.</summary>
public class PersonSettings
{
    public bool PermissionMktPaperSelect { get; set; }
}

/// <summary>Values kept in Preferences (secure = false) or SecureStorage (secure = true), as JSON.</summary>
public interface ICustomPreferences
{
    ValueTask<T> GetItemAsync<T>(string key, bool secure);
    Task SetItemAsync<T>(string key, T value, bool secure, CancellationToken ct = default);
    Task RemoveItemAsync(string key, bool secure);
}

/// <summary>Sign-in against the cloud and the local DB, and the tokens kept for it (LocalAuthService).</summary>
public interface ILocalAuthService
{
    IApiConfigBaseProvider ConfigDeviceAuth { get; }
    bool IsActiveConfigDeviceAuth { get; }
    Task<ApiResponseBase> IsValidUrlAsync(string appIdent, CancellationToken token = default);
    Task<User> LoadUserFromDB(string guid, bool loadFromServer, CancellationToken token = default);
    Task<LoginUserCredentials> LoginUser(string email, string password, bool loadFromServer, string appIdent, string? deviceId = null, CancellationToken token = default);
    Task<LoginUserCredentials> LoginUserPin(string pin, string accessToken, bool loadFromServer, string appIdent, string? deviceId = null, CancellationToken token = default);
    Task<bool> RegisterDevice(string accessToken, string deviceId, string appIdent, string? deviceName = null, string? guidDB = null, CancellationToken token = default);
    ValueTask<CredentialsTokenBase> GetCredentialsFromPreferences(string userGuid);
    ValueTask<bool> RemoveCredentialsFromPreferences(string userGuid);
    ValueTask<bool> SetCredentialsToPreferences(string userGuid, CredentialsTokenBase userCredentials);
    Task<bool> SetUserByLoginUserCredentials(IAuthPerson personService, LoginUserCredentials loginUserCredentials, bool saveUserToDB = false, CancellationToken token = default);
    Task<bool> SetUserByUserCredentials(IAuthPerson personService, CredentialsTokenBase? userCredentials = null, CancellationToken token = default);
    Task LogOutUser(IAuthPerson personService);
    Task<CredentialsTokenBase> RefreshAccessToken(string accessToken, string deviceId, string appIdent, CancellationToken token = default);
    Task<CredentialsTokenBase> RefreshAccessToken(string accessToken, string deviceId, string appIdent, string storedUnderGuid, CancellationToken token = default);
    Task<EnsureCredentialsResult> EnsureDeviceAuthAsync(string appIdent, string deviceId, string subjectId, CancellationToken token = default);
}

/// <summary>Backup to the cloud, Google Drive or a folder, and restore from them (BackupDataService).</summary>
public interface IBackupDataService
{
    Task<BackupRestorePreview?> GetCloudApiRestorePreviewAsync(string backupId, CancellationToken ct);
    Task<BackupUploadResponseDto?> BackupToCloudAsync(IProgress<ProgressInfo>? progress, CancellationToken ct);
    Task BackupToLocalAsync(string destFolderPath, int keepCount, IProgress<ProgressInfo>? progress, CancellationToken ct);
    Task BackupToGoogleDriveAsync(int keepCount, IProgress<ProgressInfo>? progress, CancellationToken ct);
    Task<IReadOnlyList<GoogleDriveFileDto>> ListGoogleDriveBackupsAsync(int takeCount, int skipCount = 0, string? filterAppIdent = null, string? filterDeviceId = null, string? filterDeviceName = null, CancellationToken ct = default);
    Task RestoreFromGoogleDriveAsync(string fileId, IProgress<ProgressInfo>? progress, CancellationToken ct);
    Task RestoreFromCloudAsync(string backupId, IProgress<ProgressInfo>? progress, CancellationToken ct);
    Task RestoreFromZipAsync(string zipFilePath, IProgress<ProgressInfo>? progress, CancellationToken ct);
    Task<IReadOnlyList<BackupMetadataDto>> ListCloudApiBackupsAsync(int take, int skip, string? filterDeviceId = null, string? filterDeviceName = null, CancellationToken ct = default);
}

/// <summary>What a restore of one backup would meet: its metadata and the issues found in it.</summary>
public class BackupRestorePreview
{
    public BackupUploadMetadataDto Metadata { get; init; } = null!;
    public List<BackupRestoreIssue> Issues { get; init; } = new();
}

public class BackupRestoreIssue
{
    public BackupRestoreIssueSeverity Severity { get; init; }
    public string Code { get; init; } = string.Empty;
    public string Message { get; init; } = string.Empty;
}

/// <summary>An error blocks the restore; a warning is only shown.</summary>
public enum BackupRestoreIssueSeverity
{
    Error,
    Warning,
}

/// <summary>Local DB access for the sign-in (AuthDataProvider).</summary>
public interface IAuthDataProvider
{
    bool ExistLocalDatabase();
    Task<User?> GetUserFromLocal(string guid, CancellationToken token = default);
    Task<User?> LoginUserFromLocal(string email, string password, CancellationToken token = default);
    Task<User?> LoginUserPinFromLocal(string pin, CancellationToken token = default);
    Task<bool> SaveUserToLocal(User user, CancellationToken token = default);
    Task<bool> UpdateDeviceSettingsToLocal(DeviceItem device, CancellationToken token = default);
}

/// <summary>Build constants from the assembly metadata (BuildInfoProps).</summary>
public interface IBuildInfoProps
{
    int DatabaseVersion { get; }
    int AppVersion { get; }
    string AppBaseVersion { get; }
}

public interface IAnalyticsService
{
    void LogEvent(string eventId, string action, string message);
    void LogEvent(string eventId);
    void LogEvent(string eventId, IDictionary<string, string>? parameters);
}

/// <summary>The system id of this device (WindowsDeviceIdService); null when it cannot be read.</summary>
public interface IDeviceIdService
{
    string? GetDeviceId();
}
