/*
 * Serves as the host object that addons call into: it exposes theme values, settings, a hotkey
 * registry, logging, screenshots and ownership of the menu and of hotkey handling. Window actions,
 * DPI and the core hotkey come from callbacks passed to the constructor. Hotkey combos are read
 * from and saved to settings under "Hotkey_" plus the id, and HotkeysChanged fires after each
 * change so listeners can re-read GetRegisteredHotkeys. Each log line is localized, stamped, kept
 * in a capped in-memory buffer and appended to a file under one lock. LogUpdated is then raised.
 */
using System.Collections.Concurrent;
using System.Drawing;
using System.Windows.Forms;
using SCOverlay.API;

namespace SOLNOBEX.Overlay.Host.Services;

public sealed class AddonHostService : IAddonHost, IDisposable
{
    public event Action? LogUpdated;
    public event Action? HotkeysChanged;
    public event Action<Graphics, Rectangle>? OnPaintOverlay;
    /// <summary>
    /// Keyed by hotkey id, case-insensitively, so "Zoom" and "zoom" share one entry; each value
    /// pairs the callback with the combo currently bound to it.
    /// </summary>
    private readonly ConcurrentDictionary<string, (Action Callback, string Hotkey)> _hotkeys = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Builds a new list each call, so callers can iterate it while other code registers or removes
    /// hotkeys.
    /// </summary>
    public IReadOnlyList<(string Key, string Hotkey, Action Callback)> GetRegisteredHotkeys() =>
        _hotkeys.Select(kv => (kv.Key, kv.Value.Hotkey, kv.Value.Callback)).ToList();

    public void RaisePaintOverlay(Graphics g, Rectangle bounds)
    {
        // With no subscribers nothing is drawn; handlers run on the caller's thread and draw into
        // the caller's Graphics.
        OnPaintOverlay?.Invoke(g, bounds);
    }

    private readonly List<string> _logBuffer = new();
    private readonly SettingsStore _settings;
    private readonly LocalizationService _loc;
    private readonly Action _invalidate;
    private readonly Action _hideMenu;
    private readonly Action<bool> _blockGameInput;
    private readonly Func<float> _getDpi;
    private readonly Func<string> _getCoreHotkey;
    private readonly string _logPath;
    private readonly object _logGate = new();
    /// <summary>
    /// Ownership fields are plain fields with no lock, unlike the log buffer.
    /// </summary>
    private IAddon? _exclusiveOwner;
    private IAddon? _menuOwner;
    private Action? _menuOnBack;
    private SolidBrush? _buttonBrush;

    public AddonHostService(
        SettingsStore settings,
        LocalizationService loc,
        WindowService window,
        SoundService sound,
        INyxTheme nyx,
        ISpielPfade spiel,
        string logPath,
        Action invalidate,
        Action hideMenu,
        Action<bool> blockGameInput,
        Func<float> getDpi,
        Func<string> getCoreHotkey)
    {
        _settings = settings;
        _loc = loc;
        Window = window;
        Sound = sound;
        Nyx = nyx;
        Spiel = spiel;
        _logPath = logPath;
        _invalidate = invalidate;
        _hideMenu = hideMenu;
        _blockGameInput = blockGameInput;
        _getDpi = getDpi;
        _getCoreHotkey = getCoreHotkey;
        // Created up front; Theme_ButtonNormalBrush re-creates it only when Dispose has set it to
        // null.
        _buttonBrush = new SolidBrush(NavigatorTheme.ButtonFace);
    }

    /// <summary>
    /// Calls the delegate on each read, so addons always get the current scale rather than a value
    /// cached at construction.
    /// </summary>
    public float DpiScale => _getDpi();
    public string CoreToggleHotkey => _getCoreHotkey();
    public ISoundService Sound { get; }
    public IWindowService Window { get; }
    /// <summary>
    /// The constructor stores a WindowService in Window, so this cast holds; it gives access to
    /// CaptureDesktop.
    /// </summary>
    private WindowService Windows => (WindowService)Window;
    public INyxTheme Nyx { get; }
    public ISpielPfade Spiel { get; }

