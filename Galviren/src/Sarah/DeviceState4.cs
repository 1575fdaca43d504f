using System.Diagnostics;

namespace Sarah
{
    /// <summary>
    /// A device or server whose state is shown.
    /// </summary>
    public interface IOutputDevice
    {
    }

    /// <summary>
    /// State of a device or server: text, severity and whether it is connected.
    /// </summary>
    public class DeviceState4
    {
        public delegate void ChangeStateHandler(IOutputDevice sender, DeviceState4 state);

        public event ChangeStateHandler ChangeState;

        public string EventText { get; private set; }
        public TraceEventType EventType { get; private set; }
        public bool DeviceConnected { get; private set; }
        public System.Collections.Generic.List<string> DeviceCodes { get; set; }
        public bool DeviceTestMode { get; set; }

        protected virtual IOutputDevice Sender => null;

        public void SetState(string text, TraceEventType eventType, bool connected)
        {
            EventText = text;
            EventType = eventType;
            DeviceConnected = connected;
            ChangeState?.Invoke(Sender, this);
        }
    }
}
