using CommunityToolkit.Mvvm.Messaging.Messages;

namespace Wrap.Helpers;

/// <summary>
/// Data read from an NFC reader (a card id): a PIN on the sign-in page, extNfcReader in the web page.
/// </summary>
public class NfcDataMessage : ValueChangedMessage<string>
{
    public NfcDataMessage(string value) : base(value) { }
}