    /// <summary>
    /// Keeps the theme's RGB but sets alpha to 200 of 255, about 78% opaque.
    /// </summary>
    public Color Theme_Background => Color.FromArgb(200, NavigatorTheme.Background.R, NavigatorTheme.Background.G, NavigatorTheme.Background.B);
    public Color Theme_Background_Opaque => NavigatorTheme.BackgroundOpaque;
    public Color Theme_Text => NavigatorTheme.Text;
    public Color Theme_Accent => NavigatorTheme.Accent;
    public Font Theme_TextFont => NavigatorTheme.TextFont;
    public Font Theme_SmallFont => NavigatorTheme.SmallFont;
    /// <summary>
    /// One brush is shared by all callers, so disposing it from an addon would break later
    /// painting.
    /// </summary>
    public Brush Theme_ButtonNormalBrush => _buttonBrush ??= new SolidBrush(NavigatorTheme.ButtonFace);

    public IAddon? ExclusiveHotkeyOwner => _exclusiveOwner;
    public IAddon? MenuOwner => _menuOwner;
    public Action? MenuOnBack => _menuOnBack;
    public LocalizationService Localization => _loc;

    public IReadOnlyList<string> GetRecentLog(int max = 200)
    {
        // Locked because WriteLog changes the buffer; with max 200 and 50 stored lines all 50 come
        // back, copied into a new list.
        lock (_logGate)
            return _logBuffer.TakeLast(max).ToList();
    }

    public bool RequestExclusiveHotkeyControl(IAddon addon)
    {
        // The current owner asking again gets true; any other addon gets false until the owner
        // releases.
        if (_exclusiveOwner is not null && _exclusiveOwner != addon)
            return false;
        _exclusiveOwner = addon;
        LogInfo($"Exclusive hotkey control granted to '{addon.Name}'.");
        return true;
    }

    public void ReleaseExclusiveHotkeyControl(IAddon addon)
    {
        // A release from an addon that is not the owner is ignored.
        if (_exclusiveOwner == addon)
        {
            _exclusiveOwner = null;
            LogInfo($"Exclusive hotkey control released by '{addon.Name}'.");
        }
    }

    public void BlockGameInput(bool block) => _blockGameInput(block);

    /// <summary>
    /// Replaces any existing menu owner without asking, so the last caller wins; onBack is kept for
    /// the UI to read through MenuOnBack.
    /// </summary>
    public void TakeMenuControl(IAddon addon, Action onBack)
    {
        _menuOwner = addon;
        _menuOnBack = onBack;
        InvalidateOverlay();
    }

    public void ReleaseMenuControl()
    {
        _menuOwner = null;
        _menuOnBack = null;
        InvalidateOverlay();
    }

    public void InvalidateOverlay() => _invalidate();
    public void HideMenu() => _hideMenu();

    public string GetSetting(string key, string defaultValue) => _settings.Get(key, defaultValue);

    public void SetSetting(string key, string value) => _settings.Set(key, value);

    public void RegisterHotkey(Action callback, string hotkeyId, string defaultHotkey)
    {
        // A saved combo wins over the default: id "Ping" reads setting "Hotkey_Ping". Registering
        // an id again replaces its callback.
        var combo = _settings.Get($"Hotkey_{hotkeyId}", defaultHotkey);
        _hotkeys[hotkeyId] = (callback, combo);
        HotkeysChanged?.Invoke();
        LogInfo($"Registered addon hotkey '{hotkeyId}' = {combo}");
    }

    public void RegisterHotkey(Action callback, string hotkeyId, string defaultHotkey, string description)
    {
        RegisterHotkey(callback, hotkeyId, defaultHotkey);
        // The description is only logged, not stored with the hotkey.
        if (!string.IsNullOrWhiteSpace(description))
            LogInfo($"Hotkey '{hotkeyId}' description: {description}");
    }

    public void UnregisterHotkey(string hotkeyId)
    {
        // HotkeysChanged fires even when the id was not registered.
        _hotkeys.TryRemove(hotkeyId, out _);
        HotkeysChanged?.Invoke();
    }

    public void RebindHotkey(string key, string newHotkey)
    {
        // Unknown keys are ignored; for known ones the combo is saved, so a later RegisterHotkey
        // for the same id reads the new one.
        if (_hotkeys.TryGetValue(key, out var entry))
        {
            _hotkeys[key] = (entry.Callback, newHotkey);
            _settings.Set($"Hotkey_{key}", newHotkey);
            HotkeysChanged?.Invoke();
        }
    }

