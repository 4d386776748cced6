using Newtonsoft.Json;

namespace SOLNOBEX.Overlay.Host.Services;

/// <summary>
/// String settings kept as one JSON object in a file, written on each Set so that a value
/// survives a restart. Safe to call from any thread.
/// </summary>
public sealed class SettingsStore
{
    private readonly string _path;
    private readonly object _gate = new();
    private readonly Dictionary<string, string> _values;

    public SettingsStore(string path)
    {
        _path = path;
        _values = File.Exists(path)
            ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(path)) ?? new()
            : new();
    }

    public string Get(string key, string defaultValue)
    {
        lock (_gate)
            return _values.TryGetValue(key, out var value) ? value : defaultValue;
    }

    public void Set(string key, string value)
    {
        lock (_gate)
        {
            _values[key] = value;
            File.WriteAllText(_path, JsonConvert.SerializeObject(_values, Formatting.Indented));
        }
    }
}
