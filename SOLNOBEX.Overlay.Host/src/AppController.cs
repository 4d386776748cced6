/*
 * Builds and wires the running host. It locates an install root and a per-user application-data
 * folder, then creates the settings store, localization, overlay, menu and control panel forms and
 * their services. Add-ons receive callbacks that let them redraw, hide the menu or block game
 * input. Start shows a splash while hotkeys are registered and add-ons load, then reveals the
 * transparent layer and the panel. Construction, reload and enable toggling all read and rewrite
 * the "DisabledAddons" setting, a semicolon-separated, case-insensitive set of add-on names and
 * DLL file names.
 */
namespace SOLNOBEX.Overlay.Host;
using SOLNOBEX.Overlay.Host.Services;
using SCOverlay.API;

/// <summary>Total orchestration: overlay, menu, control panel, services, add-on services, hotkeys.</summary>
public sealed class AppController : IDisposable
{
    public SettingsStore Settings { get; }
    public LocalizationService Localization { get; }
    public OverlayForm Overlay { get; }
    public OverlayMenuForm Menu { get; }
    public ControlPanelForm Panel { get; }
    public AddonHostService Host { get; }
    public WindowService Windows { get; }
    public SoundService Sound { get; }
    public Addons.AddonLoader Loader { get; }
    public NyxThemeService Nyx { get; }
    public SpielPfadeService Spiel { get; }

    /// <summary>Custom .addon packages (copied here after Help → Install add-on ZIP).</summary>
    public string PackagesRoot => Path.Combine(_installRoot, "addons", "packages");

    /// <summary>
    /// Resolved once in the constructor by ResolveApiDll, which throws FileNotFoundException when
    /// no candidate exists, so construction fails before any form is created.
    /// </summary>
    public string ApiDllPath { get; }

    /// <summary>
    /// Found by walking up from the application base directory; add-on discovery and PackagesRoot
    /// both start here.
    /// </summary>
    private readonly string _installRoot;
    /// <summary>
    /// Per-user folder holding settings.json, debug.log and an addons subfolder.
    /// </summary>
    private readonly string _dataRoot;
    private readonly NotifyIcon _tray;
    private Icon? _trayIcon;
    /// <summary>
    /// Time and count of recent Scroll Lock presses, used only by PollBackupHotkey to detect a
    /// double press.
    /// </summary>
    private DateTime _lastScrollLock = DateTime.MinValue;
    private int _scrollLockCount = 0;
    /// <summary>
    /// These are created by RegisterGlobalHotkeys and released by UnregisterGlobalHotkeys, except
    /// _filter, which is created once and kept.
    /// </summary>
    private HotkeyMessageFilter? _filter;
    private GlobalHotkeyService? _hotkeys;
    private AddonWindowEnhancer? _windowEnhancer;
    private WorkbenchLiveRefresh? _workbenchLive;

    /// <summary>
    /// Ids dispatched by HandleHotkey; ids 2 and 4 both run ForceResetOverlay.
    /// </summary>
    public const int HotkeyToggleMenu = 1;
    public const int HotkeyClickThrough = 2;
    public const int HotkeyControlPanel = 3;
    public const int HotkeyForceReset = 4;

    public AppController()
    {
        _installRoot = FindInstallRoot();
        _dataRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "SOLNOBEX Overlay");
        // PackagesRoot depends on _installRoot, so these directories can only be created after the
        // assignment above.
        Directory.CreateDirectory(_dataRoot);
        Directory.CreateDirectory(PackagesRoot);
        Directory.CreateDirectory(Path.Combine(_dataRoot, "addons"));

        // The settings store must exist before EnsureSafeDefaultDisabledAddons, which reads and
        // rewrites it.
        Settings = new SettingsStore(Path.Combine(_dataRoot, "settings.json"));
        Localization = new LocalizationService();
        EnsureSafeDefaultDisabledAddons();
        ApiDllPath = ResolveApiDll();

