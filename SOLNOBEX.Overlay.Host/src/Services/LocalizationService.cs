using System.Collections.Concurrent;

namespace SOLNOBEX.Overlay.Host.Services;

/// <summary>
/// The texts that add-ons register for their keys. A key without a text is shown unchanged.
/// </summary>
public sealed class LocalizationService
{
    private readonly ConcurrentDictionary<string, string> _texts = new();

    public int DictionaryCount => _texts.Count;

    public string T(string key) =>
        key != null && _texts.TryGetValue(key, out var text) ? text : key!;

    public void RegisterAddonLocalizations(IDictionary<string, (string text, string? description)>? entries)
    {
        if (entries == null)
            return;
        foreach (var entry in entries)
            if (entry.Key != null && entry.Value.text != null)
                _texts[entry.Key] = entry.Value.text;
    }
}
