namespace Artemis.Shared.Data;

/// <summary>
/// An access token with its refresh token and expiry (unix seconds), issued for one store
/// (AppIdent) to one subject (Guid: a user's guid or the device id).
/// </summary>
public class CredentialsTokenBase
{
    /// <summary>How long before its expiry a token is refreshed.</summary>
    public static readonly TimeSpan RefreshBefore = TimeSpan.FromDays(1);

    public string? AccessToken { get; set; }

    public string? RefreshToken { get; set; }

    /// <summary>Expiry as unix time in seconds.</summary>
    public int TokenExpiration { get; set; }

    public string? AppIdent { get; set; }

    public string? Guid { get; set; }

    public DateTime TokenExpirationLocalDateTime => DateTimeOffset.FromUnixTimeSeconds(TokenExpiration).LocalDateTime;

    /// <summary>True while there is a token and it has not expired.</summary>
    public bool IsValidToken() =>
        !string.IsNullOrEmpty(AccessToken) && DateTimeOffset.UtcNow.ToUnixTimeSeconds() < TokenExpiration;

    /// <summary>True when there is a token that expires within <see cref="RefreshBefore"/> (or already has).</summary>
    public bool NeedsRefreshToken() =>
        !string.IsNullOrEmpty(AccessToken)
        && DateTimeOffset.UtcNow.Add(RefreshBefore).ToUnixTimeSeconds() >= TokenExpiration;
}
