using CommunityToolkit.Mvvm.Messaging.Messages;

namespace Wrap.Helpers;

/// <summary>
/// Progress of a Sarah job (percent, text), handed to the web page's extSarahProgress.
/// </summary>
public class SarahProgressMessage : ValueChangedMessage<Tuple<int, string>>
{
    public SarahProgressMessage(Tuple<int, string> value) : base(value) { }
}
