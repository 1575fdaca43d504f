using Wrap.Helpers;

namespace Wrap.Services;

/// <summary>
/// Brief controlled Sarah stop before the app exits.
///
/// Sends the regular Stop command (the same command as the stop button) and waits
/// for the state change up to a timeout — if Sarah does not stop in time, the app exit
/// continues, so the exit never gets stuck.
/// No-op, when Sarah is not running.
/// </summary>
internal static class SarahShutdownHelper
{
    /// Default timeout for the Sarah stop
    internal static readonly TimeSpan DefaultStopTimeout = TimeSpan.FromSeconds(15);

    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(250);

    /// Sends the Stop command to Sarah and waits for the state change. Returns
    /// true, if Sarah is stopped (or was not running), false, if the timeout expired
    /// before Sarah was stopped or the stop failed.
    internal static async Task<bool> StopGracefullyAsync(TimeSpan? timeout = null)
    {
        var wait = timeout ?? DefaultStopTimeout;
        try
        {
            var services = App.Services;
            if (services == null) return true;
            // Any state other than Started, including a state that is still changing, counts as
            // nothing to stop.
            if (services.SarahServiceState() != ServiceStateEnum.Started) return true;   //nothing to stop

            //raw log: the entry is written directly, before the process ends
            LogTools.AppendRawLog($"SarahShutdownHelper: Sarah bezi — posielam Stop a cakam max {wait.TotalSeconds:0} s.");
            // The stop command is only issued; completion is detected by polling the state below.
            services.SarahServiceAction(ServiceAction.Stop);   //same command as the stop button

            var sw = System.Diagnostics.Stopwatch.StartNew();
            // At 250 ms per poll, the default 15 s allows about 60 checks. The first check comes
            // only after one interval.
            while (sw.Elapsed < wait)
            {
                // ConfigureAwait(false) lets the loop resume without the UI thread, which may be
                // busy shutting down.
                await Task.Delay(PollInterval).ConfigureAwait(false);
                if (services.SarahServiceState() != ServiceStateEnum.Started)
                {
                    LogTools.AppendRawLog($"SarahShutdownHelper: Sarah zastavena po {sw.Elapsed.TotalSeconds:0.0} s.");
                    return true;
                }
            }
            //timeout - app exit will continue
            LogTools.AppendRawLog($"SarahShutdownHelper: Sarah sa do {wait.TotalSeconds:0} s nezastavila — pokracujem ukoncenim aplikacie.");
            return false;
        }
        catch (Exception e)
        {
            LogTools.AppendRawLog("SarahShutdownHelper: zastavenie Sarah zlyhalo. " + e);
            return false;   //app exit continues
        }
    }
}
