namespace Wrap.Maui.Data;

/// <summary>A row that keeps an object as JSON in its Data column.</summary>
internal interface IDataJsonOwner
{
    /// <summary>Writes the object into Data before the row is saved.</summary>
    void SetDataToJson();
}

internal interface IDataJsonOwner<T> : IDataJsonOwner
{
    string? Data { get; set; }

    T? DataValue { get; }
}

/// <summary>A row whose primary key the DB generates.</summary>
internal interface IDBHasGeneratedPrimaryKey
{
    /// <summary>True while the row has no key yet (insert, not update).</summary>
    bool IsNewRecord();
}

/// <summary>A progress report of a long job: a step of a total, and its text.</summary>
public class ProgressInfo
{
    public int Step { get; init; }

    public int Total { get; init; }

    public string Message { get; init; } = string.Empty;

    public override string ToString() => Total > 0 ? $"{Step}/{Total} {Message}" : Message;
}

public static class ProgressInfoExtensions
{
    /// <summary>Reports step <paramref name="step"/> of <paramref name="total"/>; nothing when there is no receiver.</summary>
    public static void ReportStep(this IProgress<ProgressInfo>? progress, int step, int total, string message) =>
        progress?.Report(new ProgressInfo { Step = step, Total = total, Message = message });

    /// <summary>Reports a text; nothing when there is no receiver.</summary>
    public static void Report(this IProgress<ProgressInfo>? progress, string message) =>
        progress?.Report(new ProgressInfo { Message = message });
}
