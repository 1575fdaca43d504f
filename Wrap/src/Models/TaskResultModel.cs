using System.Diagnostics;

namespace Wrap.Models;

/// <summary>Result of a call that does not throw: the answer, and what went wrong if anything did.</summary>
public class TaskResultModel<T>
{
    public T Response { get; set; } = default!;

    public TraceEventType ErrorType { get; set; }

    public string Message { get; set; } = string.Empty;

    public int ErrorNo { get; set; }

    /// <summary>True when no error was recorded (error number 0 and no Error/Critical type), whatever the response.</summary>
    public bool IsOk() => ErrorNo == 0 && ErrorType is not (TraceEventType.Error or TraceEventType.Critical);
}
