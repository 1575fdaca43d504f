using CommunityToolkit.Mvvm.Messaging.Messages;

namespace Wrap.Helpers;

/// <summary>
/// Data read by a barcode scanner: a PIN on the sign-in page, extScannerReader in the web page.
/// </summary>
public class ScannerDataMessage : ValueChangedMessage<string>
{
    public ScannerDataMessage(string value) : base(value) { }
}
