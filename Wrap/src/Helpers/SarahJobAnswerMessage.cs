using CommunityToolkit.Mvvm.Messaging.Messages;

namespace Wrap.Helpers;

/// <summary>
/// The answer of a Sarah job the web page sent (AppBridge.sarahJobExecute): (tag, answer JSON),
/// handed back to the page's extSarahJob.
/// </summary>
public class SarahJobAnswerMessage : ValueChangedMessage<Tuple<string, string>>
{
    public SarahJobAnswerMessage(Tuple<string, string> value) : base(value) { }
}
