using System;
using System.Threading;
using Microsoft.Extensions.Logging;
using Wrap.Models;

namespace Wrap.Helpers;

/// <summary>
/// Polls the server on a thread-pool timer until cancelled or out of tries.
/// </summary>
public class CheckApiAvailable
{
    /// <summary>
    /// Spusti timer ktory kazdych checkIntervalMilSec ms skusa zavolat server ci je API available.
    /// Ked znova bude mozne komunikovat so serverom, spusti apiAvailable akciu.
    /// </summary>
    /// <param name="apiAvailable">bude zavolane ked znova je dostupny server pre komunikaciu</param>
    /// <param name="cancellationTokenSource">poskytni token pre zastavenie cyklu</param>
    /// <param name="checkIntervalMilSec">Kazdych tolko ms sa bude robit test na server</param>
    /// <param name="maxTryCount">Cyklus test skonci po maxTries krat, ak server neodpovie</param>
    /// <param name="firstCheckDelayMilSec">V ms o tolko bude vykonany prvy test, default = 1000</param>
    public static System.Threading.Timer CheckApiAvailableTimer(
        Action<bool, string> apiAvailable,
        CancellationTokenSource cancellationTokenSource,
        int? maxTryCount = null,
        int checkIntervalMilSec = 3000,
        int firstCheckDelayMilSec = 1000
        )
    {
        OnLog($"Starting checking API available every {checkIntervalMilSec}s.");

        var timerArg = new TimerArgs
        {
            CancellationTokenSource = cancellationTokenSource,
            ApiAvailable = apiAvailable,
            MaxTryCount = maxTryCount
        };

        // The first check runs after firstCheckDelayMilSec and then every checkIntervalMilSec. The
        // log message says "s", but the values are in ms.
        var timer = new Timer(CheckAPITimer, timerArg, firstCheckDelayMilSec, checkIntervalMilSec);
        // The timer is set after it starts, so a very early tick may see a null Timer and be
        // unable to dispose it.
        timerArg.Timer = timer;

        return timer;
    }

    private class TimerArgs
    {
        public Timer Timer;
        public int? MaxTryCount;
        public CancellationTokenSource CancellationTokenSource;
        public Action<bool, string> ApiAvailable;
        internal object _LockChecking = new object();
    }

    private static void CheckAPITimer(object state)
    {
        try
        {
            var args = (TimerArgs)state;

            // Ticks that overlap a slow check wait here and run in order, not in parallel.
            lock (args._LockChecking)
            {
                // End of Timer
                if (args?.CancellationTokenSource is { IsCancellationRequested: true })
                {
                    args?.Timer?.Dispose();
                    return;
                }

                // End of Timer if cant check maxTries
                if (args.MaxTryCount is <= 0)
                {
                    args?.Timer?.Dispose();
                    return;
                }

                if (args.MaxTryCount.HasValue)
                    args.MaxTryCount = args.MaxTryCount - 1;

                OnLog($"Checking API available.");

                TaskResultModel<bool> result = App.ApiService.IsAPIAvailable();

                // The callback runs on every check, not only on success, so the caller must test
                // the bool and dispose the timer itself.
                args?.ApiAvailable?.Invoke(result.IsOk() && result.Response, result.Message);
            }
        }
        catch (Exception e)
        {
            // Errors are only logged. The tick does not count against anything else, and the timer
            // keeps going.
            OnLog($"Error checking API available. {e}");
        }
    }

    private static void OnLog(string msg)
    {
        App.Log?.LogInformation(msg);
    }

}
