// Stand-in for the maker's cloud: its users (the users file) and what it remembers (tokens, devices) in the data folder.
using System.Security.Cryptography;
using System.Text.Json;

namespace CloudServer;

/// <summary>users.json: the stores and their users.</summary>
public sealed class UsersFile
{
    public List<StoreEntry> Stores { get; set; } = new();
}

public sealed class StoreEntry
{
    public string AppIdent { get; set; } = "";
    /// <summary>The store name typed at sign-in (the web subdomain); the app ident matches too.</summary>
    public string Name { get; set; } = "";
    public string VenueName { get; set; } = "";
    public string Legislative { get; set; } = "SK";
    public List<UserEntry> Users { get; set; } = new();
}

public sealed class UserEntry
{
    public string Guid { get; set; } = "";
    public string Name { get; set; } = "";
    public string Email { get; set; } = "";
    public string Password { get; set; } = "";
    public string Pin { get; set; } = "";
    public bool Active { get; set; } = true;
}

/// <summary>An issued token. Kind: access, refresh or code (OAuth); Subject: user, device or google.</summary>
public sealed class TokenEntry
{
    public string Token { get; set; } = "";
    public string Kind { get; set; } = "";
    public string Subject { get; set; } = "";
    public string Guid { get; set; } = "";
    public string AppIdent { get; set; } = "";
    public long Expires { get; set; }
}

public sealed class DeviceEntry
{
    public string AppIdent { get; set; } = "";
    public string DeviceId { get; set; } = "";
    public string Name { get; set; } = "";
    public Dictionary<string, string> Configurations { get; set; } = new();
    public string PhoneState { get; set; } = "";
    public string Position { get; set; } = "";
}

public sealed class CloudState
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private readonly object _lock = new();
    private readonly List<TokenEntry> _tokens;
    private readonly List<DeviceEntry> _devices;
    private readonly int _tokenDays;

    public CloudState(string dataDir, int tokenDays)
    {
        DataDir = dataDir;
        _tokenDays = tokenDays;
        _tokens = Read<List<TokenEntry>>("tokens.json") ?? new();
        _devices = Read<List<DeviceEntry>>("devices.json") ?? new();
    }

    public string DataDir { get; }

    private T? Read<T>(string name)
    {
        var path = Path.Combine(DataDir, name);
        return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), Json) : default;
    }

    private void Save()
    {
        File.WriteAllText(Path.Combine(DataDir, "tokens.json"), JsonSerializer.Serialize(_tokens, Json));
        File.WriteAllText(Path.Combine(DataDir, "devices.json"), JsonSerializer.Serialize(_devices, Json));
    }

    /// <summary>The users file is read on each look-up, so edits apply at once.</summary>
    public UsersFile Users => Read<UsersFile>("users.json") ?? new UsersFile();

    public StoreEntry? Store(string? appIdent) => Users.Stores.FirstOrDefault(s =>
        string.Equals(s.AppIdent, appIdent, StringComparison.OrdinalIgnoreCase) || string.Equals(s.Name, appIdent, StringComparison.OrdinalIgnoreCase));

    public static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    public string NewToken(string kind, string subject, string guid, string appIdent, TimeSpan life)
    {
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
        lock (_lock)
        {
            _tokens.RemoveAll(t => t.Expires < Now);
            _tokens.Add(new TokenEntry { Token = token, Kind = kind, Subject = subject, Guid = guid, AppIdent = appIdent, Expires = Now + (long)life.TotalSeconds });
            Save();
        }
        return token;
    }

    /// <summary>New access and refresh tokens in the credentials shape the app stores (expiry in unix seconds).</summary>
    public object Issue(string subject, string guid, string appIdent)
    {
        var life = TimeSpan.FromDays(_tokenDays);
        var access = NewToken("access", subject, guid, appIdent, life);
        var refresh = NewToken("refresh", subject, guid, appIdent, life * 3);
        return new { accessToken = access, refreshToken = refresh, tokenExpiration = Now + (long)life.TotalSeconds, appIdent, guid };
    }

    /// <summary>The live token of that kind, or null (unknown or expired).</summary>
    public TokenEntry? Find(string? token, string kind, string? subject = null)
    {
        lock (_lock)
            return _tokens.FirstOrDefault(t => t.Token == token && t.Kind == kind && t.Expires >= Now && (subject is null || t.Subject == subject));
    }

    public void Revoke(string token)
    {
        lock (_lock)
        {
            _tokens.RemoveAll(t => t.Token == token);
            Save();
        }
    }

    public static string? Bearer(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : null;
    }

    /// <summary>The caller's live access token of that subject (user or device), or null.</summary>
    public TokenEntry? Caller(HttpRequest request, string subject) => Find(Bearer(request), "access", subject);

    public UserEntry? User(string appIdent, Func<UserEntry, bool> match) => Store(appIdent)?.Users.FirstOrDefault(match);

    public static object UserDto(UserEntry u) => new { guid = u.Guid, name = u.Name, email = u.Email, active = u.Active };

    /// <summary>Adds or changes the device record of a store.</summary>
    public DeviceEntry Device(string appIdent, string deviceId, Action<DeviceEntry>? change = null)
    {
        lock (_lock)
        {
            var device = _devices.FirstOrDefault(d => d.AppIdent == appIdent && d.DeviceId == deviceId);
            if (device is null) _devices.Add(device = new DeviceEntry { AppIdent = appIdent, DeviceId = deviceId });
            change?.Invoke(device);
            Save();
            return device;
        }
    }

    public void Log(string line)
    {
        lock (_lock) File.AppendAllText(Path.Combine(DataDir, "events.log"), line + Environment.NewLine);
    }
}
