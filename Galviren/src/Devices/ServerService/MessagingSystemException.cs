/*
 * Plain data holder, not an Exception subclass, pairing a message with a trace level that defaults
 * to Error.
 */
using System.Diagnostics;

namespace Galviren.Devices.ServerService
{
  public class MessagingSystemException
  {
    public MessagingSystemException(string message)
    {
      Message = message;
      EventType = TraceEventType.Error;
    }

    public string Message { get; set; }
    public TraceEventType EventType { get; set; }
  }
}
