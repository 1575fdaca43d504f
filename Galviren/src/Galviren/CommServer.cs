using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Sarah;

namespace Galviren
{
    /// <summary>
    /// Where a job came from.
    /// </summary>
    public enum CommServerType
    {
        Fregy,
        Http,
        Pom,
    }

    /// <summary>
    /// A comm server Sarah starts and stops (HTTP, MSS, ...).
    /// </summary>
    public interface ICommServer : IOutputDevice, IDisposable
    {
        Task StartServer();
        void StopServer();
        bool IsRunning { get; }
        bool IsActive { get; }
        CommServerState ServerState { get; set; }
        CommClientType ServerType { get; }
    }

    /// <summary>
    /// State of a comm server; a change raises ChangeState with the server as sender.
    /// </summary>
    public class CommServerState : DeviceState4
    {
        private readonly string stoppedText;

        public CommServerState(string text, TraceEventType eventType, bool connected, CommServerType serverType)
        {
            stoppedText = text;
            ServerType = serverType;
            SetState(text, eventType, connected);
        }

        public CommServerType ServerType { get; }

        public ICommServer Server { get; set; }

        protected override IOutputDevice Sender => Server;

        public void SetStateStart()
        {
            SetState(null, TraceEventType.Information, true);
        }

        public void SetStateStop()
        {
            SetState(stoppedText, TraceEventType.Error, false);
        }
    }
}
