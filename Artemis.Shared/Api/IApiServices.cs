using Artemis.Shared.Data;

namespace Artemis.Shared.Api;

/// <summary>The device's identity and credentials for the cloud, and where the cloud is.</summary>
public interface IApiConfigBaseProvider
{
    string DeviceId { get; }
    string? AppIdent { get; }
    CredentialsTokenBase? Credentials { get; }
    string? AccessToken { get; }
    /// <summary>Base URL of the cloud API (sign-in, backups, Drive).</summary>
    string ApiBaseUrl { get; }
    void UpdateCredentials(CredentialsTokenBase credentials);
    void ClearCredentials();
}

/// <summary>Sign-in, tokens and device registration.</summary>
public interface IApiAuthService
{
    Task<ApiResponseBase> IsValidUrlAsync(string appIdent, CancellationToken ct = default);
    Task<ApiResult<LoginUserCredentials>> LoginUserAsync(string email, string password, ApiLoginGrantTypes grantType, string appIdent, string deviceId, CancellationToken ct = default);
    Task<ApiResult<LoginUserCredentials>> LoginUserPinAsync(string pin, string deviceAccessToken, string appIdent, string deviceId, CancellationToken ct = default);
    Task<ApiResult<RegisterDeviceResponse>> RegisterDeviceAsync(string userAccessToken, string deviceId, string appIdent, string deviceName, CancellationToken ct = default);
    Task<ApiResult<CredentialsTokenBase>> RefreshAccessTokenAsync(string token, string deviceId, string appIdent, CancellationToken ct = default);
    Task<ApiResult<ValidateAccessTokenResponse>> ValidateAccessTokenAsync(string token, string deviceId, string appIdent, CancellationToken ct = default);
}

/// <summary>The cloud backup store; calls are made with the device token.</summary>
public interface IApiBackupService
{
    Task<ApiResult<BackupUploadMetadataDto>> GetBackupMetadataAsync(string backupId, CancellationToken ct = default);
    Task<ApiResult<BackupUploadResponseDto>> UploadBackupAsync(BackupUploadMetadataDto meta, Stream zip, string fileName, CancellationToken ct = default);
    Task<(bool ok, BackupUploadMetadataDto? meta)> DownloadBackupAsync(string backupId, string destPath, CancellationToken ct = default);
    Task<ApiResult<List<BackupMetadataDto>>> GetBackupsAsync(string? deviceName, string? deviceId, int take, int skip, CancellationToken ct = default);
}

/// <summary>Backups in the user's Google Drive (folder "backup").</summary>
public interface IApiGoogleDriveService
{
    Task<string?> EnsureBackupFolderAsync(CancellationToken ct = default);
    Task<GoogleDriveFileDto?> UploadBackupAsync(string folderId, string zipPath, string fileName, BackupUploadMetadataDto meta, CancellationToken ct = default);
    Task CleanupBackupsAsync(string folderId, string deviceId, string appIdent, int keepCount, CancellationToken ct = default);
    Task<List<GoogleDriveFileDto>> GetBackupsAsync(string folderId, string? deviceName, string? deviceId, string? appIdent, int take, int skip, CancellationToken ct = default);
    Task<(bool ok, BackupUploadMetadataDto? meta)> DownloadFileAsync(string fileId, string destPath, CancellationToken ct = default);
}

/// <summary>The Google OAuth tokens of the connected account (implemented in the app).</summary>
public interface IGoogleOAuthTokenProvider
{
    bool IsConnected { get; }
    void ClearTokens();
    /// <summary>A valid access token, renewed when needed; null when no account is connected.</summary>
    Task<string?> GetAccessTokenAsync(CancellationToken ct = default);
}
