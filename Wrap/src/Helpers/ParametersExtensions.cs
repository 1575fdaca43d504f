using System.Globalization;

namespace Wrap.Helpers;

/// <summary>
/// Look-ups over the entries of ParametersBase: a value is returned as the asked type, converted
/// when it is stored as another (an enum from its name or number, a number from a string); a
/// missing key gives the type's default.
/// </summary>
public static class ParametersExtensions
{
    public static bool ContainsKey(this IEnumerable<KeyValuePair<string, object>> parameters, string key)
        => parameters.Any(e => string.Equals(e.Key, key, StringComparison.Ordinal));

    public static T GetValue<T>(this IEnumerable<KeyValuePair<string, object>> parameters, string key)
        => parameters.TryGetValue(key, out T value) ? value : default;

    public static IEnumerable<T> GetValues<T>(this IEnumerable<KeyValuePair<string, object>> parameters, string key)
    {
        foreach (var e in parameters)
            if (string.Equals(e.Key, key, StringComparison.Ordinal) && TryConvert(e.Value, out T value))
                yield return value;
    }

    public static bool TryGetValue<T>(this IEnumerable<KeyValuePair<string, object>> parameters, string key, out T value)
    {
        foreach (var e in parameters)
            if (string.Equals(e.Key, key, StringComparison.Ordinal))
                return TryConvert(e.Value, out value);
        value = default;
        return false;
    }

    private static bool TryConvert<T>(object source, out T value)
    {
        value = default;
        if (source is T t) { value = t; return true; }
        if (source == null) return false;
        var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
        try
        {
            if (type.IsEnum)
                value = (T)(source is string s ? Enum.Parse(type, s, true) : Enum.ToObject(type, source));
            else if (source is IConvertible && typeof(IConvertible).IsAssignableFrom(type))
                value = (T)Convert.ChangeType(source, type, CultureInfo.InvariantCulture);
            else
                return false;
            return true;
        }
        catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException or ArgumentException)
        {
            return false;
        }
    }
}
