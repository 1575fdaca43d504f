using CommunityToolkit.Mvvm.Messaging.Messages;

namespace Wrap.Helpers;

/// <summary>
/// An address the web view page loads.
/// </summary>
public class UrlLoadMessage : ValueChangedMessage<string>
{
    public UrlLoadMessage(string value) : base(value) { }
}
