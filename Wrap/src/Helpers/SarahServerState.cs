using System;
using Sarah;

namespace Wrap.Helpers
{
    // View of the Sarah host server state.
    public static class SarahServerState
    {
        /// <summary>
        /// Null when no server manager or state exists yet, so NeedsStop is then false.
        /// </summary>
        private static SarahGlobalEvents.StateChange.State? InternalState =>
            GlobalSarah.ServerManager?.ServerState?.NewState;

        // Real socket presence, independent of the reported state.
        public static bool IsListening =>
            GlobalSarah.ServerManager?.IsAnyServerListening ?? false;

        // The host reports Running.
        public static bool NeedsStop =>
            InternalState == SarahGlobalEvents.StateChange.State.Running;

        // Reported Running while nothing listens (left over after a failed start).
        public static bool IsZombie => NeedsStop && !IsListening;

        // Stops a zombie server before StartServer() so the next start is not refused.
        public static bool ClearZombieBeforeStart(Action<string> log)
        {
            // Only the Running-but-not-listening state gets a stop here; a listening server, or
            // one not reported Running, is left alone.
            if (!IsZombie)
            {
                return false;
            }

            log?.Invoke("Sarah hlasi Running, ale ziadny server nepocuva (zombie stav po zlyhanom starte) — pred startom ju korektne zastavujem, inak by StartServer() ticho odmietol bezat.");
            try
            {
                // Returns true only when StopServer did not throw. A failure is logged and returns
                // false, so the caller still goes on to start.
                GlobalSarah.ServerManager.StopServer();
                return true;
            }
            catch (Exception ex)
            {
                log?.Invoke("Upratanie zombie stavu Sarah zlyhalo: " + ex);
                return false;
            }
        }
    }
}
