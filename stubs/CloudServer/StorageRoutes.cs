// Stand-in for the maker's cloud and for Google: the backup store (/backups, device token), Google Drive (/drive,
// a folder per account) with its OAuth (/oauth), and the update and licence feed (/update, /licenses).
using System.Text.RegularExpressions;

namespace CloudServer;

public static class StorageRoutes
{
    public record FolderBody(string? Name);

    public static void Map(WebApplication app, CloudState state)
    {
        // --- Backup store: a folder per store under backups/ ---
        string Backups(string appIdent) => Path.Combine(state.DataDir, "backups", appIdent);

        app.MapPost("/backups", async (HttpRequest request) =>
        {
            if (state.Caller(request, "device") is not { } t) return Results.Unauthorized();
            var record = await ArchiveFolder.SaveAsync(Backups(t.AppIdent), await request.ReadFormAsync());
            return Results.Ok(new { id = record["id"]!.ToString(), createdAt = record["createdAt"] });
        });

        app.MapGet("/backups", (HttpRequest request, string? deviceName, string? deviceId, int? take, int? skip) =>
        {
            if (state.Caller(request, "device") is not { } t) return Results.Unauthorized();
            return Results.Ok(ArchiveFolder.List(Backups(t.AppIdent))
                .Where(r => ArchiveFolder.Matches(deviceId, ArchiveFolder.Meta(r, "deviceId")) && ArchiveFolder.Matches(deviceName, ArchiveFolder.Meta(r, "name")))
                .Skip(skip ?? 0).Take(take ?? 50)
                .Select(r => new
                {
                    id = r["id"]!.ToString(),
                    name = ArchiveFolder.Meta(r, "name"),
                    createdAt = r["createdAt"],
                    deviceId = ArchiveFolder.Meta(r, "deviceId"),
                    sizeInfo = ArchiveFolder.SizeInfo(long.Parse(ArchiveFolder.Meta(r, "sizeBytes"))),
                }));
        });

        app.MapGet("/backups/{id}", (string id, HttpRequest request) => state.Caller(request, "device") is { } t
            ? ArchiveFolder.Metadata(ArchiveFolder.Find(Backups(t.AppIdent), id)) : Results.Unauthorized());

        app.MapGet("/backups/{id}/file", (string id, HttpRequest request) => state.Caller(request, "device") is { } t
            ? ArchiveFolder.Content(ArchiveFolder.Find(Backups(t.AppIdent), id)) : Results.Unauthorized());

        // --- Google OAuth: authorize answers at once for the account in login_hint ("default" without one) ---
        app.MapGet("/oauth/authorize", (string redirect_uri, string? login_hint, HttpRequest request) =>
        {
            // client_id, response_type and scope are never read here, while Google's authorize
            // endpoint turns away a request that lacks a registered client_id.
            var account = string.IsNullOrWhiteSpace(login_hint) ? "default" : login_hint;
            var code = state.NewToken("code", "google", account, "", TimeSpan.FromMinutes(5));
            var separator = redirect_uri.Contains('?') ? "&" : "?";
            return Results.Redirect($"{redirect_uri}{separator}code={code}&state={Uri.EscapeDataString(request.Query["state"].ToString())}");
        });

        // Neither client_id nor client_secret nor redirect_uri is checked, while Google's token
        // endpoint refuses a request without valid client credentials. A refresh grant here also
        // sends back the same refresh token, where Google's answer to a refresh normally has no
        // refresh_token.
        app.MapPost("/oauth/token", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            var old = form["grant_type"] == "authorization_code" ? state.Find(form["code"], "code", "google")
                : form["grant_type"] == "refresh_token" ? state.Find(form["refresh_token"], "refresh", "google") : null;
            if (old is null) return Results.BadRequest(new { error = "invalid_grant" });
            if (old.Kind == "code") state.Revoke(old.Token);
            return Results.Ok(new
            {
                access_token = state.NewToken("access", "google", old.Guid, "", TimeSpan.FromHours(1)),
                refresh_token = old.Kind == "refresh" ? old.Token : state.NewToken("refresh", "google", old.Guid, "", TimeSpan.FromDays(365)),
                expires_in = 3600,
                token_type = "Bearer",
            });
        });

        // --- Google Drive: drive/{account}/{folder}/ ---
        string? Account(HttpRequest request) => state.Caller(request, "google") is { } t ? Path.Combine(state.DataDir, "drive", Safe(t.Guid)) : null;

