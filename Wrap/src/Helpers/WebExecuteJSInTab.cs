using CommunityToolkit.Mvvm.Messaging.Messages;

namespace Wrap.Helpers;

/// <summary>
/// Data the JS bridge hands to the popup web view's extDataToTab: (tag, data1, data2).
/// </summary>
public class WebExecuteJSInTab : ValueChangedMessage<Tuple<string, string, string>>
{
    public WebExecuteJSInTab(Tuple<string, string, string> value) : base(value) { }
}
