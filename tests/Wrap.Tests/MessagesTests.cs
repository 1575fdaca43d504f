/*
 * Checks that a StrongReferenceMessenger handler registered for CloseView ignores a
 * PayCancelPayment sent first and, once a CloseView arrives, receives that message's Value string.
 */
using CommunityToolkit.Mvvm.Messaging;

namespace Wrap.Tests;

// The messenger payloads of Galviren.Comm.Messages.
public class MessagesTests
{
    [Fact]
    public void ReceiversMatchOnTheMessageTypeAndReadTheValue()
    {
        var messenger = new StrongReferenceMessenger();
        var recipient = new object();
        string closed = null;
        messenger.Register<CloseView>(recipient, (_, m) => closed = m.Value);

        messenger.Send(new PayCancelPayment("pay-1"));
        Assert.Null(closed);

        messenger.Send(new CloseView("WebViewPage"));
        Assert.Equal("WebViewPage", closed);
    }
}