    public bool ShowHotkeyDialog(string currentHotkey, out string newHotkey)
    {
        // Set first so that on a false return the out value equals the current hotkey.
        newHotkey = currentHotkey;
        using var form = new Form
        {
            Text = "SOLNOBEX Navigator — Rebind Hotkey",
            Size = new Size(380, 170),
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            MaximizeBox = false,
            MinimizeBox = false,
            TopMost = true,
        };
        NavigatorTheme.ApplyForm(form);
        var hint = new Label
        {
            Text = $"New combination (current: {currentHotkey})",
            Dock = DockStyle.Top,
            Height = 40,
            Padding = new Padding(12),
            ForeColor = NavigatorTheme.Text
        };
        var input = new TextBox
        {
            Text = currentHotkey,
            Dock = DockStyle.Top,
            Margin = new Padding(12),
            BackColor = NavigatorTheme.ButtonFace,
            ForeColor = NavigatorTheme.AccentHot
        };
        var ok = new Button
        {
            Text = "OK",
            DialogResult = DialogResult.OK,
            Dock = DockStyle.Bottom,
            Height = 36
        };
        NavigatorTheme.StyleButton(ok, primary: true);
        // Docking is laid out from the last-added control, so the hint sits at the top, the input
        // below it and OK at the bottom.
        form.Controls.Add(ok);
        form.Controls.Add(input);
        form.Controls.Add(hint);
        form.AcceptButton = ok;

        // Blank input counts as a cancel; otherwise the text is trimmed, so " Ctrl+F2 " becomes
        // "Ctrl+F2".
        if (form.ShowDialog() == DialogResult.OK && !string.IsNullOrWhiteSpace(input.Text))
        {
            newHotkey = input.Text.Trim();
            return true;
        }
        return false;
    }

    public void LogInfo(string message) => WriteLog("INFO", _loc.T(message), null);

    public void LogError(string message, Exception? ex = null)
    {
        var translated = _loc.T(message);
        // Adds a note to MissingMethodException errors, pointing to a host API member an addon
        // expects.
        if (ex is MissingMethodException mme)
            translated += $" | MissingMethod: {mme.Message} (host API may need this member)";
        WriteLog("ERROR", translated, ex);
    }

    public string T(string localizationKey) => _loc.T(localizationKey);

    /// <summary>
    /// Only logs the request; no mode is changed here.
    /// </summary>
    public void RequestHighPerformanceMode(IAddon addon, string reason)
    {
        LogInfo($"High-performance mode requested by '{addon.Name}': {reason}");
    }

    public void ReleaseHighPerformanceMode(IAddon addon)
    {
        LogInfo($"High-performance mode released by '{addon.Name}'.");
    }

    public Task<Image?> TakeScreenshotAsync(string? targetMonitorDeviceName)
    {
        try
        {
            // Capture runs synchronously and returns an already completed task; on failure the
            // task holds null instead of faulting.
            var img = Windows.CaptureDesktop(targetMonitorDeviceName);
            LogInfo($"Screenshot captured ({img.Width}x{img.Height}) under overlays.");
            return Task.FromResult((Image?)img);
        }
        catch (Exception ex)
        {
            LogError("Screenshot capture failed", ex);
            return Task.FromResult<Image?>(null);
        }
    }

    public Task<Image?> TakeScreenshotAsync() => TakeScreenshotAsync(null);

    private void WriteLog(string level, string message, Exception? ex)
    {
        // Produces lines such as "14:03:07.512 [INFO] message"; the exception message is localized
        // too.
        var line = $"{DateTime.Now:HH:mm:ss.fff} [{level}] {message}";
        if (ex is not null)
            line += $" | {ex.GetType().Name}: {_loc.T(ex.Message)}";
        lock (_logGate)
        {
            _logBuffer.Add(line);
            // Trims in batches: at 1001 lines the oldest 201 are removed, leaving 800, so trimming
            // does not run on every write.
            if (_logBuffer.Count > 1000)
                _logBuffer.RemoveRange(0, _logBuffer.Count - 800);
            try
            {
                // Runs on each write; any file error is swallowed, and the line still stays in the
                // buffer.
                var dir = Path.GetDirectoryName(_logPath);
                if (!string.IsNullOrEmpty(dir))
                    Directory.CreateDirectory(dir);
                File.AppendAllText(_logPath, line + Environment.NewLine);
            }
            catch
            {
                // Log file issues must not crash the host
            }
        }
        // Raised after the lock is released, so handlers that call GetRecentLog do not block other
        // threads' writes while they run.
        LogUpdated?.Invoke();
    }

    public void Dispose()
    {
        // Setting the field to null makes a second Dispose call do nothing.
        _buttonBrush?.Dispose();
        _buttonBrush = null;
    }
}
