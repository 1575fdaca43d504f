// Stands in for MAUI's Windows Clipboard: the text the app copies is kept for this process (no
// desktop clipboard here) and logged.
using System;
using System.Threading.Tasks;
using Microsoft.Maui.ApplicationModel.DataTransfer;

namespace WindowsHost;

internal sealed class HostClipboard : IClipboard
{
    private string? _text;

    public bool HasText => !string.IsNullOrEmpty(_text);

    public event EventHandler<EventArgs>? ClipboardContentChanged;

    public Task SetTextAsync(string? text)
    {
        _text = text;
        HostUi.Log("clipboard " + text);
        ClipboardContentChanged?.Invoke(this, EventArgs.Empty);
        return Task.CompletedTask;
    }

    public Task<string?> GetTextAsync() => Task.FromResult(_text);
}
