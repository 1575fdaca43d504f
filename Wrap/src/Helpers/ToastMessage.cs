using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Maui.Core;

namespace Wrap.Helpers;

/// <summary>A short notice at the bottom of the window; an error stays longer and is logged as a warning.</summary>
public static class ToastMessage
{
    public static void MakeText(string text, bool isError = false)
    {
        if (isError)
            LogTools.LogWarning(nameof(ToastMessage), text);
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            try
            {
                await Toast.Make(text, isError ? ToastDuration.Long : ToastDuration.Short).Show();
            }
            catch (Exception ex)
            {
                LogTools.LogWarning(nameof(ToastMessage), $"Toast failed: {ex.Message}");
            }
        });
    }
}
