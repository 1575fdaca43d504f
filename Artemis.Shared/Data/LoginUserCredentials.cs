namespace Artemis.Shared.Data;

/// <summary>The result of a sign-in: the user and the user's token.</summary>
public class LoginUserCredentials
{
    public User? User { get; set; }

    public CredentialsTokenBase? UserCredentials { get; set; }

    /// <summary>True when the sign-in was made against the local DB because the server was not reached.</summary>
    public bool IsOffline { get; set; }
}
