// Stand-in for the maker's cloud and Google Drive: archives kept in a folder, each {id}.zip beside {id}.json
// (id, file name, creation time and the uploader's metadata with the SHA-256 and size the server measured).
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CloudServer;

public static class ArchiveFolder
{
    /// <summary>Stores the form's "file" with its "metadata" in the folder; returns the record written.</summary>
    public static async Task<JsonObject> SaveAsync(string folder, IFormCollection form)
    {
        var file = form.Files["file"] ?? throw new BadHttpRequestException("No file");
        var meta = JsonNode.Parse(form["metadata"].ToString() is { Length: > 0 } m ? m : "{}")!.AsObject();
        var id = Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(folder);
        var zipPath = Path.Combine(folder, id + ".zip");
        await using (var target = File.Create(zipPath))
            await file.CopyToAsync(target);
        await using (var read = File.OpenRead(zipPath))
            meta["sha256"] = Convert.ToHexString(await SHA256.HashDataAsync(read)).ToLowerInvariant();
        meta["sizeBytes"] = file.Length;
        var record = new JsonObject { ["id"] = id, ["fileName"] = file.FileName, ["createdAt"] = DateTime.UtcNow, ["metadata"] = meta };
        await File.WriteAllTextAsync(Path.Combine(folder, id + ".json"), record.ToJsonString(CloudState.Json));
        return record;
    }

    /// <summary>The records under root (and its subfolders), newest first.</summary>
    public static IEnumerable<JsonObject> List(string root) => !Directory.Exists(root)
        ? Enumerable.Empty<JsonObject>()
        : Directory.EnumerateFiles(root, "*.json", SearchOption.AllDirectories)
            .Select(p => JsonNode.Parse(File.ReadAllText(p))!.AsObject())
            .OrderByDescending(r => (DateTime)r["createdAt"]!);

    /// <summary>The path of archive id under root (without extension), or null.</summary>
    public static string? Find(string root, string id)
    {
        if (!Directory.Exists(root) || id.Length == 0 || id.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || id.Contains("..")) return null;
        var json = Directory.EnumerateFiles(root, id + ".json", SearchOption.AllDirectories).FirstOrDefault();
        return json is null ? null : json[..^5];
    }

    public static string Meta(JsonObject record, string name) => record["metadata"]?[name]?.ToString() ?? "";

    public static bool Matches(string? filter, string value) => string.IsNullOrEmpty(filter) || string.Equals(filter, value, StringComparison.OrdinalIgnoreCase);

    public static IResult Metadata(string? path) => path is null ? Results.NotFound() : Results.Text(JsonNode.Parse(File.ReadAllText(path + ".json"))!["metadata"]!.ToJsonString(), "application/json");

    public static IResult Content(string? path) => path is null ? Results.NotFound() : Results.File(path + ".zip", "application/zip");

    public static string SizeInfo(long bytes) => bytes >= 1 << 20 ? $"{bytes / 1048576.0:0.0} MB" : $"{bytes / 1024.0:0.0} kB";
}
