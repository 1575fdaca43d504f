/*
 * Reaches the cloud backup store through the shared ArtemisHttpClient helpers. Every request is
 * built with Req, so the base URL and the device access token are read from the configuration at
 * send time. Download chains two calls: the metadata request gates the file transfer, which
 * streams the archive to disk.
 */
using Artemis.Shared.Data;
using static Artemis.Shared.ArtemisHttpClient;

namespace Artemis.Shared.Api;

/// <summary>Cloud backup store client; every call carries the device token.</summary>
public class ApiBackupService : IApiBackupService
{
    private readonly HttpClient _http;
    private readonly IApiConfigBaseProvider _config;

    public ApiBackupService(HttpClient http, IApiConfigBaseProvider config)
    {
        _http = http;
        _config = config;
    }

    /// <summary>
    /// An empty or null AccessToken gives a request without an Authorization header.
    /// </summary>
    private HttpRequestMessage Req(HttpMethod method, string path) => Request(method, _config.ApiBaseUrl, path, _config.AccessToken);

    public Task<ApiResult<BackupUploadMetadataDto>> GetBackupMetadataAsync(string backupId, CancellationToken ct = default)
        => SendAsync<BackupUploadMetadataDto>(_http, Req(HttpMethod.Get, "/backups/" + Uri.EscapeDataString(backupId)), ct);

    /// <summary>
    /// SendAsync disposes the request, which disposes the multipart content and the zip stream
    /// inside it, so the caller cannot reuse the stream after this call.
    /// </summary>
    public Task<ApiResult<BackupUploadResponseDto>> UploadBackupAsync(BackupUploadMetadataDto meta, Stream zip, string fileName, CancellationToken ct = default)
    {
        var request = Req(HttpMethod.Post, "/backups");
        request.Content = UploadContent(meta, zip, fileName);
        return SendAsync<BackupUploadResponseDto>(_http, request, ct);
    }

    /// <summary>Fetches the metadata, then the archive into destPath.</summary>
    public async Task<(bool ok, BackupUploadMetadataDto? meta)> DownloadBackupAsync(string backupId, string destPath, CancellationToken ct = default)
    {
        var meta = await GetBackupMetadataAsync(backupId, ct).ConfigureAwait(false);
        // A failed metadata call returns here without touching destPath. A failed file transfer
        // still returns the metadata, with ok false.
        if (!meta.IsOk()) return (false, null);
        var ok = await DownloadAsync(_http, Req(HttpMethod.Get, "/backups/" + Uri.EscapeDataString(backupId) + "/file"), destPath, ct).ConfigureAwait(false);
        return (ok, meta.Response);
    }

    /// <summary>
    /// Null filters become empty query values, e.g. both filters null, take 20 and skip 40 give
    /// "?deviceName=&amp;deviceId=&amp;take=20&amp;skip=40".
    /// </summary>
    public Task<ApiResult<List<BackupMetadataDto>>> GetBackupsAsync(string? deviceName, string? deviceId, int take, int skip, CancellationToken ct = default)
        => SendAsync<List<BackupMetadataDto>>(_http, Req(HttpMethod.Get,
            $"/backups?deviceName={Uri.EscapeDataString(deviceName ?? "")}&deviceId={Uri.EscapeDataString(deviceId ?? "")}&take={take}&skip={skip}"), ct);
}
