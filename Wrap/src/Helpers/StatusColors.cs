namespace Wrap.Helpers;

/// <summary>Colours of the server and device states, and of the start/stop button.</summary>
public static class StatusColors
{
    public static readonly Color Ok = Color.FromArgb("#40BA31");
    public static readonly Color Warning = Color.FromArgb("#D4913D");
    public static readonly Color Error = Color.FromArgb("#C25B56");
    public static readonly Color ButtonStart = Color.FromArgb("#40BA31");
    public static readonly Color ButtonStop = Color.FromArgb("#C25B56");
}
