/*
 * Tests for the menu form, driven through the app controller with add-ons compiled from source
 * strings by TestHost. All, Buttons and Find walk the form's control tree so the tests can check
 * which buttons exist, their order, and clicks. Key feeds keys through the control's and form's
 * key handling. Each test reloads add-ons before acting, because the menu's buttons come from the
 * loaded add-ons, and pumps messages wherever the menu's response is queued.
 */
namespace SOLNOBEX.Overlay.Host.Tests;

public class MenuTests
{
    /// <summary>
    /// Depth-first walk that yields each child before its own children, never the root itself: a
    /// form holding panel P with buttons B1 and B2 gives P, B1, B2.
    /// </summary>
    static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => All(x).Prepend(x));

    static string[] Buttons(Form f) => All(f).OfType<Button>().Select(b => b.Text).ToArray();

    /// <summary>
    /// Single throws when no button or more than one button has the text, so a duplicate label
    /// fails the test as surely as a missing one.
    /// </summary>
    static Button Find(Form f, string text) => All(f).OfType<Button>().Single(b => b.Text == text);

    /// <summary>Sends a key down the way the message loop does, through the control's and its form's key handling.</summary>
    static void Key(Control c, Keys key)
    {
        var msg = Message.Create(c.Handle, 0x100, (IntPtr)(int)key, IntPtr.Zero);
        // Reading c.Handle creates the window handle if it does not exist yet. The handled flag
        // that PreProcessMessage returns is ignored; the tests check only the effect of the key.
        c.PreProcessMessage(ref msg);
    }

    [Fact]
    public void ToggleHotkey_ShowsAddonButtons_ClickRuns_EscHidesAndTellsAddons()
    {
        // Compiles add-on Menuy with one button: key "b1", label "Go", and an action that records
        // "Go" in its Calls.
        using var host = new TestHost(null,
            "Menuy { public override IEnumerable<AddonButton> GetMainMenuButtons() { yield return new AddonButton(\"b1\", () => \"Go\", () => Calls.Add(\"Go\")); } }");
        host.App.ReloadAddons();
        var menuy = (TestAddon)host.Addon("Menuy").Instance;
        var menu = host.App.Menu;

        // Dispatches the toggle-menu hotkey id directly, with no key press involved.
        host.App.HandleHotkey(AppController.HotkeyToggleMenu);

        Assert.True(menu.Visible && menu.TopMost);
        // Add-on buttons come first, then the three fixed entries; Buttons returns tree order, so
        // layout order is checked too.
        Assert.Equal(new[] { "Go", "Settings", "Control Panel", "Close" }, Buttons(menu));
        Find(menu, "Go").PerformClick();
        // Runs the message loop for 50 ms so that work queued by the click can run before Calls is
        // checked.
        TestHost.Pump(50);
        Assert.Contains("Go", menuy.Calls);
        // The key goes where the keyboard focus is after the queued rebuild.
        Key(All(menu).Single(c => c.Focused), Keys.Escape);
        Assert.False(menu.Visible);
        // TestAddon records OnOverlayVisibilityChanged as "Visible " plus the flag, so hiding the
        // menu must notify the add-on with false.
        Assert.Equal("Visible False", menuy.Calls.Last());
    }

    [Fact]
    public void MenuControl_ShowsOnlyOwnerButtonsAndBack_ArrowsAndEnterRunBack()
    {
        // The second button passes a fourth argument, "G"; Other's button "X" lets the test show
        // that foreign buttons disappear once Owner takes control.
        using var host = new TestHost(null,
            "Owner { public override IEnumerable<AddonButton> GetMainMenuButtons() { yield return new AddonButton(\"a\", () => \"A\", () => { }); yield return new AddonButton(\"b\", () => \"B\", () => { }, \"G\"); } }",
            "Other { public override IEnumerable<AddonButton> GetMainMenuButtons() { yield return new AddonButton(\"x\", () => \"X\", () => { }); } }");
        host.App.ReloadAddons();
        var owner = (TestAddon)host.Addon("Owner").Instance;
        var menu = host.App.Menu;
        host.App.ToggleMenu();
        Assert.Contains("X", Buttons(menu));

        host.App.Host.TakeMenuControl(owner, () => owner.Calls.Add("Back"));
        // The rebuild for the taken menu is queued, so buttons are read only after pumping.
        TestHost.Pump(50);

        // Settings, Control Panel and Close are gone; only the owner's buttons and a Back entry
        // remain.
        Assert.Equal(new[] { "A", "B", "Back" }, Buttons(menu));
        // Sent to the form itself. Starting on A, Down moves to B and then to Back, and Enter must
        // run the back callback given above.
        Key(menu, Keys.Down);
        Key(menu, Keys.Down);
        Key(menu, Keys.Enter);
        Assert.Equal("Back", owner.Calls.Last());
    }

    [Fact]
    public void SettingsWindow_RowPerType_ToggleShowsNewValue_HotkeyRebindsThroughDialog()
    {
        // Setty registers hotkey "snap" with default F7 in Initialize and yields one control of
        // each kind. The toggle's getter reads "0" while off and "TRUE" while on, and its setter
        // flips the flag and records "toggle".
        using var host = new TestHost(null,
            "Setty { bool on; public override void Initialize(IAddonHost h) { base.Initialize(h); h.RegisterHotkey(() => { }, \"snap\", \"F7\"); } " +
            "public override IEnumerable<AddonControl> GetSettingsControls() { " +
            "yield return new AddonControl(\"t\", \"Name\", \"text\", () => \"abc\", () => { }); " +
            "yield return new AddonControl(\"n\", \"Count\", \"number\", () => \"5\", () => { }); " +
            "yield return new AddonControl(\"o\", \"On\", \"toggle\", () => on ? \"TRUE\" : \"0\", () => { on = !on; Calls.Add(\"toggle\"); }); " +
            "yield return new AddonControl(\"s\", \"Vol\", \"slider\", () => \"40\", () => { }); " +
            "yield return new HotkeyControl(\"h\", \"Snap\", \"snap\", \"F7\"); } }");
        host.App.ReloadAddons();
        var setty = (TestAddon)host.Addon("Setty").Instance;
        host.App.ToggleMenu();

        Find(host.App.Menu, "Settings").PerformClick();
        // Found by title suffix; Single fails if no window, or more than one, has it.
        var window = Application.OpenForms.Cast<Form>().Single(f => f.Text.EndsWith("Add-on Settings"));

        var labels = All(window).OfType<Label>().Select(l => l.Text).ToList();
        // Every expected text must appear as some label: each add-on name and row title, plus the
        // text and number values. The slider and toggle values are checked on their own controls
        // below.
        Assert.True(new[] { "Setty", "Name", "abc", "Count", "5", "On", "Vol", "Snap" }.All(labels.Contains));
        Assert.Equal(40, All(window).OfType<TrackBar>().Single().Value);
        var box = All(window).OfType<CheckBox>().Single();
        // The getter starts at "0", so the box starts unchecked.
        Assert.False(box.Checked);
        box.Checked = true;
        Assert.True(box.Checked);
        // Setting Checked ran the setter exactly once. "Visible True" entries, left by opening the
        // menu, are filtered out.
        Assert.Equal(new[] { "Initialize", "toggle" }, setty.Calls.Where(c => c != "Visible True"));

        // The dialog is modal: a timer running inside its message loop types a binding and confirms.
        using var timer = new System.Windows.Forms.Timer { Interval = 100 };
        // Returns early until the dialog exists, then stops the timer so the handler acts only
        // once.
        timer.Tick += (_, _) =>
        {
            var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text.EndsWith("Rebind Hotkey"));
            if (dialog == null) return;
            timer.Stop();
            All(dialog).OfType<TextBox>().Single().Text = "Ctrl+K";
            dialog.DialogResult = DialogResult.OK;
        };
        timer.Start();
        // PerformClick opens the modal dialog and returns only after the timer closes it with OK,
        // so the timer has to be started first.
        var binding = Find(window, "F7");
        binding.PerformClick();
        Assert.Equal("Ctrl+K", binding.Text);
        // The new binding shows both on the button and in the host's hotkey registry.
        Assert.Contains(("snap", "Ctrl+K"), host.App.Host.GetRegisteredHotkeys().Select(h => (h.Key, h.Hotkey)));
    }
}
