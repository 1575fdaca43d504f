using CommunityToolkit.Mvvm.Messaging.Messages;

namespace Wrap.Helpers;

/// <summary>
/// Data the JS bridge hands to the main web view's extDataToMain: (tag, data1, data2).
/// </summary>
public class WebExecuteJSInMain : ValueChangedMessage<Tuple<string, string, string>>
{
    public WebExecuteJSInMain(Tuple<string, string, string> value) : base(value) { }
}
