namespace Wrap.Services;

/// <summary>What an install attempt of the planned update did (AppAutoUpdateService).</summary>
public enum AutoUpdateAttemptOutcome
{
    NotSupported,
    NothingPending,
    AlreadyRunning,
    QueueBusy,
    AttemptsExceeded,
    Failed,
    Restarting,
}
