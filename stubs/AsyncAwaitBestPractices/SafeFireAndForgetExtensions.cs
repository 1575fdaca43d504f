// Stands in for the AsyncAwaitBestPractices package: runs a task without awaiting it and hands
// its exception to the given action instead of losing it.
using System;
using System.Threading.Tasks;

namespace AsyncAwaitBestPractices;

public static class SafeFireAndForgetExtensions
{
    public static async void SafeFireAndForget(this Task task, Action<Exception>? onException = null, bool continueOnCapturedContext = false)
    {
        try
        {
            await task.ConfigureAwait(continueOnCapturedContext);
        }
        catch (Exception ex) when (onException != null)
        {
            onException(ex);
        }
    }

    public static async void SafeFireAndForget<T>(this ValueTask<T> task, Action<Exception>? onException = null, bool continueOnCapturedContext = false)
    {
        try
        {
            await task.ConfigureAwait(continueOnCapturedContext);
        }
        catch (Exception ex) when (onException != null)
        {
            onException(ex);
        }
    }
}
