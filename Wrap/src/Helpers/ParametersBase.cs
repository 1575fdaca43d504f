using System.Collections;
using System.ComponentModel;
using System.Text;

namespace Wrap.Helpers;

public abstract class ParametersBase : IEnumerable<KeyValuePair<string, object>>
{
    private readonly List<KeyValuePair<string, object>> _entries = new List<KeyValuePair<string, object>>();

    /// <summary>
    /// Initializes a new instance of the <see cref="ParametersBase"/> class.
    /// </summary>
    protected ParametersBase()
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ParametersBase"/> class.
    /// </summary>
    /// <param name="query">A string containing a URL query part to parse for parameters.</param>
    protected ParametersBase(string query)
    {
        if (!string.IsNullOrWhiteSpace(query))
        {
            // A leading '?' is skipped. Entries are split on '&' and only the first '=' splits key
            // from value, so "a=b=c" gives key "a" and value "b=c".
            var start = query.Length > 0 && query[0] == '?' ? 1 : 0;

            for (int i = start; i < query.Length; i++)
            {
                var entryStart = i;
                var eq = -1;

                while (i < query.Length)
                {
                    if (query[i] == '=')
                    {
                        if (eq < 0)
                            eq = i;
                    }
                    else if (query[i] == '&')
                        break;

                    i++;
                }

                string key = null;
                string value;

                if (eq >= 0)
                {
                    key = query.Substring(entryStart, eq - entryStart);
                    value = query.Substring(eq + 1, i - eq - 1);
                }
                else
                {
                    value = query.Substring(entryStart, i - entryStart);
                }

                // Entries with no '=' are dropped, and empty entries such as those from "&&" are
                // dropped as well.
                if (key != null)
                {
                    // Keys and values are unescaped, but '+' stays as it is and is not turned into
                    // a space. Duplicate keys are all kept in order.
                    Add(
                        Uri.UnescapeDataString(key),
                        Uri.UnescapeDataString(value));
                }
            }
        }
    }

    /// <summary>
    /// Gets a parameter value.
    /// </summary>
    /// <param name="key">Parameter key.</param>
    /// <returns>A parameter value.</returns>
    public object this[string key]
    {
        // Ordinal, case-sensitive lookup; with duplicate keys the first one wins, and a missing
        // key gives null.
        get
        {
            foreach (var kvp in _entries)
            {
                if (string.Compare(kvp.Key, key, StringComparison.Ordinal) == 0)
                    return kvp.Value;
            }
            return null;
        }
    }

    /// <summary>
    /// Gets the number of parameters.
    /// </summary>
    public int Count => _entries.Count;

    /// <summary>
    /// Gets the parameter keys.
    /// </summary>
    public IEnumerable<string> Keys => _entries.Select(x => x.Key);

    /// <summary>
    /// Adds a parameter.
    /// </summary>
    /// <param name="key">Key.</param>
    /// <param name="value">Value.</param>
    public void Add(string key, object value) => _entries.Add(new KeyValuePair<string, object>(key, value));

    /// <summary>
    /// Checks if the specified key exists in the parameters list.
    /// </summary>
    public bool ContainsKey(string key) => _entries.ContainsKey(key);

    /// <summary>
    /// Gets an enumerator.
    /// </summary>
    /// <returns>The enumerator.</returns>
    public IEnumerator<KeyValuePair<string, object>> GetEnumerator()
    {
        return _entries.GetEnumerator();
    }

    /// <summary>
    /// Gets parameter value if parameter exists.
    /// </summary>
    /// <param name="key">Parameter key.</param>
    /// <returns>
    /// If key exists returns value converted to <typeparamref name="T"/>, otherwise returns default value for <typeparamref name="T"/>
    /// </returns>
    public T GetValue<T>(string key) => _entries.GetValue<T>(key);

    /// <summary>
    /// Gets multiple parameter values.
    /// </summary>
    /// <param name="key">Parameter key.</param>
    /// <returns>
    /// If key exists returns enumerable values.
    /// </returns>
    public IEnumerable<T> GetValues<T>(string key) => _entries.GetValues<T>(key);

    /// <summary>
    /// Gets an parameter value if it exists.
    /// </summary>
    /// <param name="key">Parameter key.</param>
    /// <param name="value">Value.</param>
    /// <returns>True if value exists, otherwise false.</returns>
    public bool TryGetValue<T>(string key, out T value) => _entries.TryGetValue(key, out value);

    IEnumerator IEnumerable.GetEnumerator()
    {
        return GetEnumerator();
    }

    /// <summary>
    /// Gets a string representation of the parameters.
    /// </summary>
    /// <returns>A string</returns>
    public override string ToString()
    {
        var builder = new StringBuilder();

        if (_entries.Count > 0)
        {
            // Produces "?k=v&k2=v2" with both parts escaped, a null value written as "k=", and an
            // empty string when there are no entries.
            builder.Append('?');

            var separate = false;

            foreach (var kvp in _entries)
            {
                if (separate)
                    builder.Append('&');
                else
                    separate = true;

                builder.Append(Uri.EscapeDataString(kvp.Key));
                builder.Append('=');
                builder.Append(Uri.EscapeDataString(kvp.Value?.ToString() ?? ""));
            }
        }
        return builder.ToString();
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    public void FromParameters(IEnumerable<KeyValuePair<string, object>> parameters)
    {
        // Appends without removing duplicates, so existing entries are kept.
        _entries.AddRange(parameters);
    }
}
