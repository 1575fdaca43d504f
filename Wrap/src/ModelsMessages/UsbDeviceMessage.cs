using CommunityToolkit.Mvvm.Messaging.Messages;

namespace Wrap.ModelsMessages;

/// <summary>A USB device was attached or detached (Value: its name).</summary>
public class UsbDeviceMessage : ValueChangedMessage<string>
{
    public UsbDeviceMessage(string value) : base(value) { }
}
