/*
 * Message types for the MVVM Toolkit messenger, each carrying one string, read through the
 * inherited Value property.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace Galviren.Comm.Messages
{
    internal class MessageCenter
    {
    }
}

public class PayCancelPayment(string value) : ValueChangedMessage<string>(value)
{
}

public class CloseView(string value) : ValueChangedMessage<string>(value)
{
}
