namespace Wrap;

public partial class BaseContentPage
{
    /// <summary>Runs the action on the main thread; a failure is logged under the tag, not thrown.</summary>
    protected Task RunOnMainThreadAsync(Action action, string tag)
        => RunOnMainThreadAsync(() => { action(); return Task.CompletedTask; }, tag);

    /// <summary>Runs the work on the main thread; a failure is logged under the tag, not thrown.</summary>
    protected async Task RunOnMainThreadAsync(Func<Task> action, string tag)
    {
        try
        {
            await MainThread.InvokeOnMainThreadAsync(action);
        }
        catch (Exception ex)
        {
            Helpers.LogTools.LogWarning(GetType().Name, $"{tag}: {ex}");
        }
    }
}
