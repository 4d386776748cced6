/*
 * Drives AppController through TestHost with add-ons given as C# class snippets, and checks their
 * recorded Calls, the settings and the window state. The discovery, zip-install and enable tests
 * call ReloadAddons, InstallAddonZip or SetAddonEnabled directly. The hotkey tests call Start,
 * inject key states with TestHost.Press or StubKeyEvent, and run Pump so the polling and hooks see
 * them. Some tests use reflection to reach private fields, such as the hotkey window or the
 * exception guard's busy flag.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;
using SCOverlay.API;

namespace SOLNOBEX.Overlay.Host.Tests;

/// <summary>The first commit's jobs, each through AppController as Program.Main joins it.</summary>
public class JobsTests
{
    /// <summary>
    /// Finds the loaded add-on by its Name and casts it to TestAddon, whose Calls list records each
    /// callback.
    /// </summary>
    static TestAddon Of(TestHost host, string name) => (TestAddon)host.Addon(name).Instance;

    /// <summary>
    /// DisabledAddons is one semicolon-separated string. An empty setting splits into a single
    /// empty element, so Contains checks still work.
    /// </summary>
    static string[] Disabled(TestHost host) => host.App.Settings.Get("DisabledAddons", "").Split(';');

    /// <summary>Clicks the panel's button with this text, as the user does.</summary>
    static void Click(Control root, string text)
    {
        // Searches depth-first through all child controls and clicks every button whose text
        // matches, not only the first one.
        foreach (Control c in root.Controls)
        {
            if (c is Button b && b.Text == text) b.PerformClick();
            else Click(c, text);
        }
    }

    [Fact]
    public void ReloadAddons_FollowsTheDiscoveryRules()
    {
        // Thrower's Initialize throws "boom". It must still be listed, with that text as its
        // LoadError.
        using var host = new TestHost(null, "Alpha { }", "Gamma { }",
            "Thrower { public override void Initialize(IAddonHost h) { throw new Exception(\"boom\"); } }");
        var root = host.AddonsRoot;
        // Parked, Under and Retired sit in the "disabled", "_x" and "CitizenHauler" folders, and
        // none of them is among the expected names.
        TestHost.BuildAddon(root, "Parked { }", Path.Combine(root, "disabled", "Parked.dll"));
        TestHost.BuildAddon(root, "Under { }", Path.Combine(root, "_x", "Under.dll"));
        TestHost.BuildAddon(root, "Retired { }", Path.Combine(root, "CitizenHauler", "CitizenHauler.dll"));
        // A folder's own-named DLL wins over its other DLLs; a loose DLL with a folder's stem is skipped.
        TestHost.BuildAddon(root, "Beta { }");
        // Aaa.dll sorts before Beta.dll in the Beta folder. Picking the first DLL would load Aside
        // instead of Beta.
        TestHost.BuildAddon(root, "Aside { }", Path.Combine(root, "Beta", "Aaa.dll"));
        // Alpha.dll lies loose next to the Alpha folder, so Loose must not appear.
        TestHost.BuildAddon(root, "Loose { }", Path.Combine(root, "Alpha.dll"));
        Directory.CreateDirectory(Path.Combine(root, "Broken"));
        // Three bytes are no assembly. The add-on is still listed, as "Broken (failed)" with a
        // LoadError, rather than left out.
        File.WriteAllBytes(Path.Combine(root, "Broken", "Broken.dll"), new byte[] { 1, 2, 3 });
        // Gamma is disabled by setting. It is loaded, but Enabled is false and Initialize is never
        // called.
        host.App.Settings.Set("DisabledAddons", "Gamma");

        host.App.ReloadAddons();

        var names = host.App.Loader.Loaded.Select(a => a.Instance.Name).OrderBy(n => n);
        Assert.Equal(new[] { "Alpha", "Beta", "Broken (failed)", "Gamma", "Thrower" }, names);
        Assert.Equal(new[] { "Initialize" }, Of(host, "Alpha").Calls);
        Assert.False(host.Addon("Gamma").Enabled);
        Assert.Empty(Of(host, "Gamma").Calls);
        Assert.NotNull(host.Addon("Broken (failed)").LoadError);
        Assert.Equal("boom", host.Addon("Thrower").LoadError);
    }

    [Fact]
    public void InstallZip_PutsTheAddonInPackages_AndLoadsIt_OrFailsWithoutADll()
    {
        using var host = new TestHost();
        var work = Path.Combine(host.ConfigHome, "zip");
        // The DLL lies two folders deep in the archive, under pkg\Inner.
        TestHost.BuildAddon(work, "JobsZipped { }", Path.Combine(work, "pkg", "Inner", "JobsZipped.dll"));
        // A dependency that sorts before the add-on does not name the package.
        File.WriteAllBytes(Path.Combine(work, "pkg", "Inner", "Aaa.dll"), new byte[] { 1, 2, 3 });
        ZipFile.CreateFromDirectory(Path.Combine(work, "pkg"), Path.Combine(work, "good.zip"));
        Directory.CreateDirectory(Path.Combine(work, "empty", "Inner"));
        File.WriteAllText(Path.Combine(work, "empty", "Inner", "readme.txt"), "no add-on");
        // bad.zip holds only a text file.
        ZipFile.CreateFromDirectory(Path.Combine(work, "empty"), Path.Combine(work, "bad.zip"));
        // "...dll" has the stem "..", the packages folder's parent.
        Directory.CreateDirectory(Path.Combine(work, "up"));
        File.WriteAllBytes(Path.Combine(work, "up", "...dll"), new byte[] { 1, 2, 3 });
        ZipFile.CreateFromDirectory(Path.Combine(work, "up"), Path.Combine(work, "up.zip"));
        // The expected install folder is named after the DLL's stem, JobsZipped, not after the zip
        // "good" or the folder "Inner".
        var dest = Path.Combine(host.App.PackagesRoot, "JobsZipped");
        try
        {
            Assert.Equal(dest, host.App.InstallAddonZip(Path.Combine(work, "good.zip")));
            Assert.True(File.Exists(Path.Combine(dest, "JobsZipped.dll")));
            Assert.Equal(new[] { "Initialize" }, Of(host, "JobsZipped").Calls);

            // After each bad zip the packages folder must list exactly the same folders, so a
            // failed install leaves nothing behind.
            var before = Directory.GetDirectories(host.App.PackagesRoot);
            foreach (var (zip, message) in new[] { ("bad.zip", "ZIP does not contain an addon DLL."),
                         ("up.zip", "Addon DLL name is not a valid package name.") })
            {
                var error = "";
                // Only InvalidOperationException is caught. With no exception the error stays ""
                // and the assert fails; any other type fails the test.
                try { host.App.InstallAddonZip(Path.Combine(work, zip)); }
                catch (InvalidOperationException ex) { error = ex.Message; }
                Assert.Equal(message, error);
                Assert.Equal(before, Directory.GetDirectories(host.App.PackagesRoot));
            }
        }
        finally
        {
            // The installed package lies under PackagesRoot, not in the zip work folder, so it is
            // deleted even when an assertion fails.
            Directory.Delete(dest, true);
        }
    }

    [Fact]
    public void SetAddonEnabled_WritesNameAndStem_Initialises_AndRecordsAFailedInitialize()
    {
        // Discovered disabled; Initialize throws on its first call only.
        using var host = new TestHost(null, "Tog { int n; public override string Name => \"Toggle Me\"; " +
            "public override void Initialize(IAddonHost h) { if (++n == 1) throw new Exception(\"again\"); base.Initialize(h); } }");
        // The add-on is disabled under its stem "Tog", although its Name is "Toggle Me".
        host.App.Settings.Set("DisabledAddons", "Tog");
        host.App.ReloadAddons();
        var tog = host.Addon("Toggle Me");
        Assert.Empty(Of(host, "Toggle Me").Calls);

        // The first Initialize throws (n == 1). The add-on is still enabled, "again" is kept as
        // its LoadError, and both the name and the stem leave DisabledAddons.
        host.App.SetAddonEnabled(tog, true);
        Assert.True(tog.Enabled);
        Assert.Equal("again", tog.LoadError);
        Assert.DoesNotContain("Toggle Me", Disabled(host));
        Assert.DoesNotContain("Tog", Disabled(host));

        // Enabling again reruns Initialize: n == 2 passes and calls base, which records
        // "Initialize" and clears the error. The failed first call threw before base, so only one
        // "Initialize" is recorded.
        host.App.SetAddonEnabled(tog, true);
        Assert.Null(tog.LoadError);
        Assert.Equal(new[] { "Initialize" }, Of(host, "Toggle Me").Calls);

        // Off through the panel's check box, as the user does, and on again: the add-on was not
        // shut down, so it is not initialised twice.
        host.App.Panel.Show();
        // Runs queued messages after Show, before the panel's ListView is used.
        TestHost.Pump(50);
        // Item 0 is the only add-on. Unchecking it disables it through the panel, which writes
        // both the name and the stem to DisabledAddons.
        host.App.Panel.Controls.OfType<ListView>().Single().Items[0].Checked = false;
        Assert.False(tog.Enabled);
        Assert.Contains("Toggle Me", Disabled(host));
        Assert.Contains("Tog", Disabled(host));
        host.App.SetAddonEnabled(tog, true);
        Assert.True(tog.Enabled);
        // Re-enabling adds no second "Initialize"; the only call added since is "Visible False".
        Assert.Equal(new[] { "Initialize", "Visible False" }, Of(host, "Toggle Me").Calls);
    }

    [Fact]
    public void Hotkeys_FromTheKeyboard_ToggleTheMenu_ResetTheOverlay_AndShowThePanel()
    {
        using var host = new TestHost();
        host.App.Start();
        var menu = host.App.Menu;

        // Shift+F10 opens the menu.
        TestHost.Press(Keys.ShiftKey, Keys.F10);
        TestHost.Pump(50);
        Assert.True(menu.Visible);

        // Ctrl+Shift+H resets the overlay, which closes the open menu.
        TestHost.Press(Keys.ControlKey, Keys.ShiftKey, Keys.H);
        TestHost.Pump(50);
        Assert.False(menu.Visible);

        // The panel is hidden first so that Ctrl+Shift+P has something to show.
        host.App.Panel.Hide();
        TestHost.Press(Keys.ControlKey, Keys.ShiftKey, Keys.P);
        TestHost.Pump(50);
        Assert.True(host.App.Panel.Visible);

        // The 50 ms poll sees each press; 150 ms apart is within the 500 ms of a pair.
        TestHost.Press(Keys.Scroll);
        TestHost.Pump(150);
        TestHost.Press(Keys.Scroll);
        TestHost.Pump(150);
        // Two Scroll presses 150 ms apart count as a pair and toggle the hidden menu back to
        // visible.
        Assert.True(menu.Visible);

        // Shift+F10 held past the 280 ms in which a repeat is dropped: its repeated key-down is no
        // new press.
        TestHost.StubKeyEvent((int)Keys.ShiftKey, 1);
        TestHost.StubKeyEvent((int)Keys.F10, 1);
        TestHost.Pump(300);
        TestHost.StubKeyEvent((int)Keys.F10, 1);
        TestHost.Pump(50);
        TestHost.StubKeyEvent((int)Keys.F10, 0);
        TestHost.StubKeyEvent((int)Keys.ShiftKey, 0);
        // The first key-down toggled the visible menu off. The repeat 300 ms later, with F10 never
        // released, must not toggle it on again.
        Assert.False(menu.Visible);

        // Ctrl+Shift+F10 reaches the hook and, as WM_HOTKEY through the message loop's filter, the
        // hotkey window: one reset.
        var resets = 0;
        // Resets are counted by the toasts they raise.
        host.App.Windows.ToastRequested += (_, _, _, _) => resets++;
        // Reflection reaches the private hotkey service and its window, so the message can be
        // addressed to that window's handle.
        var service = typeof(AppController).GetField("_hotkeys", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(host.App);
        var window = (NativeWindow)typeof(GlobalHotkeyService).GetField("_window", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(service)!;
        // 0x0312 is WM_HOTKEY.
        var m = Message.Create(window.Handle, 0x0312, (IntPtr)2, IntPtr.Zero);
        TestHost.Press(Keys.ControlKey, Keys.ShiftKey, Keys.F10);
        // This copies the message loop: the filter may consume the message, and only otherwise
        // does it reach the window's WndProc. The key press and the message both arrive, yet the
        // count must be 1.
        if (!new HotkeyMessageFilter(host.App).PreFilterMessage(ref m))
            typeof(NativeWindow).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(window, new object[] { m });
        TestHost.Pump(50);
        Assert.Equal(1, resets);
    }

    [Fact]
    public void Hotkeys_AddonCombo_NeedsItsExactModifiers_WmHotkeyArrives_AndAnExclusiveOwnerTakesTheToggle()
    {
        using var host = new TestHost(null, "Hk { public override void Initialize(IAddonHost h) { base.Initialize(h); " +
            "h.RegisterHotkey(() => Calls.Add(\"K\"), \"k\", \"Ctrl+Alt+K\"); } }");
        host.App.Start();
        var hk = Of(host, "Hk");

        // Ctrl+Alt+K plus Shift, and Alt+K without Ctrl, must not fire: the modifiers have to
        // match exactly.
        TestHost.Press(Keys.ControlKey, Keys.ShiftKey, Keys.Menu, Keys.K);
        TestHost.Press(Keys.Menu, Keys.K);
        TestHost.Pump(50);
        Assert.DoesNotContain("K", hk.Calls);
        // Exactly Ctrl+Alt+K fires the callback once.
        TestHost.Press(Keys.ControlKey, Keys.Menu, Keys.K);
        TestHost.Pump(50);
        Assert.Single(hk.Calls, "K");

        var filter = new HotkeyMessageFilter(host.App);
        // A WM_HOTKEY with the menu-toggle id and no target window, fed only to the filter.
        var m = Message.Create(IntPtr.Zero, 0x0312, (IntPtr)AppController.HotkeyToggleMenu, IntPtr.Zero);
        // While Hk holds exclusive control, the filter consumes the toggle and passes it to
        // OnExclusiveHotkey, so the menu stays hidden.
        Assert.True(host.App.Host.RequestExclusiveHotkeyControl(hk));
        Assert.True(filter.PreFilterMessage(ref m));
        Assert.Contains("OnExclusiveHotkey", hk.Calls);
        Assert.False(host.App.Menu.Visible);

        // After the release, the same message toggles the menu again.
        host.App.Host.ReleaseExclusiveHotkeyControl(hk);
        filter.PreFilterMessage(ref m);
        Assert.True(host.App.Menu.Visible);
    }

    [Fact]
    public void RefineryQuickOpen_ClicksRootThenTimers_OrWarnsWithoutTheAddon()
    {
        // Button "x" comes first and is never clicked, so the quick open must pick "root" and then
        // "showTimers" by id, not by position or label.
        using var host = new TestHost(null, "RefineryJobs { public override IEnumerable<AddonButton> GetMainMenuButtons() => new[] { " +
            "new AddonButton(\"x\", () => \"Other\", () => Calls.Add(\"x\")), " +
            "new AddonButton(\"root\", () => \"Home\", () => Calls.Add(\"root\")), " +
            "new AddonButton(\"showTimers\", () => \"List\", () => Calls.Add(\"timers\")) }; }");
        host.App.ReloadAddons();
        var toasts = new List<string>();
        host.App.Windows.ToastRequested += (msg, _, level, _) => toasts.Add(level + " " + msg);
        host.App.Panel.Show();

        Click(host.App.Panel, "Open Refinery");
        // "Visible" calls are left out because this test does not check visibility callbacks.
        Assert.Equal(new[] { "Initialize", "root", "timers" }, Of(host, "RefineryJobs").Calls.Where(c => !c.StartsWith("Visible")));
        Assert.True(host.App.Menu.Visible);
        Assert.Empty(toasts);

        // With the add-on disabled, the same button raises a warning toast instead.
        host.App.SetAddonEnabled(host.Addon("RefineryJobs"), false);
        Click(host.App.Panel, "Open Refinery");
        Assert.Equal(new[] { "Warning Refinery Timer is not loaded or enabled." }, toasts);
    }

    [Fact]
    public void ForceReset_HidesTheMenu_ReleasesMenuControl_HidesTheFilter_AndClosesAStuckPicker()
    {
        using var host = new TestHost(null, "Owner { }");
        host.App.ReloadAddons();
        // The cast reaches the IAddonHost members the way an add-on calls them.
        var api = (IAddonHost)host.App.Host;
        // The menu is opened and taken over, and the filter is shown, so Force-Reset has each of
        // these to undo.
        host.App.ToggleMenu();
        api.TakeMenuControl(Of(host, "Owner"), () => { });
        api.Window.ShowFilterOverlay(Color.Red, 0.3f);
        // A borderless form keyed on ChromakeySupport.Magenta and covering the primary screen
        // plays the stuck picker.
        var picker = new Form
        {
            FormBorderStyle = FormBorderStyle.None,
            BackColor = ChromakeySupport.Magenta,
            TransparencyKey = ChromakeySupport.Magenta,
            Bounds = Screen.PrimaryScreen.Bounds
        };
        picker.Show();
        host.App.Panel.Show();
        TestHost.Pump(50);

        Click(host.App.Panel, "Force-Reset");
        TestHost.Pump(50);

        Assert.False(host.App.Menu.Visible);
        Assert.Null(host.App.Host.MenuOwner);
        Assert.False(picker.Visible);
        Assert.Equal(DialogResult.Cancel, picker.DialogResult);
        // The filter form is found by the Name that ShowFilterOverlay gives it. It is hidden
        // rather than disposed, so the check is on Visible.
        Assert.DoesNotContain(Application.OpenForms.Cast<Form>(), f => f.Name == "SolnobexFilterOverlay" && f.Visible);
    }

    [Fact]
    public void WindowEnhancer_GivesAnAddonFormThePanelColours_AndTranslatesItsTexts()
    {
        // The Loc add-on supplies one translation, "Ore" to "Erz".
        using var host = new TestHost(null, "Loc { public override IDictionary<string, (string, string)> GetLocalizations() => " +
            "new Dictionary<string, (string, string)> { [\"Ore\"] = (\"Erz\", null) }; }");
        host.App.Start();
        var label = new Label { Text = "Ore", ForeColor = Color.Black };
        var typed = new TextBox { Text = "Ore" };
        using var form = new Form { Text = "Ore", BackColor = Color.Black };
        form.Controls.Add(label);
        form.Show();
        // A black-keyed form keeps its key colour; so does its root behind an input.
        using var keyed = new Form { BackColor = Color.Black, TransparencyKey = Color.Black };
        keyed.Controls.Add(typed);
        keyed.Show();
        // Gives the enhancer's repeated scans time to reach both new forms.
        TestHost.Pump(500);

        // The form and the label must carry these exact panel colours.
        Assert.Equal(Color.FromArgb(255, 11, 18, 32), form.BackColor);
        Assert.Equal(Color.FromArgb(255, 245, 240, 230), label.ForeColor);
        Assert.Equal("Erz", form.Text);
        Assert.Equal("Erz", label.Text);
        // The TextBox keeps "Ore": its text is not translated.
        Assert.Equal("Ore", typed.Text);
        // The keyed form stays black, so its TransparencyKey still matches its background.
        Assert.Equal(Color.Black, keyed.BackColor);
    }

    [Fact]
    public void ExceptionGuard_ReportsAUiEventException_AndTheHostKeepsRunning()
    {
        HostExceptionGuard.Install();
        using var host = new TestHost();
        host.App.Start();
        var trace = new StringWriter();
        var listener = new TextWriterTraceListener(trace);
        Trace.Listeners.Add(listener);
        var boxes = new List<string>();
        // The report is a modal message box; this timer ticks inside its loop and closes it.
        using var closer = new System.Windows.Forms.Timer { Interval = 100 };
        closer.Tick += (_, _) =>
        {
            // The message box is the only modal form here. Its title is recorded before it is
            // closed.
            foreach (var box in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToArray())
            {
                boxes.Add(box.Text);
                box.Close();
            }
        };
        closer.Start();
        // Mono swallows exceptions of BeginInvoke callbacks; a paint runs in the window procedure.
        var thrown = false;
        using var form = new Form();
        form.Paint += (_, _) =>
        {
            // Only the first paint throws, so later repaints raise no further reports and exactly
            // one box is expected.
            if (thrown) return;
            thrown = true;
            throw new InvalidOperationException("kaputt");
        };
        try
        {
            form.Show();
            TestHost.Pump(400);
        }
        finally
        {
            // The listener is removed in the finally, so it is gone even when the test fails.
            Trace.Listeners.Remove(listener);
            // The guard stays installed for the rest of the run; a busy dialog keeps later reports
            // in the trace, so none of them can block the run.
            typeof(HostExceptionGuard).GetField("_dialogBusy", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, 1);
        }

        // Exactly one report box appears, with the guard's title, and the trace holds the
        // exception's type and message.
        Assert.Equal(new[] { "SOLNOBEX Navigator — addon error" }, boxes);
        Assert.Contains("InvalidOperationException: kaputt", trace.ToString());

        // The enhancer's scans call the hook again and again: the thread's WPF dispatcher keeps one
        // handler, so one error makes one report.
        var dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
        // Hooking twice must still leave a single handler.
        HostExceptionGuard.TryHookWpfDispatcher();
        HostExceptionGuard.TryHookWpfDispatcher();
        // The dispatcher's private handler field is found by its delegate type.
        var handlers = typeof(System.Windows.Threading.Dispatcher).GetFields(BindingFlags.NonPublic | BindingFlags.Instance)
            .Single(f => f.FieldType == typeof(System.Windows.Threading.DispatcherUnhandledExceptionEventHandler));
        Assert.Single(((Delegate)handlers.GetValue(dispatcher)!).GetInvocationList());
        // After the error, the host still answers Shift+F10.
        TestHost.Press(Keys.ShiftKey, Keys.F10);
        TestHost.Pump(50);
        Assert.True(host.App.Menu.Visible);
    }

    [Fact]
    public void Exit_ReleasesTheHotkeys_AndShutsDownEveryAddon()
    {
        // Each Shutdown records its call through base and then throws, so Exit has to go on past a
        // throwing add-on to reach the other one.
        const string throwing = " { public override void Shutdown() { base.Shutdown(); throw new Exception(); } }";
        using var host = new TestHost(null, "ExitA" + throwing, "ExitB" + throwing);
        host.App.Start();
        var a = Of(host, "ExitA");
        var b = Of(host, "ExitB");
        // While ExitA holds exclusive control, Shift+F10 goes to its OnExclusiveHotkey instead of
        // the menu.
        host.App.Host.RequestExclusiveHotkeyControl(a);
        TestHost.Press(Keys.ShiftKey, Keys.F10);
        // Past the 280 ms in which a repeat is dropped, so a hook left behind would fire again.
        TestHost.Pump(300);
        Assert.Single(a.Calls, "OnExclusiveHotkey");

        // After Exit, neither the hook nor the Scroll pair may act: ExitA still has exactly one
        // OnExclusiveHotkey, and both add-ons recorded "Shutdown".
        host.App.Exit();
        TestHost.Press(Keys.ShiftKey, Keys.F10);
        // A backup pair still polled would toggle the menu that Exit disposed, and throw.
        TestHost.Press(Keys.Scroll);
        TestHost.Pump(100);
        TestHost.Press(Keys.Scroll);
        TestHost.Pump(100);

        Assert.Single(a.Calls, "OnExclusiveHotkey");
        Assert.Contains("Shutdown", a.Calls);
        Assert.Contains("Shutdown", b.Calls);
    }
}