        Overlay = new OverlayForm();
        Menu = new OverlayMenuForm();
        Nyx = new NyxThemeService();
        Spiel = new SpielPfadeService();
        Sound = new SoundService(HostLog);
        // The callback's flag chooses the action: true hides the menu, false shows it if it is not
        // already visible. Both are queued with Overlay.BeginInvoke onto the overlay's UI thread.
        Windows = new WindowService(Overlay, HostLog, passthrough =>
        {
            if (passthrough)
                Overlay.BeginInvoke(new Action(Menu.HideMenu));
            else
                Overlay.BeginInvoke(new Action(() =>
                {
                    if (!Menu.Visible)
                        Menu.ShowMenu();
                }));
        });
        // Each callback handed to add-ons first checks IsHandleCreated, because BeginInvoke needs
        // a window handle. It then queues the work on the form's thread, so add-ons can call it
        // from any thread.
        Host = new AddonHostService(Settings, Localization, Windows, Sound, Nyx, Spiel,
            Path.Combine(_dataRoot, "debug.log"),
            invalidate: () =>
            {
                if (Overlay.IsHandleCreated)
                    Overlay.BeginInvoke(new Action(() => Overlay.Invalidate()));
                // Buttons are rebuilt only while the menu is visible; a hidden menu is rebuilt
                // when it is next shown.
                if (Menu.IsHandleCreated && Menu.Visible)
                    Menu.BeginInvoke(new Action(Menu.RebuildButtons));
            },
            hideMenu: () =>
            {
                if (Menu.IsHandleCreated)
                    Menu.BeginInvoke(new Action(Menu.HideMenu));
            },
            blockGameInput: block =>
            {
                if (Overlay.IsHandleCreated)
                    Overlay.BeginInvoke(new Action(() =>
                    {
                        if (block) Menu.ShowMenu();
                        else Menu.HideMenu();
                    }));
            },
            getDpi: () => Overlay.DeviceDpi / 96f,
            getCoreHotkey: () => Settings.Get("CoreToggleHotkey", "Shift+F10"));
        Loader = new Addons.AddonLoader(Host, ApiDllPath, HostLog);

        // Lambdas make the forms read Loader.Loaded at call time, so they see the list produced by
        // the latest reload.
        Overlay.GetAddons = () => Loader.Loaded;
        Overlay.ExtraPaint = (g, b) => Host.RaisePaintOverlay(g, b);
        Menu.GetAddons = () => Loader.Loaded;
        Menu.GetMenuOwner = () => Host.MenuOwner;
        Menu.GetMenuOnBack = () => Host.MenuOnBack;
        Menu.RequestShowControlPanel = ShowPanel;
        Menu.Translate = Localization.T;
        Menu.Host = Host;
        // On close, every enabled add-on without a load error is told it is hidden. Each call's
        // exception is swallowed so one failing add-on does not stop the rest.
        Menu.MenuClosed += () =>
        {
            foreach (var a in Loader.Loaded.Where(x => x.Enabled && x.LoadError == null))
                try { a.Instance.OnOverlayVisibilityChanged(false); } catch { }
        };

        // Message and title pass through Localization.T before display, so add-ons can send
        // untranslated keys.
        Windows.ToastRequested += (msg, title, level, sec) =>
        {
            if (Overlay.IsHandleCreated)
                Overlay.BeginInvoke(new Action(() =>
                    Overlay.ShowToast(Localization.T(msg), Localization.T(title), level, sec)));
        };
        Windows.HudNotificationRequested += opts =>
        {
            // The text is translated in place on the options object, and only when it is non-null.
            if (opts.Text != null)
                opts.Text = Localization.T(opts.Text);
            if (Overlay.IsHandleCreated)
                Overlay.BeginInvoke(new Action(() => Overlay.ShowHudNotification(opts)));
        };

        // Created last because the panel receives this controller and may read any of the
        // properties assigned above.
        Panel = new ControlPanelForm(this);

