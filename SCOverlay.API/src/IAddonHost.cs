using System;
using System.Drawing;
using System.Threading.Tasks;

namespace SCOverlay.API;

public interface IAddonHost
{
    /// <summary>Current process-wide overlay DPI scale.</summary>
    float DpiScale { get; }

    /// <summary>
    /// Hotkey that toggles the overlay core's visibility.
    /// </summary>
    string CoreToggleHotkey { get; }

    /// <summary>Access to sound effects.</summary>
    ISoundService Sound { get; }

    /// <summary>Access to window/popup services.</summary>
    IWindowService Window { get; }

    /// <summary>Nyx-inspired themed tokens, typography, and drawing helpers.</summary>
    INyxTheme Nyx { get; }

    /// <summary>Detected Star Citizen install paths.</summary>
    ISpielPfade Spiel { get; }

    /// <summary>Current theme color: Background (semi-transparent overlay background)</summary>
    Color Theme_Background { get; }

    /// <summary>Current theme color: Background_Opaque (opaque window background)</summary>
    Color Theme_Background_Opaque { get; }

    /// <summary>Current theme color: Text (primary/menu text color)</summary>
    Color Theme_Text { get; }

    /// <summary>Current theme color: Accent (accent text color)</summary>
    Color Theme_Accent { get; }

    /// <summary>Current theme font for text drawn on the overlay.</summary>
    Font Theme_TextFont { get; }

    /// <summary>Current theme font for small details drawn on the overlay.</summary>
    Font Theme_SmallFont { get; }

    /// <summary>Current theme brush for normal button backgrounds.</summary>
    Brush Theme_ButtonNormalBrush { get; }

    /// <summary>
    /// Raised when the overlay paints, with the graphics and bounds to draw into.
    /// </summary>
    event Action<Graphics, Rectangle> OnPaintOverlay;

    /// <summary>
    /// Asks for the exclusive input window for this addon; false means it was not granted.
    /// </summary>
    bool RequestExclusiveHotkeyControl(IAddon addon);
    /// <summary>
    /// Gives back exclusive input control taken by this addon.
    /// </summary>
    void ReleaseExclusiveHotkeyControl(IAddon addon);

    /// <summary>
    /// Called by an addon to block or release input to the game.
    /// </summary>
    void BlockGameInput(bool block);
    /// <summary>
    /// Transitions the overlay into keyboard-menu mode on behalf of an addon.
    /// </summary>
    void TakeMenuControl(IAddon addon, Action? onBack);

    /// <summary>
    /// Releases menu control previously taken via TakeMenuControl.
    /// </summary>
    void ReleaseMenuControl();
    /// <summary>
    /// Requests that the overlay be redrawn.
    /// </summary>
    void InvalidateOverlay();

    /// <summary>
    /// Returns the default value when the key has no stored setting.
    /// </summary>
    string GetSetting(string key, string defaultValue);
    void SetSetting(string key, string value);

    /// <summary>
    /// Registers a callback under a hotkey id, with a default binding used unless rebound.
    /// </summary>
    void RegisterHotkey(Action callback, string hotkeyId, string defaultHotkey);
    /// <summary>
    /// The same as the overload above, with an optional description.
    /// </summary>
    void RegisterHotkey(Action callback, string hotkeyId, string defaultHotkey, string? description);
    void UnregisterHotkey(string hotkeyId);
    /// <summary>
    /// Changes the binding registered under this key.
    /// </summary>
    void RebindHotkey(string key, string newHotkey);

    /// <summary>
    /// Opens the overlay's main hotkey binding dialog.
    /// </summary>
    /// <param name="currentHotkey">Current binding.</param>
    /// <param name="newHotkey">Receives the newly selected binding.</param>
    /// <returns>True when a binding was selected.</returns>
    bool ShowHotkeyDialog(string currentHotkey, out string newHotkey);

    /// <summary>
    /// Writes an informational message to the host log.
    /// </summary>
    void LogInfo(string message);
    /// <summary>
    /// Writes an error message, optionally with the exception that caused it.
    /// </summary>
    void LogError(string message, Exception? ex = null);

    /// <summary>
    /// Translates a localization key.
    /// </summary>
    string T(string localizationKey);

    // Performance Mode Management
    void RequestHighPerformanceMode(IAddon addon, string reason);
    /// <summary>
    /// Releases a high performance request made by this addon.
    /// </summary>
    void ReleaseHighPerformanceMode(IAddon addon);

    /// <summary>
    /// Takes a screenshot of the whole virtual desktop.
    /// </summary>
    Task<Image> TakeScreenshotAsync();

    /// <summary>
    /// Takes a screenshot of a specific monitor.
    /// </summary>
    Task<Image> TakeScreenshotAsync(string? targetMonitorDeviceName);

    /// <summary>
    /// Closes / hides the overlay menu immediately.
    /// </summary>
    void HideMenu();
}
