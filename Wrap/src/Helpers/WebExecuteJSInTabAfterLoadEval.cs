using CommunityToolkit.Mvvm.Messaging.Messages;

namespace Wrap.Helpers;

/// <summary>
/// A script the JS bridge runs in the popup web view once its page has loaded.
/// </summary>
public class WebExecuteJSInTabAfterLoadEval : ValueChangedMessage<Tuple<string>>
{
    public WebExecuteJSInTabAfterLoadEval(Tuple<string> value) : base(value) { }
}
