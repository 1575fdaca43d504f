/*
 * Provides shared send helpers for the Artemis cloud clients. Request builds a message with an
 * optional bearer token and JSON body. SendAsync or DownloadAsync sends that message once and then
 * disposes it. UploadContent builds the multipart body for backup uploads. The single JsonOptions
 * instance keeps request and answer bodies on the same web defaults: camelCase names and
 * case-insensitive reading.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Artemis.Shared.Api;

namespace Artemis.Shared;

/// <summary>Sends the cloud API's requests and turns each answer into an <see cref="ApiResult{T}"/>.</summary>
public static class ArtemisHttpClient
{
    public static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public static HttpRequestMessage Request(HttpMethod method, string baseUrl, string path, string? bearer = null, object? body = null)
    {
        var request = new HttpRequestMessage(method, baseUrl.TrimEnd('/') + path);
        if (!string.IsNullOrEmpty(bearer)) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        // Serialized by its runtime type, so anonymous objects keep all their properties.
        if (body is not null) request.Content = JsonContent.Create(body, body.GetType(), options: JsonOptions);
        return request;
    }

    /// <summary>Sends the request; a server that cannot be reached (or times out) gives IsOffline, a non-success status gives Error.Code.</summary>
    public static async Task<ApiResult<T>> SendAsync<T>(HttpClient http, HttpRequestMessage request, CancellationToken ct)
    {
        try
        {
            using var response = await http.SendAsync(request, ct).ConfigureAwait(false);
            // Message holds the raw answer body, so Code is the only structured part of an error.
            if (!response.IsSuccessStatusCode)
                return new ApiResult<T> { Error = new ApiError { Code = (int)response.StatusCode, Message = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false) } };
            // A body declared empty gives default without parsing. An unknown length (null
            // ContentLength) is still parsed as JSON.
            var value = response.Content.Headers.ContentLength == 0 ? default : await response.Content.ReadFromJsonAsync<T>(JsonOptions, ct).ConfigureAwait(false);
            return new ApiResult<T> { Response = value };
        }
        catch (Exception ex) when (ex is HttpRequestException { StatusCode: null } || (ex is TaskCanceledException && !ct.IsCancellationRequested))
        {
            // A HttpRequestException without a status is a connection failure, and a cancellation
            // that ct did not request is the HttpClient timeout. Both count as offline with Code 0
            // and Error set, so IsOk is false. A cancellation through ct and other exceptions,
            // such as a JSON parse error, propagate.
            return new ApiResult<T> { IsOffline = true, Error = new ApiError { Message = ex.Message } };
        }
        finally
        {
            // The request, and with it any content or upload stream, is disposed whatever the
            // outcome, so a message can be sent only once.
            request.Dispose();
        }
    }

    /// <summary>Writes the answer's body to destPath; false for any failure.</summary>
    public static async Task<bool> DownloadAsync(HttpClient http, HttpRequestMessage request, string destPath, CancellationToken ct)
    {
        try
        {
            // ResponseHeadersRead lets the body stream straight into the file instead of being
            // buffered in memory first.
            using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            // A failed status returns before any directory or file is created.
            if (!response.IsSuccessStatusCode) return false;
            // GetFullPath makes a bare file name resolve against the current directory, so
            // GetDirectoryName does not return an empty string.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destPath))!);
            // File.Create overwrites any existing file at destPath.
            await using var file = File.Create(destPath);
            await response.Content.CopyToAsync(file, ct).ConfigureAwait(false);
            return true;
        }
        catch (HttpRequestException)
        {
            return false;
        }
        finally
        {
            request.Dispose();
        }
    }

    /// <summary>A multipart body with the metadata as JSON ("metadata") and the archive ("file").</summary>
    public static MultipartFormDataContent UploadContent(object metadata, Stream zip, string fileName)
    {
        var content = new MultipartFormDataContent
        {
            { JsonContent.Create(metadata, metadata.GetType(), options: JsonOptions), "metadata" },
        };
        var file = new StreamContent(zip);
        // The archive part is labeled application/zip, and fileName becomes its
        // content-disposition file name.
        file.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
        content.Add(file, "file", fileName);
        return content;
    }
}
