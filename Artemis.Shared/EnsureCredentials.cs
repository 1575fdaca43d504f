/*
 * Carries the outcome of a device-credentials check together with the status that says how it
 * ended. IsSuccess accepts only AlreadyValid and Refreshed, so credentials returned with any other
 * status still count as a failure.
 */
using Artemis.Shared.Data;

namespace Artemis.Shared;

public enum EnsureCredentialsStatus
{
    TokenMissing,
    AppIdentMismatch,
    AlreadyValid,
    Refreshed,
    RefreshFailed,
    Expired,
    Exception,
}

/// <summary>What a device-credentials check found: the credentials, how they were got, and any error.</summary>
public class EnsureCredentialsResult
{
    public EnsureCredentialsResult(CredentialsTokenBase? credentials, EnsureCredentialsStatus status, Exception? ex = null)
    {
        Credentials = credentials;
        Status = status;
        Exception = ex;
    }

    public CredentialsTokenBase? Credentials { get; }
    public EnsureCredentialsStatus Status { get; }
    public Exception? Exception { get; }
    public bool IsSuccess => Status is EnsureCredentialsStatus.AlreadyValid or EnsureCredentialsStatus.Refreshed;
}
