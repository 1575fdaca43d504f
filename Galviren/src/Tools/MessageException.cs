using System;
using System.Diagnostics;

namespace Tools
{
    /// <summary>
    /// An error whose message is meant for the user.
    /// </summary>
    public class MessageException : Exception
    {
        public MessageException(string message) : this(message, TraceEventType.Error)
        {
        }

        public MessageException(string message, TraceEventType eventType) : this(message, eventType, null)
        {
        }

        public MessageException(string message, TraceEventType eventType, string originalXml) : base(message)
        {
            EventTypeApp = eventType;
            OriginalXml = originalXml;
        }

        public TraceEventType EventTypeApp { get; set; }
        public string OriginalXml { get; set; }
        public int? CodeNumber { get; set; }

        /// <summary>
        /// CodeNumber under its other name.
        /// </summary>
        public int ErrorCode
        {
            get { return CodeNumber ?? 0; }
            set { CodeNumber = value; }
        }
    }

    /// <summary>
    /// An error reported by a device.
    /// </summary>
    public class CommunicationException : MessageException
    {
        public CommunicationException(string message) : base(message)
        {
        }
    }
}
