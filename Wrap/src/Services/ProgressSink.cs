using System.Collections.Concurrent;
using Wrap.Maui.Data;

namespace Wrap.Services;

/// <summary>
/// The progress receivers of the screens, by id: a job finds its receiver through the
/// "progress_id" of its job data.
/// </summary>
public class ProgressSink
{
    private readonly ConcurrentDictionary<Guid, IProgress<ProgressInfo>> _receivers = new();

    public void Register(Progress<ProgressInfo> progress, Guid id) => _receivers[id] = progress;

    public IProgress<ProgressInfo>? Get(string? id) =>
        Guid.TryParse(id, out var guid) && _receivers.TryGetValue(guid, out var progress) ? progress : null;
}
