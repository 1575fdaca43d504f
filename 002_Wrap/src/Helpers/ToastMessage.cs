using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Maui.Core;
using Microsoft.Extensions.Logging;

namespace Wrap.Helpers;

/// <summary>A short message over the screen (a toast); an error stays longer and is also logged.</summary>
public static class ToastMessage
{
    public static void MakeText(string message, bool isError = false)
    {
        if (string.IsNullOrEmpty(message))
            return;
        if (isError)
            LogTools.Log?.LogWarning(message);
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            try
            {
                await Toast.Make(message, isError ? ToastDuration.Long : ToastDuration.Short).Show();
            }
            catch (Exception ex)
            {
                LogTools.Log?.LogError(ex, "Toast");
            }
        });
    }
}