        // The folder's id is its cleaned name, so a second folder made with a name already used
        // gives back the same folder. Google Drive gives each new folder its own generated id and
        // keeps two folders of one name apart.
        app.MapPost("/drive/folders", (FolderBody body, HttpRequest request) =>
        {
            if (Account(request) is not { } root) return Results.Unauthorized();
            var id = Safe(body.Name ?? "");
            Directory.CreateDirectory(Path.Combine(root, id));
            return Results.Ok(new { id, name = body.Name });
        });

        app.MapPost("/drive/folders/{folder}/files", async (string folder, HttpRequest request) =>
        {
            if (Account(request) is not { } root) return Results.Unauthorized();
            var r = await ArchiveFolder.SaveAsync(Path.Combine(root, Safe(folder)), await request.ReadFormAsync());
            return Results.Ok(DriveFile(r));
        });

        app.MapGet("/drive/folders/{folder}/files", (string folder, HttpRequest request, string? deviceName, string? deviceId, string? appIdent, int? take, int? skip) =>
        {
            if (Account(request) is not { } root) return Results.Unauthorized();
            return Results.Ok(ArchiveFolder.List(Path.Combine(root, Safe(folder)))
                .Where(r => ArchiveFolder.Matches(deviceId, ArchiveFolder.Meta(r, "deviceId")) && ArchiveFolder.Matches(deviceName, ArchiveFolder.Meta(r, "name"))
                    && ArchiveFolder.Matches(appIdent, ArchiveFolder.Meta(r, "appIdent")))
                .Skip(skip ?? 0).Take(take ?? 50).Select(DriveFile));
        });

        app.MapGet("/drive/files/{id}", (string id, HttpRequest request) =>
            Account(request) is { } root ? ArchiveFolder.Metadata(ArchiveFolder.Find(root, id)) : Results.Unauthorized());

        app.MapGet("/drive/files/{id}/content", (string id, HttpRequest request) =>
            Account(request) is { } root ? ArchiveFolder.Content(ArchiveFolder.Find(root, id)) : Results.Unauthorized());

        app.MapDelete("/drive/files/{id}", (string id, HttpRequest request) =>
        {
            if (Account(request) is not { } root) return Results.Unauthorized();
            if (ArchiveFolder.Find(root, id) is not { } path) return Results.NotFound();
            File.Delete(path + ".zip");
            File.Delete(path + ".json");
            return Results.Ok();
        });

        // --- Update and licence feed: the newest package in updates/ (by the version in its file name); no licences ---
        var updates = Path.Combine(state.DataDir, "updates");

        app.MapGet("/update", (HttpRequest request) =>
        {
            var latest = (Directory.Exists(updates) ? Directory.GetFiles(updates) : Array.Empty<string>())
                .Select(p => (file: Path.GetFileName(p), match: Regex.Match(Path.GetFileName(p), @"\d+\.\d+\.\d+(\.\d+)?")))
                .Where(x => x.match.Success)
                .OrderByDescending(x => Version.Parse(x.match.Value)).FirstOrDefault();
            return latest.file is null ? Results.NoContent() : Results.Ok(new
            {
                version = latest.match.Value,
                downloadUrl = $"{request.Scheme}://{request.Host}/update/files/{Uri.EscapeDataString(latest.file)}",
            });
        });

        app.MapGet("/update/files/{name}", (string name) => File.Exists(Path.Combine(updates, Safe(name)))
            ? Results.File(Path.Combine(updates, Safe(name)), "application/octet-stream", name) : Results.NotFound());

        app.MapGet("/licenses", () => Results.Ok(Array.Empty<object>()));
    }

    private static object DriveFile(System.Text.Json.Nodes.JsonObject r) => new
    {
        id = r["id"]!.ToString(),
        name = r["fileName"]?.ToString(),
        createdAt = r["createdAt"],
        deviceId = ArchiveFolder.Meta(r, "deviceId"),
        appIdent = ArchiveFolder.Meta(r, "appIdent"),
        sizeBytes = long.Parse(ArchiveFolder.Meta(r, "sizeBytes")),
    };

    /// <summary>A name usable as one folder or file name.</summary>
    private static string Safe(string name) => string.Concat(name.Split(Path.GetInvalidFileNameChars())).Replace("..", "_") is { Length: > 0 } s ? s : "_";
}
