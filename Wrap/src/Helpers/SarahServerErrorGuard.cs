namespace Wrap.Helpers
{
    // Sarah Error-event guard.
    //
    // On an Error event the caller posts VerifyThenStop() off the main
    // thread: wait VerifyDelayMs, re-check, and stop the server only if
    // still nothing listens. One verifier at a time (see _verifyInFlight).
    public static class SarahServerErrorGuard
    {
        /// <summary>
        /// The delay gives the server time to bind before the re-check; a shorter wait can stop a
        /// server that was still starting.
        /// </summary>
        public const int VerifyDelayMs = 3000;

        private static int _verifyInFlight;

        public static void VerifyThenStop(
            Func<bool> isServerListening,
            Action stopServer,
            Action<string> log)
        {
            // Exchange sets the flag and returns its old value in one atomic step, so a second
            // Error event during the wait is dropped instead of starting another verifier.
            if (Interlocked.Exchange(ref _verifyInFlight, 1) == 1)
            {
                return;
            }

            Task.Run(async () =>
            {
                try
                {
                    // ConfigureAwait(false) keeps the continuation off the captured context, so
                    // the check and the stop run on a pool thread.
                    await Task.Delay(VerifyDelayMs).ConfigureAwait(false);
                    if (isServerListening())
                    {
                        log?.Invoke($"Sarah hlasila Error, ale po {VerifyDelayMs} ms server pocuva — falosny startovaci Error, server sa nezastavuje.");
                        return;
                    }

                    log?.Invoke("Sarah hlasila Error a ani po overeni ziadny server nepocuva — zastavujem Sarah server (host bezi dalej).");
                    stopServer?.Invoke();
                }
                catch (Exception ex)
                {
                    log?.Invoke("Overenie chyboveho stavu Sarah zlyhalo: " + ex);
                }
                finally
                {
                    // Reset in finally, so a throwing callback cannot leave the guard set and
                    // block every later verification.
                    Interlocked.Exchange(ref _verifyInFlight, 0);
                }
            });
        }
    }
}
