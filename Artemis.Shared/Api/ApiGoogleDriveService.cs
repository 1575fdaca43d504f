/*
 * Manages backup archives in the connected account's Drive through the cloud API's /drive routes.
 * The folder id that EnsureBackupFolderAsync returns is what the upload, listing and cleanup calls
 * take. Every request fetches a token from the token provider before it is built, so a renewal
 * between calls is picked up. Failures collapse into null, an empty list or a false flag rather
 * than an ApiResult, so callers cannot tell an unreachable server from a refused call.
 */
using Artemis.Shared.Data;
using static Artemis.Shared.ArtemisHttpClient;

namespace Artemis.Shared.Api;

/// <summary>Google Drive client for the backup folder; calls carry the connected account's OAuth token.</summary>
public class ApiGoogleDriveService : IApiGoogleDriveService
{
    private const string BackupFolderName = "backup";

    private readonly HttpClient _http;
    private readonly IApiConfigBaseProvider _config;
    private readonly IGoogleOAuthTokenProvider _tokens;

    public ApiGoogleDriveService(HttpClient http, IApiConfigBaseProvider config, IGoogleOAuthTokenProvider tokens)
    {
        _http = http;
        _config = config;
        _tokens = tokens;
    }

    /// <summary>
    /// Prefixes every path with "/drive". When the provider returns null, Request adds no
    /// Authorization header.
    /// </summary>
    private async Task<HttpRequestMessage> Req(HttpMethod method, string path, CancellationToken ct)
        => Request(method, _config.ApiBaseUrl, "/drive" + path, await _tokens.GetAccessTokenAsync(ct).ConfigureAwait(false));

    public async Task<string?> EnsureBackupFolderAsync(CancellationToken ct = default)
    {
        var request = await Req(HttpMethod.Post, "/folders", ct).ConfigureAwait(false);
        // Serialized with the shared web JSON options, so the body is {"name":"backup"}.
        request.Content = System.Net.Http.Json.JsonContent.Create(new { name = BackupFolderName }, options: JsonOptions);
        // Null when the call fails, when the server is offline, or when the answer has no body.
        return (await SendAsync<GoogleDriveFileDto>(_http, request, ct).ConfigureAwait(false)).Response?.Id;
    }

    public async Task<GoogleDriveFileDto?> UploadBackupAsync(string folderId, string zipPath, string fileName, BackupUploadMetadataDto meta, CancellationToken ct = default)
    {
        // The file stays open until the method returns, which is after SendAsync has streamed it.
        await using var zip = File.OpenRead(zipPath);
        var request = await Req(HttpMethod.Post, $"/folders/{Uri.EscapeDataString(folderId)}/files", ct).ConfigureAwait(false);
        request.Content = UploadContent(meta, zip, fileName);
        return (await SendAsync<GoogleDriveFileDto>(_http, request, ct).ConfigureAwait(false)).Response;
    }

    /// <summary>Keeps the newest keepCount archives of this device and store, deletes the older ones.</summary>
    public async Task CleanupBackupsAsync(string folderId, string deviceId, string appIdent, int keepCount, CancellationToken ct = default)
    {
        // int.MaxValue as take asks for the whole list in one page. A failed listing gives an
        // empty list, so nothing is deleted.
        var all = await GetBackupsAsync(folderId, null, deviceId, appIdent, int.MaxValue, 0, ct).ConfigureAwait(false);
        // Orders newest first and deletes everything past keepCount, e.g. five archives with
        // keepCount 3 lose the two oldest. A keepCount of zero or less deletes every listed
        // archive. Each delete's result is discarded, so a failed delete does not stop the loop.
        foreach (var old in all.OrderByDescending(f => f.CreatedAt).Skip(keepCount))
            await SendAsync<object>(_http, await Req(HttpMethod.Delete, "/files/" + Uri.EscapeDataString(old.Id), ct).ConfigureAwait(false), ct).ConfigureAwait(false);
    }

    public async Task<List<GoogleDriveFileDto>> GetBackupsAsync(string folderId, string? deviceName, string? deviceId, string? appIdent, int take, int skip, CancellationToken ct = default)
    {
        var request = await Req(HttpMethod.Get, $"/folders/{Uri.EscapeDataString(folderId)}/files?deviceName={Uri.EscapeDataString(deviceName ?? "")}" +
            $"&deviceId={Uri.EscapeDataString(deviceId ?? "")}&appIdent={Uri.EscapeDataString(appIdent ?? "")}&take={take}&skip={skip}", ct).ConfigureAwait(false);
        // Error and offline answers both fall back to an empty list, which looks the same as an
        // empty folder.
        return (await SendAsync<List<GoogleDriveFileDto>>(_http, request, ct).ConfigureAwait(false)).Response ?? new List<GoogleDriveFileDto>();
    }

    /// <summary>Fetches the metadata kept with the file, then the file into destPath.</summary>
    public async Task<(bool ok, BackupUploadMetadataDto? meta)> DownloadFileAsync(string fileId, string destPath, CancellationToken ct = default)
    {
        // Each of the two requests gets its own freshly fetched token, because SendAsync disposes
        // a request after one use.
        var meta = await SendAsync<BackupUploadMetadataDto>(_http, await Req(HttpMethod.Get, "/files/" + Uri.EscapeDataString(fileId), ct).ConfigureAwait(false), ct).ConfigureAwait(false);
        // A failed metadata call returns before destPath is created or written.
        if (!meta.IsOk()) return (false, null);
        var ok = await DownloadAsync(_http, await Req(HttpMethod.Get, $"/files/{Uri.EscapeDataString(fileId)}/content", ct).ConfigureAwait(false), destPath, ct).ConfigureAwait(false);
        return (ok, meta.Response);
    }
}
