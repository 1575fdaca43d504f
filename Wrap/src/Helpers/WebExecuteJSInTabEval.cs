using CommunityToolkit.Mvvm.Messaging.Messages;

namespace Wrap.Helpers;

/// <summary>
/// A script the JS bridge runs as given in the popup web view.
/// </summary>
public class WebExecuteJSInTabEval : ValueChangedMessage<Tuple<string>>
{
    public WebExecuteJSInTabEval(Tuple<string> value) : base(value) { }
}