        _trayIcon = LoadAppIcon();
        _tray = new NotifyIcon
        {
            Visible = true,
            Text = "SOLNOBEX Navigator",
            Icon = _trayIcon ?? SystemIcons.Application
        };
        var menu = new ContextMenuStrip();
        menu.Items.Add("Open Control Panel", null, (_, _) => ShowPanel());
        menu.Items.Add("Toggle Menu (Shift+F10)", null, (_, _) => ToggleMenu());
        menu.Items.Add("Open Refinery Timer", null, (_, _) => OpenRefineryQuick());
        menu.Items.Add("Force-Reset Overlay (Ctrl+Shift+H)", null, (_, _) => ForceResetOverlay());
        menu.Items.Add("Hide HUD Layer", null, (_, _) =>
        {
            Overlay.LayerVisible = false;
        });
        menu.Items.Add("Show HUD Layer", null, (_, _) =>
        {
            Overlay.LayerVisible = true;
        });
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Exit", null, (_, _) => Exit());
        _tray.ContextMenuStrip = menu;
        _tray.DoubleClick += (_, _) => ShowPanel();
    }

    /// <summary>
    /// Startup order matters: the layer is prepared and hotkeys registered before add-ons load, and
    /// the overlay and panel appear only after the splash closes.
    /// </summary>
    public void Start()
    {
        using (var splash = new SplashForm())
        {
            splash.Show();
            // Pumps messages once so the splash paints before the blocking work below.
            Application.DoEvents();
            Overlay.PrepareTransparentLayer();
            RegisterGlobalHotkeys();
            ReloadAddons();
            // After loading, the splash stays up to 1600 ms, pumping messages every 16 ms; it ends
            // early if the user closes it.
            var deadline = DateTime.UtcNow.AddMilliseconds(1600);
            while (!splash.IsDisposed && splash.Visible && DateTime.UtcNow < deadline)
            {
                Application.DoEvents();
                Thread.Sleep(16);
            }
            if (!splash.IsDisposed && splash.Visible)
                splash.Close();
        }
        Overlay.ShowTransparentLayer();
        Panel.Show();
        Host.LogInfo("SOLNOBEX Navigator started. InstallRoot=" + _installRoot);
        Host.LogInfo("API: " + ApiDllPath);
        Host.LogInfo($"Game.log known={Spiel.Bekannt} path={Spiel.GameLog}");
        Host.LogInfo($"Localization dictionary entries≈{Localization.DictionaryCount}");
        Host.LogInfo("Hotkeys: Shift+F10 menu (global) | Esc closes | Ctrl+Shift+H force-reset | Ctrl+Shift+P panel | ScrollLock×2 backup");
    }

    /// <summary>
    /// Rereads the disabled set, lets the loader rediscover add-ons under the install root, then
    /// registers localizations and refreshes every view.
    /// </summary>
    public void ReloadAddons()
    {
        // Parsing trims entries and drops empty ones. For example, " A; ;b " yields {"A","b"}, and
        // the comparer makes "a" match "A".
        var disabled = new HashSet<string>(
            Settings.Get("DisabledAddons", "").Split(';').Select(s => s.Trim()).Where(s => s.Length > 0),
            StringComparer.OrdinalIgnoreCase);

        Loader.DiscoverAndLoad(_installRoot, disabled);

        // Only add-ons that are enabled and loaded without error contribute localizations; a
        // throwing add-on is skipped silently.
        foreach (var addon in Loader.Loaded.Where(a => a.Enabled && a.LoadError == null))
        {
            try
            {
                var loc = addon.Instance.GetLocalizations();
                Localization.RegisterAddonLocalizations(loc);
            }
            catch
            {
            }
        }

        Overlay.Invalidate();

        if (Menu.Visible)
            Menu.RebuildButtons();
        // The panel refresh is queued rather than run inline, and only once the panel has a
        // handle.
        if (Panel.IsHandleCreated)
            Panel.BeginInvoke(new Action(Panel.RefreshAddons));
    }

    /// <summary>
    /// Persists the new state under both of the add-on's keys, then initialises or notifies the
    /// add-on as the current state requires, and finally refreshes overlay, menu and panel.
    /// </summary>
    public void SetAddonEnabled(Addons.LoadedAddon addon, bool enabled)
    {
        var wasEnabled = addon.Enabled;
        addon.Enabled = enabled;
        var disabled = new HashSet<string>(
            Settings.Get("DisabledAddons", "").Split(';').Select(s => s.Trim()).Where(s => s.Length > 0),
            StringComparer.OrdinalIgnoreCase);
        // Both the display name and the DLL file name act as keys. For example, Name "Foo" with
        // file "Foo.Addon.dll" adds or removes "Foo" and "Foo.Addon".
        foreach (var key in new[] { addon.Instance.Name, Path.GetFileNameWithoutExtension(addon.DllPath) })
        {
            if (string.IsNullOrWhiteSpace(key)) continue;
            if (enabled) disabled.Remove(key);
            else disabled.Add(key);
        }

        // Saved before Initialize runs; the catch block below rewrites the setting if
        // initialisation throws.
        Settings.Set("DisabledAddons", string.Join(';', disabled));

        try
        {
            // Initialize runs when turning on an add-on that had failed, so an errored add-on can
            // be retried by toggling it on again, or one that was off and not initialised; one
            // still initialised, running or disabled without a shutdown, is not initialised twice.
            if (enabled && (addon.LoadError != null || !wasEnabled && !addon.Initialized))
            {
                addon.Instance.Initialize(Host);
                addon.Initialized = true;
                addon.LoadError = null;
                try { Localization.RegisterAddonLocalizations(addon.Instance.GetLocalizations()); } catch { }
            }
            else if (!enabled && wasEnabled && addon.LoadError == null)
            {
                try { addon.Instance.OnOverlayVisibilityChanged(false); } catch { }
                // Only the compass add-on is shut down on disable; every other add-on stays
                // initialised and just receives the hidden notification, so re-enabling it does not
                // call Initialize again.
                if (IsCompassAddon(addon))
                {
                    try { addon.Instance.Shutdown(); } catch { }
                    addon.Initialized = false;
                }
            }
        }
        catch (Exception ex)
        {
            // On failure the add-on is left enabled with LoadError set and both keys cleared from
            // the disabled set. It therefore shows as errored rather than off, and turning it on
            // again retries Initialize.
            Host.LogError("Enable/initialize failed for " + addon.Instance.Name, ex);
            addon.LoadError = ex.Message;
            addon.Enabled = true;
            disabled.Remove(addon.Instance.Name);
            var file = Path.GetFileNameWithoutExtension(addon.DllPath);
            if (!string.IsNullOrWhiteSpace(file)) disabled.Remove(file);
            Settings.Set("DisabledAddons", string.Join(';', disabled));
        }

        Overlay.Invalidate();
        if (Menu.Visible)
            Menu.RebuildButtons();
        if (Panel.IsHandleCreated)
            Panel.BeginInvoke(new Action(Panel.RefreshAddons));
    }

    /// <summary>
    /// Installer exceptions propagate to the caller without a reload; on success every add-on is
    /// reloaded so the new package is discovered.
    /// </summary>
    public string InstallAddonZip(string zipPath)
    {
        var installed = Addons.AddonPackageInstaller.InstallZip(zipPath, PackagesRoot);
        Host.LogInfo("Installed ZIP -> " + installed);
        ReloadAddons();
        return installed;
    }

    /// <summary>
    /// Shows or reactivates the panel, pushes it to the foreground, then refreshes its add-on list
    /// synchronously.
    /// </summary>
    public void ShowPanel()
    {
        if (Panel.Visible)
            Panel.Activate();
        else
        {
            Panel.Show();
            Panel.Activate();
        }
        BringUiForward(Panel);
        Panel.RefreshAddons();
    }

    /// <summary>
    /// Hiding returns early without notifying add-ons, because the MenuClosed handler does that;
    /// showing notifies each healthy add-on with true.
    /// </summary>
    public void ToggleMenu()
    {
        if (Menu.Visible)
        {
            Menu.HideMenu();
            return;
        }
        Menu.ShowMenu();
        BringUiForward(Menu);
        foreach (var addon in Loader.Loaded.Where(x => x.Enabled && x.LoadError == null))
            try { addon.Instance.OnOverlayVisibilityChanged(true); } catch { }
    }

    /// <summary>
    /// Any failure is swallowed, so callers never see an exception from raising a window.
    /// </summary>
    private static void BringUiForward(Form form)
    {
        try
        {
            // ForceForeground needs form.Handle, so the handle is created first if it does not
            // exist yet.
            if (!form.IsHandleCreated)
                form.CreateControl();
            form.Show();
            // Restores a minimized window before it is raised.
            form.WindowState = FormWindowState.Normal;
            NativeMethods.ForceForeground(form.Handle);
            form.Activate();
            form.BringToFront();
        }
        catch
        {
        }
    }

    /// <summary>Navigate Common & Basics → Refinery Timer (same as Navigator | Overview).</summary>
    public void OpenRefineryQuick()
    {
        // The menu is shown first so the add-on's navigation has a visible menu to render into.
        if (!Menu.Visible)
            Menu.ShowMenu();
        try
        {
            // Matches on a case-insensitive substring of either the add-on name or its DLL path,
            // and takes the first enabled, error-free hit.
            var addon = Loader.Loaded.FirstOrDefault(a =>
                a.Enabled && a.LoadError == null &&
                (a.Instance.Name.Contains("Refinery", StringComparison.OrdinalIgnoreCase) ||
                 a.DllPath.Contains("Refinery", StringComparison.OrdinalIgnoreCase)));
            if (addon == null)
            {
                Windows.ShowToast("Refinery Timer is not loaded or enabled.", "SOLNOBEX Navigator", NotificationLevel.Warning, 4);
                return;
            }
            // Navigation has two steps. The root or Refinery-labelled button is clicked, or the
            // first button if none matches, and messages are pumped so the add-on can update. The
            // button list is then queried again, because it may have changed, before an Overview
            // or Timer button is clicked.
            var buttons = addon.Instance.GetMainMenuButtons().ToList();
            var home = buttons.FirstOrDefault(b => b.Id.Contains("root", StringComparison.OrdinalIgnoreCase) ||
                                                   (b.GetLabel?.Invoke() ?? "").Contains("Refinery", StringComparison.OrdinalIgnoreCase))
                       ?? buttons.FirstOrDefault();
            // With no buttons, home is null and nothing is clicked; the second lookup can likewise
            // find nothing.
            home?.OnClick?.Invoke();
            Application.DoEvents();
            buttons = addon.Instance.GetMainMenuButtons().ToList();
            var timers = buttons.FirstOrDefault(b =>
                b.Id.Contains("showTimers", StringComparison.OrdinalIgnoreCase) ||
                (b.GetLabel?.Invoke() ?? "").Contains("Overview", StringComparison.OrdinalIgnoreCase) ||
                (b.GetLabel?.Invoke() ?? "").Contains("Timer", StringComparison.OrdinalIgnoreCase));
            timers?.OnClick?.Invoke();
            Menu.RebuildButtons();
        }
        catch (Exception ex)
        {
            Host.LogError("Refinery quick-open failed", ex);
            Windows.ShowToast(Localization.T("Could not open Refinery: " + ex.Message), "SOLNOBEX Navigator", NotificationLevel.Error, 5);
        }
    }

    /// <summary>
    /// Hides the menu, takes menu control back from any add-on, resets the overlay and dismisses
    /// the filter overlay and any open pickers before the toast. Any exception is logged, not
    /// rethrown.
    /// </summary>
    public void ForceResetOverlay()
    {
        try
        {
            Menu.HideMenu();
            Host.ReleaseMenuControl();
            Overlay.ForceReset();
            Windows.HideFilterOverlay();
            ChromakeySupport.DismissStuckPickers();
            Windows.ShowToast("Overlay reset — menu closed, HUD click-through restored.",
                "SOLNOBEX Navigator", NotificationLevel.Warning, 3);
            Host.LogInfo("Force-reset overlay invoked.");
        }
        catch (Exception ex)
        {
            Host.LogError("Force-reset failed", ex);
        }
    }

    /// <summary>
    /// An add-on registered as exclusive hotkey owner takes the toggle-menu id instead of the menu;
    /// ids outside the four constants are ignored.
    /// </summary>
    public void HandleHotkey(int id)
    {
        switch (id)
        {
            case HotkeyToggleMenu:
                if (Host.ExclusiveHotkeyOwner != null)
                    try { Host.ExclusiveHotkeyOwner.OnExclusiveHotkey(); }
                    catch (Exception ex) { Host.LogError("OnExclusiveHotkey failed", ex); }
                else
                    ToggleMenu();
                break;
            case HotkeyClickThrough:
            case HotkeyForceReset:
                ForceResetOverlay();
                break;
            case HotkeyControlPanel:
                ShowPanel();
                break;
        }
    }

    /// <summary>
    /// Bit 0 of GetAsyncKeyState reports a press since the previous query. Presses at 0 ms and 300
    /// ms give a count of 2 and toggle the menu, while a gap over 500 ms restarts the count at 1.
    /// The count resets to 0 after each toggle.
    /// </summary>
    public void PollBackupHotkey()
    {
        const int VK_SCROLL = 0x91;
        // The poll timer outlives Exit and Dispose, so the backup key is released with the others.
        if (_hotkeys == null) return;
        if ((NativeMethods.GetAsyncKeyState(VK_SCROLL) & 1) == 0) return;
        var now = DateTime.UtcNow;
        if ((now - _lastScrollLock).TotalMilliseconds <= 500) _scrollLockCount++;
        else _scrollLockCount = 1;
        _lastScrollLock = now;
        if (_scrollLockCount >= 2)
        {
            _scrollLockCount = 0;
            ToggleMenu();
        }
    }

    /// <summary>
    /// A null name or path counts as empty, so the check never throws on either.
    /// </summary>
    private static bool IsCompassAddon(Addons.LoadedAddon addon)
    {
        var name = addon.Instance.Name ?? "";
        var file = addon.DllPath ?? "";
        return name.Contains("Compass", StringComparison.OrdinalIgnoreCase) ||
               file.Contains("SOLNOBEX.Compass", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Each flagged block runs once per settings file, because its flag is saved as "1". On fresh
    /// settings all four run in order, so the compass names removed by the v5 block are added back
    /// by v6 and end up disabled. Later user changes are kept because every flag is already set.
    /// </summary>
    private void EnsureSafeDefaultDisabledAddons()
    {
        var disabled = new HashSet<string>(
            Settings.Get("DisabledAddons", "").Split(';').Select(s => s.Trim()).Where(s => s.Length > 0),
            StringComparer.OrdinalIgnoreCase);

        if (Settings.Get("DefaultsApplied_v3", "") != "1")
        {
            // First launch only: keep diagnostics/noisy samples disabled.
            disabled.Add("API Test Suite");
            disabled.Add("SOLNOBEX Sample HUD");
            Settings.Set("DefaultsApplied_v3", "1");
        }

        if (Settings.Get("DefaultsApplied_v4", "") != "1")
        {
            disabled.Add("BergbauHub");
            disabled.Add("WeblinksAddon");
            disabled.Add("CitizenHaulerAddon");
            disabled.Add("Citizen Hauler");
            Settings.Set("DefaultsApplied_v4", "1");
        }

        if (Settings.Get("DefaultsApplied_v5", "") != "1")
        {
            disabled.Remove("Compass & Navigation Aids");
            disabled.Remove("SOLNOBEX.Compass");
            Settings.Set("DefaultsApplied_v5", "1");
        }
        if (Settings.Get("DefaultsApplied_v6", "") != "1")
        {
            disabled.Add("Compass & Navigation Aids");
            disabled.Add("SOLNOBEX.Compass");
            Settings.Set("DefaultsApplied_v6", "1");
        }

        // The set is written back on every start, even when no block ran.
        Settings.Set("DisabledAddons", string.Join(';', disabled));
    }

    /// <summary>
    /// Disposes any earlier hotkey, window-enhancer and live-refresh instances before creating new
    /// ones, then binds add-on hotkeys and logs whether Shift+F10 registration succeeded.
    /// </summary>
    private void RegisterGlobalHotkeys()
    {
        _hotkeys?.Dispose();
        _hotkeys = new GlobalHotkeyService(HandleHotkey, HostLog);
        _hotkeys.RegisterAll();
        _windowEnhancer?.Dispose();
        _windowEnhancer = new AddonWindowEnhancer(Localization, HostLog);
        _workbenchLive?.Dispose();
        _workbenchLive = new WorkbenchLiveRefresh(() =>
            Loader.Loaded.Where(a => a.Enabled && a.LoadError == null).Select(a => a.Instance), HostLog);
        if (_filter == null)
            _filter = new HotkeyMessageFilter(this);
        Application.AddMessageFilter(_filter);
        // Removing the handler before adding it keeps exactly one subscription across repeated
        // calls.
        Host.HotkeysChanged -= RefreshAddonHotkeys;
        Host.HotkeysChanged += RefreshAddonHotkeys;
        RefreshAddonHotkeys();
        Host.LogInfo(_hotkeys.ShiftF10Registered
            ? "Shift+F10 registered globally (RegisterHotKey). LL hook also active."
            : "Shift+F10 RegisterHotKey failed (another app may own it). Using LL keyboard hook + Ctrl+Shift+P / Ctrl+Shift+H fallbacks.");
    }

    /// <summary>
    /// Pushes the host's current add-on hotkey list to the hotkey service; this does nothing while
    /// the service is null, and errors are logged.
    /// </summary>
    private void RefreshAddonHotkeys()
    {
        try { _hotkeys?.SetAddonHotkeys(Host.GetRegisteredHotkeys()); }
        catch (Exception ex) { Host.LogError("Failed to bind addon hotkeys", ex); }
    }

    private void UnregisterGlobalHotkeys()
    {
        _hotkeys?.Dispose();
        _hotkeys = null;
        _windowEnhancer?.Dispose();
        _windowEnhancer = null;
        _workbenchLive?.Dispose();
        _workbenchLive = null;
    }

    /// <summary>
    /// Returns the first candidate that exists, or null. It is static, so callers without a
    /// controller instance can use it.
    /// </summary>
    public static string? ResolveIconPath()
    {
        var candidates = new[]
        {
            Path.Combine(AppContext.BaseDirectory, "DDSCic.ico"),
            Path.Combine(AppContext.BaseDirectory, "assets", "DDSCic.ico"),
            Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "assets", "DDSCic.ico")),
            Path.Combine(FindInstallRootStatic(), "src-dotnet", "assets", "DDSCic.ico"),
            Path.Combine(FindInstallRootStatic(), "release", "SOLNOBEX.Overlay", "DDSCic.ico"),
        };
        return candidates.FirstOrDefault(File.Exists);
    }

    /// <summary>
    /// Returns null when no icon file is found or the file cannot be loaded as an icon.
    /// </summary>
    private Icon? LoadAppIcon()
    {
        try
        {
            var path = ResolveIconPath();
            return path != null ? new Icon(path) : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Candidates are checked in order, so a DLL beside the executable wins over the copies under
    /// the install root.
    /// </summary>
    private string ResolveApiDll()
    {
        var candidates = new[]
        {
            Path.Combine(AppContext.BaseDirectory, "SCOverlay.API.dll"),
            Path.Combine(_installRoot, "src-dotnet", "SCOverlay.API", "bin", "Release", "net8.0-windows", "SCOverlay.API.dll"),
            Path.Combine(_installRoot, "src-dotnet", "lib", "SCOverlay.API.dll"),
            Path.Combine(_installRoot, "lib", "SCOverlay.API.dll"),
        };
        foreach (var c in candidates)
            if (File.Exists(c)) return c;
        throw new FileNotFoundException("SCOverlay.API.dll not found.");
    }

    /// <summary>
    /// Climbs from the base directory to the first ancestor containing addons/packages or
    /// src-dotnet. If none qualifies, the base directory itself is returned.
    /// </summary>
    private static string FindInstallRootStatic()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null)
        {
            if (Directory.Exists(Path.Combine(dir.FullName, "addons", "packages")) ||
                Directory.Exists(Path.Combine(dir.FullName, "src-dotnet")))
                return dir.FullName;
            dir = dir.Parent;
        }
        return AppContext.BaseDirectory;
    }

    private string FindInstallRoot() => FindInstallRootStatic();

    /// <summary>
    /// Host is read when the method is called, so services created before Host can be given this
    /// delegate.
    /// </summary>
    private void HostLog(string message) => Host.LogInfo(message);

    /// <summary>
    /// Releases hotkeys, unloads add-ons and owned windows, hides and disposes the tray icon, then
    /// ends the message loop.
    /// </summary>
    public void Exit()
    {
        UnregisterGlobalHotkeys();
        Loader.UnloadAll();
        Windows.DisposeOwned();
        _tray.Visible = false;
        _tray.Dispose();
        _trayIcon?.Dispose();
        Application.Exit();
    }

    /// <summary>
    /// Disposes the hotkey objects, the host service, the three forms and the tray icon.
    /// </summary>
    public void Dispose()
    {
        UnregisterGlobalHotkeys();
        Host.Dispose();
        Menu.Dispose();
        Overlay.Dispose();
        Panel.Dispose();
        _tray.Dispose();
        _trayIcon?.Dispose();
    }
}
