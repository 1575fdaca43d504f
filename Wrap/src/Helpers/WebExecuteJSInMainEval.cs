using CommunityToolkit.Mvvm.Messaging.Messages;

namespace Wrap.Helpers;

/// <summary>
/// A script the JS bridge runs as given in the main web view.
/// </summary>
public class WebExecuteJSInMainEval : ValueChangedMessage<Tuple<string>>
{
    public WebExecuteJSInMainEval(Tuple<string> value) : base(value) { }
}
