// Stands in for MAUI's Windows Preferences (ApplicationData local settings): one JSON file per
// shared name under the app data folder ("default.json" for the default container).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;
using Microsoft.Maui.Storage;

namespace WindowsHost;

/// <summary>
/// Keeps each shared name's keys in memory after its first read and rewrites that whole file on
/// every change. Any type of value is stored as invariant-culture text, whereas MAUI's Preferences
/// throws NotSupportedException for types it does not support.
/// </summary>
internal sealed class FilePreferences : IPreferences
{
    private readonly string _folder;
    private readonly object _lock = new();
    private readonly Dictionary<string, Dictionary<string, string>> _files = new(StringComparer.Ordinal);

    public FilePreferences(string folder) => _folder = folder;

    public bool ContainsKey(string key, string? sharedName = null)
    {
        lock (_lock) return Load(sharedName).ContainsKey(key);
    }

    public void Remove(string key, string? sharedName = null)
    {
        lock (_lock)
        {
            if (Load(sharedName).Remove(key)) Save(sharedName);
        }
    }

    public void Clear(string? sharedName = null)
    {
        lock (_lock)
        {
            Load(sharedName).Clear();
            Save(sharedName);
        }
    }

    public void Set<T>(string key, T value, string? sharedName = null)
    {
        lock (_lock)
        {
            var values = Load(sharedName);
            // As MAUI does: a null value removes the key.
            if (value is null) values.Remove(key);
            else values[key] = ToText(value);
            Save(sharedName);
        }
    }

    public T Get<T>(string key, T defaultValue, string? sharedName = null)
    {
        string? text;
        lock (_lock)
        {
            if (!Load(sharedName).TryGetValue(key, out text)) return defaultValue;
        }
        try
        {
            return FromText<T>(text);
        }
        catch (FormatException)
        {
            return defaultValue;
        }
    }

    private static string ToText(object value) => value switch
    {
        DateTime d => d.ToBinary().ToString(CultureInfo.InvariantCulture),
        DateTimeOffset o => o.ToString("O", CultureInfo.InvariantCulture),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString() ?? string.Empty,
    };

    private static T FromText<T>(string text)
    {
        var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
        object value = type == typeof(string) ? text
            : type == typeof(DateTime) ? DateTime.FromBinary(long.Parse(text, CultureInfo.InvariantCulture))
            : type == typeof(DateTimeOffset) ? DateTimeOffset.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind)
            : type == typeof(bool) ? bool.Parse(text)
            : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        return (T)value;
    }

    private string PathOf(string? sharedName) =>
        Path.Combine(_folder, (string.IsNullOrEmpty(sharedName) ? "default" : sharedName) + ".json");

    private Dictionary<string, string> Load(string? sharedName)
    {
        var name = sharedName ?? string.Empty;
        if (_files.TryGetValue(name, out var values)) return values;

        values = new Dictionary<string, string>(StringComparer.Ordinal);
        var path = PathOf(sharedName);
        if (File.Exists(path))
        {
            try
            {
                values = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? values;
            }
            catch (JsonException)
            {
                // A damaged file starts empty, as a lost settings container would.
            }
        }
        _files[name] = values;
        return values;
    }

    private void Save(string? sharedName)
    {
        Directory.CreateDirectory(_folder);
        var path = PathOf(sharedName);
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(_files[sharedName ?? string.Empty]));
        File.Move(tmp, path, overwrite: true);
    }
}
