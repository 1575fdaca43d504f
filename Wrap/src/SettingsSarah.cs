namespace Wrap;

public static partial class Settings
{
    /// <summary>The Sarah (device server) options.</summary>
    public static SarahSettings Sarah { get; } = new();
}
