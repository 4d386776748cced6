using System;

namespace SCOverlay.API;

/// <summary>
/// Generic settings control for an addon.
/// The GUI can render this as text, number, toggle, or slider without knowing addon internals.
/// </summary>
public class AddonControl
{
    /// <summary>
    /// Unique name of the control.
    /// </summary>
    public string Id { get; }
    public string Label { get; }
    /// <summary>
    /// UI type used by the core settings dialog. Supported values: "text", "number", "toggle", "hotkey", "slider".
    /// </summary>
    public string Type { get; }
    /// <summary>
    /// Resolves the value shown for the control.
    /// </summary>
    public Func<string> GetValue { get; }
    public Action OnClick { get; }

    /// <summary>
    /// Optional group name.
    /// </summary>
    public string? Group { get; }

    /// <summary>
    /// Arguments are stored without checks; the type string must be one the settings dialog
    /// supports.
    /// </summary>
    public AddonControl(string id, string label, string type, Func<string> getValue, Action onClick, string? group = null)
    {
        Id = id;
        Label = label;
        Type = type;
        GetValue = getValue;
        OnClick = onClick;
        Group = group;
    }
}

/// <summary>
/// Built-in control for rebinding a hotkey.
/// </summary>
public sealed class HotkeyControl : AddonControl
{
    /// <summary>
    /// Stable key passed to <see cref="IAddonHost.RebindHotkey"/>.
    /// </summary>
    public string HotkeyIdentifier { get; }

    /// <summary>
    /// Default hotkey binding.
    /// </summary>
    public string DefaultHotkey { get; }

    /// <summary>
    /// The control is given type "hotkey", a value that always returns the default binding, and a
    /// click action that does nothing.
    /// </summary>
    public HotkeyControl(string identifier, string label, string hotkeyIdentifier, string defaultHotkey)
        : base(identifier, label, "hotkey", () => defaultHotkey, () => { })
    {
        HotkeyIdentifier = hotkeyIdentifier;
        DefaultHotkey = defaultHotkey;
    }
}
