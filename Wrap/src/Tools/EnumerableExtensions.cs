namespace Tools.Extensions;

internal static class EnumerableExtensions
{
    /// <summary>Runs the action on each item.</summary>
    internal static void Iter<T>(this IEnumerable<T> items, Action<T> action)
    {
        foreach (var item in items)
            action(item);
    }
}
