/*
 * Provides system-wide hotkeys through two paths that feed one dispatcher. One path is
 * RegisterHotKey on a hidden message-only window; the other is a low-level keyboard hook that
 * tracks Shift, Ctrl and Alt itself and recognizes the same combos. Both call Dispatch, which
 * drops a repeat of the same id within 280 ms, so one press reported by both paths runs once.
 * Dispatch then runs the add-on callback or the host's onHotkey handler on the first open form's
 * UI thread. SetAddonHotkeys turns combo strings into bindings with ids from 100 and calls
 * RegisterAll, which always unregisters everything and then reinstalls the hook.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace SOLNOBEX.Overlay.Host;

/// <summary>
/// WM_HOTKEY messages and low-level hook callbacks both arrive through the message loop of the
/// thread that created the window and installed the hook, so that thread must keep pumping
/// messages.
/// </summary>
public sealed class GlobalHotkeyService : IDisposable
{
    /// <summary>
    /// One parsed add-on hotkey. Id is the value passed to RegisterHotKey and Dispatch; Vk and
    /// Modifiers also drive the match on the hook path.
    /// </summary>
    private sealed class AddonBinding
    {
        public int Id { get; init; }
        public uint Modifiers { get; init; }
        public uint Vk { get; init; }
        public string Name { get; init; } = "";
        public Action Callback { get; init; } = () => { };
    }

    /// <summary>
    /// A single message-only window (hwndParent = HWND_MESSAGE) receives the
    /// WM_HOTKEY messages for global RegisterHotKey.
    /// </summary>
    private sealed class HotkeyWindow : NativeWindow
    {
        private readonly Action<int> _onHotkey;

        /// <summary>
        /// Parent HWND_MESSAGE makes a message-only window: it is never shown, but it can own
        /// registered hotkeys.
        /// </summary>
        public HotkeyWindow(Action<int> onHotkey)
        {
            _onHotkey = onHotkey;
            var cp = new CreateParams
            {
                Caption = "SOLNOBEX.Navigator.Hotkeys",
                Parent = NativeMethods.HWND_MESSAGE,
            };
            CreateHandle(cp);
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == NativeMethods.WM_HOTKEY)
            {
                // WM_HOTKEY carries, in wParam, the id that was given to RegisterHotKey.
                _onHotkey(m.WParam.ToInt32());
            }

            base.WndProc(ref m);
        }
    }

    private readonly Action<int> _onHotkey;
    private readonly Action<string> _log;
    private readonly HotkeyWindow _window;
    /// <summary>
    /// Keeps the delegate passed to SetWindowsHookEx reachable, so the garbage collector cannot
    /// collect it while native code may still call it.
    /// </summary>
    private NativeMethods.LowLevelKeyboardProc? _hookProc;

    /// <summary>
    /// True only when the last RegisterAll registered Shift+F10 through RegisterHotKey;
    /// UnregisterAll clears it.
    /// </summary>
    public bool ShiftF10Registered { get; private set; }

    public bool UsingKeyboardHook { get; private set; }

    private nint _hook = IntPtr.Zero;
    /// <summary>
    /// Modifier states as seen by the hook, updated from its own key-down and key-up events.
    /// </summary>
    private bool _shiftDown;
    private bool _ctrlDown;
    private bool _altDown;
    /// <summary>
    /// Virtual keys currently held, used to tell a real press from auto-repeat.
    /// </summary>
    private readonly HashSet<int> _keysDown = new();
    private readonly List<AddonBinding> _addonBindings = new();
    /// <summary>
    /// The last dispatched id and its UTC time, used by Dispatch's 280 ms duplicate filter.
    /// </summary>
    private int _lastId = -1;
    private DateTime _lastFire = DateTime.MinValue;

    public GlobalHotkeyService(Action<int> onHotkey, Action<string> log)
    {
        _onHotkey = onHotkey;
        _log = log;
        // The window is created here, so the constructing thread is the one that receives
        // WM_HOTKEY.
        _window = new HotkeyWindow(Dispatch);
    }

    /// <summary>
    /// Order matters: UnregisterAll also removes the hook, so the hook is installed last. A failed
    /// registration is only logged, and the hook still recognizes the four built-in combos.
    /// </summary>
    public void RegisterAll()
    {
        UnregisterAll();

        ShiftF10Registered = TryRegister(AppController.HotkeyToggleMenu,
            NativeMethods.MOD_SHIFT | NativeMethods.MOD_NOREPEAT,
            (uint)Keys.F10,
            "Shift+F10");
        TryRegister(AppController.HotkeyClickThrough,
            NativeMethods.MOD_SHIFT | NativeMethods.MOD_CONTROL | NativeMethods.MOD_NOREPEAT,
            (uint)Keys.F10,
            "Ctrl+Shift+F10");
        TryRegister(AppController.HotkeyControlPanel,
            NativeMethods.MOD_SHIFT | NativeMethods.MOD_CONTROL | NativeMethods.MOD_NOREPEAT,
            (uint)Keys.P,
            "Ctrl+Shift+P");
        TryRegister(AppController.HotkeyForceReset,
            NativeMethods.MOD_SHIFT | NativeMethods.MOD_CONTROL | NativeMethods.MOD_NOREPEAT,
            (uint)Keys.H,
            "Ctrl+Shift+H");

        // Add-on combos get MOD_NOREPEAT like the built-in ones, so holding the keys produces a
        // single WM_HOTKEY.
        foreach (var b in _addonBindings)
        {
            TryRegister(b.Id, b.Modifiers | NativeMethods.MOD_NOREPEAT, b.Vk, b.Name);
        }

        InstallKeyboardHook();
    }

    /// <summary>
    /// Combos that fail to parse are logged and skipped, and the rest are numbered in input order.
    /// For example, three valid items get ids 100, 101 and 102, and a skipped item uses no id.
    /// </summary>
    public void SetAddonHotkeys(IEnumerable<(string Id, string Combo, Action Callback)> items)
    {
        // The old bindings are released while they are still known, whatever their ids.
        UnregisterAll();
        _addonBindings.Clear();
        // Add-on ids start at 100.
        var nextId = 100;
        foreach (var item in items)
        {
            if (!TryParseCombo(item.Combo, out var mods, out var vk))
            {
                _log($"Addon hotkey '{item.Id}' ignored (could not parse '{item.Combo}').");
                continue;
            }

            _addonBindings.Add(new AddonBinding
            {
                Id = nextId++,
                Name = $"{item.Id} ({item.Combo})",
                Modifiers = mods,
                Vk = vk,
                Callback = item.Callback,
            });
        }

        RegisterAll();
    }

    public void UnregisterAll()
    {
        // The built-in ids are taken as the whole range from HotkeyToggleMenu to HotkeyForceReset.
        // Ids 100 to 159 are then cleared whether or not they are bound.
        for (var i = AppController.HotkeyToggleMenu; i <= AppController.HotkeyForceReset; i++)
        {
            NativeMethods.UnregisterHotKey(_window.Handle, i);
        }

        for (var id = 100; id < 160; id++)
        {
            NativeMethods.UnregisterHotKey(_window.Handle, id);
        }

        // Add-ons beyond the sixtieth have ids past that range.
        foreach (var b in _addonBindings)
        {
            NativeMethods.UnregisterHotKey(_window.Handle, b.Id);
        }

        ShiftF10Registered = false;
        RemoveKeyboardHook();
    }

    /// <summary>
    /// Clears any registration under this id on the window before registering. On failure it reads
    /// the Win32 error at once, before another call can overwrite it.
    /// </summary>
    private bool TryRegister(int id, uint mods, uint vk, string name)
    {
        NativeMethods.UnregisterHotKey(_window.Handle, id);
        var ok = NativeMethods.RegisterHotKey(_window.Handle, id, mods, vk);
        if (ok)
        {
            _log($"Global hotkey registered: {name}");
        }
        else
        {
            var err = Marshal.GetLastWin32Error();
            _log($"Global hotkey FAILED ({name}) err={err} — LL hook covers Shift+F10; Ctrl+Shift+P / Ctrl+Shift+H remain as alternates.");
        }

        return ok;
    }

    /// <summary>
    /// Does nothing when a hook is already installed. Thread id 0 makes the hook cover keyboard
    /// input for the whole desktop.
    /// </summary>
    private void InstallKeyboardHook()
    {
        if (_hook != IntPtr.Zero)
        {
            return;
        }

        // The delegate is stored in the field before the native call so that it stays alive as
        // long as the hook does.
        _hookProc = HookCallback;

        _hook = NativeMethods.SetWindowsHookEx(
            NativeMethods.WH_KEYBOARD_LL,
            _hookProc,
            NativeMethods.GetModuleHandle(null),
            0);

        // Fallback: NULL moduleName can fail under some runtimes; try exe module.
        if (_hook == IntPtr.Zero)
        {
            try
            {
                using var curProcess = Process.GetCurrentProcess();
                using var module = curProcess.MainModule;
                if (module is not null)
                {
                    _hook = NativeMethods.SetWindowsHookEx(
                        NativeMethods.WH_KEYBOARD_LL,
                        _hookProc,
                        NativeMethods.GetModuleHandle(module.ModuleName),
                        0);
                }
            }
            catch
            {
                // ignore module-name fallback failures
            }
        }

        // On failure, the logged error is whatever the last failing native call left behind.
        UsingKeyboardHook = _hook != IntPtr.Zero;
        _log(UsingKeyboardHook
            ? "Low-level keyboard hook active (Shift+F10 works under game focus)."
            : $"Keyboard hook FAILED err={Marshal.GetLastWin32Error()}");
    }

    /// <summary>
    /// Clearing _keysDown means the first key-down after the hook is reinstalled counts as a press.
    /// </summary>
    private void RemoveKeyboardHook()
    {
        if (_hook != IntPtr.Zero)
        {
            NativeMethods.UnhookWindowsHookEx(_hook);
            _hook = IntPtr.Zero;
        }

        UsingKeyboardHook = false;
        _hookProc = null;
        _keysDown.Clear();
    }

    /// <summary>
    /// Runs for every keyboard event on the desktop and never swallows one: each event is passed on
    /// with CallNextHookEx.
    /// </summary>
    private nint HookCallback(int nCode, nint wParam, nint lParam)
    {
        const int VK_SHIFT_KEY = (int)Keys.ShiftKey;
        const int VK_CONTROL_KEY = (int)Keys.ControlKey;
        const int VK_ALT_KEY = (int)Keys.Menu;

        // A negative nCode must be passed on without being processed.
        if (nCode >= 0)
        {
            var msg = (int)wParam;
            var info = Marshal.PtrToStructure<NativeMethods.KBDLLHOOKSTRUCT>(lParam);
            var vk = (int)info.vkCode;
            // Windows sends the SYS variants while Alt is held and for F10, so both kinds of
            // message count as down or up.
            var down = msg is NativeMethods.WM_KEYDOWN or NativeMethods.WM_SYSKEYDOWN;
            var up = msg is NativeMethods.WM_KEYUP or NativeMethods.WM_SYSKEYUP;
            // A held key repeats its key-down with no key-up between; like MOD_NOREPEAT on the
            // registered hotkeys, only the first one counts as a press.
            if (up)
            {
                _keysDown.Remove(vk);
            }
            else if (down && !_keysDown.Add(vk))
            {
                // _keysDown.Add fails for a key that is already held, so the second and later
                // key-downs of a held F10 count as neither down nor up.
                down = false;
            }

            // Low-level hooks report the left and right variants of Shift, Ctrl and Alt.
            if (vk is VK_SHIFT_KEY or (int)Keys.LShiftKey or (int)Keys.RShiftKey)
            {
                // The generic and sided codes share one flag, so releasing either Shift key clears
                // it even while the other is still held.
                if (down)
                {
                    _shiftDown = true;
                }
                else if (up)
                {
                    _shiftDown = false;
                }
            }

            if (vk is VK_CONTROL_KEY or (int)Keys.LControlKey or (int)Keys.RControlKey)
            {
                if (down)
                {
                    _ctrlDown = true;
                }
                else if (up)
                {
                    _ctrlDown = false;
                }
            }

            if (vk is VK_ALT_KEY or (int)Keys.LMenu or (int)Keys.RMenu)
            {
                if (down)
                {
                    _altDown = true;
                }
                else if (up)
                {
                    _altDown = false;
                }
            }

            // Addon hotkeys use the configured vk.
            if (down)
            {
                // Ctrl, Shift and Alt must match the binding exactly, so Ctrl+F5 does not fire
                // while Shift is also held; MOD_WIN is not compared on this path.
                foreach (var addon in _addonBindings)
                {
                    var needCtrl = (addon.Modifiers & NativeMethods.MOD_CONTROL) != 0;
                    var needShift = (addon.Modifiers & NativeMethods.MOD_SHIFT) != 0;
                    var needAlt = (addon.Modifiers & NativeMethods.MOD_ALT) != 0;
                    if (vk == (int)addon.Vk
                        && _ctrlDown == needCtrl
                        && _shiftDown == needShift
                        && _altDown == needAlt)
                    {
                        // When registration succeeded, the same press also arrives as WM_HOTKEY,
                        // and Dispatch keeps only one.
                        Dispatch(addon.Id);
                    }
                }
            }

            // Alt is not checked for the built-in combos, so Alt+Shift+F10 still dispatches
            // HotkeyToggleMenu here.
            if (down && vk == (int)Keys.F10 && _shiftDown)
            {
                // Ctrl+Shift+F10 goes to the click-through id, as on the RegisterHotKey path, so
                // Dispatch drops the duplicate when both report one press.
                if (_ctrlDown)
                {
                    Dispatch(AppController.HotkeyClickThrough);
                }
                else
                {
                    Dispatch(AppController.HotkeyToggleMenu);
                }
            }
            else if (down && vk == (int)Keys.P && _shiftDown && _ctrlDown)
            {
                Dispatch(AppController.HotkeyControlPanel);
            }
            else if (down && vk == (int)Keys.H && _shiftDown && _ctrlDown)
            {
                Dispatch(AppController.HotkeyForceReset);
            }
        }

        return NativeMethods.CallNextHookEx(_hook, nCode, wParam, lParam);
    }

    /// <summary>
    /// Only a repeat of the same id is filtered. With presses at 0, 200 and 300 ms, the first
    /// fires, the second is dropped and the third fires, because _lastFire moves only when a press
    /// fires.
    /// </summary>
    private void Dispatch(int id)
    {
        var now = DateTime.UtcNow;
        if (id == _lastId && (now - _lastFire).TotalMilliseconds < 280)
        {
            return;
        }

        _lastId = id;
        _lastFire = now;

        // Marshal onto the first open form's UI thread when one exists.
        try
        {
            // The binding is looked up before the call is queued, so the callback that runs is the
            // one bound at press time, even if SetAddonHotkeys replaces the list first.
            var addon = _addonBindings.FirstOrDefault(b => b.Id == id);
            if (Application.OpenForms.Count > 0)
            {
                // OpenForms[0] is simply the first listed form. BeginInvoke queues the call on its
                // thread and returns without waiting.
                var anchor = Application.OpenForms[0];
                if (anchor is not null && anchor.IsHandleCreated && !anchor.IsDisposed)
                {
                    anchor.BeginInvoke(new Action(() =>
                    {
                        if (addon is not null)
                        {
                            addon.Callback();
                        }
                        else
                        {
                            _onHotkey(id);
                        }
                    }));
                    return;
                }
            }

            // When there is no usable form, the handler runs directly on the calling thread, which
            // is the hook's or the window's thread.
            if (addon is not null)
            {
                addon.Callback();
            }
            else
            {
                _onHotkey(id);
            }
        }
        catch (Exception ex)
        {
            // Catches failures of a direct call or of BeginInvoke. An exception thrown later
            // inside the queued delegate is raised on the UI thread instead.
            _log($"Hotkey {id} failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Splits on '+', trims each token and drops empty ones. Ctrl or Control, Shift, Alt and Win or
    /// Windows set modifier bits, ignoring case; any other token must parse as a Keys name, and the
    /// last such token wins. "Ctrl+Shift+F5" gives MOD_CONTROL and MOD_SHIFT with F5's code.
    /// "Ctrl+Shift" fails because it has no key, and an unknown token fails the whole combo.
    /// </summary>
    private static bool TryParseCombo(string combo, out uint modifiers, out uint vk)
    {
        modifiers = 0;
        vk = 0;
        if (string.IsNullOrWhiteSpace(combo))
        {
            return false;
        }

        var parts = combo.Split('+').Select(p => p.Trim()).Where(p => p.Length > 0);
        var keyToken = Keys.None;
        foreach (var raw in parts)
        {
            var p = raw.Replace("Control", "Ctrl", StringComparison.OrdinalIgnoreCase);
            if (p.Equals("Ctrl", StringComparison.OrdinalIgnoreCase))
            {
                modifiers |= NativeMethods.MOD_CONTROL;
            }
            else if (p.Equals("Shift", StringComparison.OrdinalIgnoreCase))
            {
                modifiers |= NativeMethods.MOD_SHIFT;
            }
            else if (p.Equals("Alt", StringComparison.OrdinalIgnoreCase))
            {
                modifiers |= NativeMethods.MOD_ALT;
            }
            else if (p.Equals("Win", StringComparison.OrdinalIgnoreCase)
                     || p.Equals("Windows", StringComparison.OrdinalIgnoreCase))
            {
                modifiers |= NativeMethods.MOD_WIN;
            }
            else
            {
                if (Enum.TryParse<Keys>(p, true, out var parsedKey))
                {
                    keyToken = parsedKey;
                }
                else
                {
                    return false;
                }
            }
        }

        if (keyToken == Keys.None)
        {
            return false;
        }

        // Masking with Keys.KeyCode strips any modifier flag bits from the parsed value and leaves
        // the virtual-key code; a result of 0 is rejected.
        vk = (uint)(keyToken & Keys.KeyCode);
        return vk != 0;
    }

    public void Dispose()
    {
        // Hotkeys and the hook are removed before the window handle goes, because the
        // registrations belong to that handle.
        UnregisterAll();
        // Mono's X11 driver throws destroying a window that belongs to no Control, so there the
        // hidden hotkey window is let go instead.
        if (NativeMethods.HWND_MESSAGE == IntPtr.Zero)
            _window.ReleaseHandle();
        else
            _window.DestroyHandle();
    }
}
