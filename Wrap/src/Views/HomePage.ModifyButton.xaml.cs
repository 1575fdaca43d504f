/*
 * Dims and restores frames that act as buttons in the backup popup. Both handlers look up a cached
 * color by the frame's AutomationId: on press the background becomes that color at half alpha, and
 * on release it is set back to the cached color. A frame with no cache entry is left unchanged on
 * press and gets a null background on release.
 */
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace Wrap.Views;

public partial class HomePage
{
    /// <summary>
    /// Cache for backup menu button background colors
    /// </summary>
    private readonly Dictionary<string, Color> _backupMenuButtonOriginalBackgrounds = new();

    /// <summary>
    /// Handles press animation for backup popup buttons
    /// </summary>
    private async Task ModifyButtonOnPressedAsync(
        object? sender)
    {
        if (sender is not Frame frame)
        {
            return;
        }

        // The AutomationId is the cache key, so each frame needs a distinct one.
        var frameName = frame.AutomationId;

        var originalColor = this._backupMenuButtonOriginalBackgrounds.GetValueOrDefault(key: frameName,
            defaultValue: null);

        await MainThread.InvokeOnMainThreadAsync(
            async () =>
            {
                if (originalColor != null)
                {
                    frame.BackgroundColor = originalColor.WithAlpha(alpha: 0.5f);
                }

                // Holds the task open for 50 ms after the dim, so the awaiting caller resumes only
                // after the change has shown briefly.
                await Task.Delay(millisecondsDelay: 50);
            });
    }

    /// <summary>
    /// Handles release animation for backup popup buttons
    /// </summary>
    private async Task ModifyButtonOnDismissedAsync(
        object? sender)
    {
        if (sender is not Frame frame)
        {
            return;
        }

        var frameName = frame.AutomationId;
        var originalColor = this._backupMenuButtonOriginalBackgrounds.GetValueOrDefault(key: frameName,
            defaultValue: null);

        await MainThread.InvokeOnMainThreadAsync(
            () =>
            {
                if (frame != null)
                {
                    // With no cache entry, originalColor is null and the background is cleared.
                    frame.BackgroundColor = originalColor;
                }
            });
    }
}
