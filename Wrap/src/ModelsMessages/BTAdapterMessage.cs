using CommunityToolkit.Mvvm.Messaging.Messages;

namespace Wrap.ModelsMessages;

/// <summary>The Bluetooth adapter's state changed (Value: a description of the change).</summary>
public class BTAdapterMessage : ValueChangedMessage<string>
{
    public BTAdapterMessage(string value) : base(value) { }
}
