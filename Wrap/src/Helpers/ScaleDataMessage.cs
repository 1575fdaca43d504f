using CommunityToolkit.Mvvm.Messaging.Messages;

namespace Wrap.Helpers;

/// <summary>
/// A weight read from a scale, handed to the web page's extScaleData.
/// </summary>
public class ScaleDataMessage : ValueChangedMessage<string>
{
    public ScaleDataMessage(string value) : base(value) { }
}
