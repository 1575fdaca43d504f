using System.Threading;

namespace Galviren.Core
{
    /// <summary>
    /// Identity of the client session the current thread (or async flow) works for.
    /// </summary>
    public static class ClientSessionManagement
    {
        private static readonly AsyncLocal<string> currentSessionId = new AsyncLocal<string>();

        public static string ClientIdentThread => currentSessionId.Value;

        public static void SetCurrentSessionId(string sessionId)
        {
            currentSessionId.Value = sessionId;
        }
    }
}
