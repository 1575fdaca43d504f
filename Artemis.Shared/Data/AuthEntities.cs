namespace Artemis.Shared.Data;

/// <summary>A user of a store as the sign-in server and the local DB know it.</summary>
public class User
{
    public string Guid { get; set; }
    public string Name { get; set; }
    public string Email { get; set; }
    public bool Active { get; set; }
}

/// <summary>An access token with its refresh token and expiry (unix seconds), issued for one user or device (Guid).</summary>
public class CredentialsTokenBase
{
    public string AccessToken { get; set; }
    public string RefreshToken { get; set; }
    public int TokenExpiration { get; set; }
    public string AppIdent { get; set; }
    public string Guid { get; set; }

    public DateTime TokenExpirationLocalDateTime => DateTimeOffset.FromUnixTimeSeconds(TokenExpiration).LocalDateTime;

    public bool IsValidToken() => !string.IsNullOrEmpty(AccessToken) && TokenExpirationLocalDateTime > DateTime.Now;

    /// <summary>A token is renewed once less than 15 days of it remain.</summary>
    public bool NeedsRefreshToken() => TokenExpirationLocalDateTime < DateTime.Now.AddDays(15);
}

/// <summary>The device record the server returns on registration (stored in preferences key "device").</summary>
public class DeviceItem
{
}

public class LoginUserCredentials
{
    public User User { get; set; }
    public CredentialsTokenBase UserCredentials { get; set; }
    public bool IsOffline { get; set; }
}
