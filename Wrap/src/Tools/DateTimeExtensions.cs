namespace Tools;

internal static class DateTimeExtensions
{
    /// <summary>Unix time in seconds (a local or unspecified time is taken as local).</summary>
    internal static int ToUnixTimestampInt(this DateTime value) => (int)new DateTimeOffset(value).ToUnixTimeSeconds();
}
