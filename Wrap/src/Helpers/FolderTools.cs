/*
 * Opens the log folder through the shell, logging the failure instead of throwing.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace Wrap.Helpers;

public static class FolderTools
{
    /// <summary>Opens the log folder in the system's file manager.</summary>
    public static void OpenLogsFolder()
    {
        try
        {
            // UseShellExecute makes the system open the folder path in its file manager rather
            // than run it.
            Process.Start(new ProcessStartInfo { FileName = LogTools.LogDir, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            LogTools.Log?.LogError(ex, "Open logs folder {dir}", LogTools.LogDir);
        }
    }
}
