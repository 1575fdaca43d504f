namespace Artemis.Shared.Data;

/// <summary>
/// A user of a store, as the cloud returns it and as the local DB keeps it. The password and the
/// PIN are kept only as salted hashes (local sign-in).
/// </summary>
public class User
{
    public string Guid { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public string Email { get; set; } = string.Empty;

    /// <summary>Login name for the local sign-in (lower case).</summary>
    public string Login { get; set; } = string.Empty;

    public bool Active { get; set; }

    public string? PasswordHash { get; set; }

    public string? PinHash { get; set; }
}
