using CommunityToolkit.Mvvm.Messaging.Messages;

namespace Wrap.Helpers;

/// <summary>
/// State of a Sarah job (tag, state, text), handed to the web page's extSarahJobState.
/// </summary>
public class SarahJobStateMessage : ValueChangedMessage<Tuple<string, int, string>>
{
    public SarahJobStateMessage(Tuple<string, int, string> value) : base(value) { }
}
