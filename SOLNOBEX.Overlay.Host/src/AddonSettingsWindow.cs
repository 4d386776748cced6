using System.Globalization;
using SCOverlay.API;
using SOLNOBEX.Overlay.Host.Addons;

namespace SOLNOBEX.Overlay.Host;

/// <summary>
/// The core settings window the API promises add-ons, opened by the menu's Settings entry: a
/// section per enabled add-on with its own panel or a row per AddonControl. Each row shows
/// GetValue() again after running OnClick, since the add-on alone decides the new value.
/// </summary>
internal static class AddonSettingsWindow
{
    public static Form Show(IAddonHost host, IEnumerable<LoadedAddon> addons)
    {
        var form = host.Window.CreateThemedWindow("SOLNOBEX Navigator — Add-on Settings");
        form.Size = new Size(560, 600);
        form.StartPosition = FormStartPosition.CenterScreen;
        // The menu that opens the window is topmost; without this the window would open behind it.
        form.TopMost = true;
        var sections = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true,
            Padding = new Padding(12)
        };
        foreach (var addon in addons.Where(a => a.Enabled && a.LoadError == null))
        {
            sections.Controls.Add(new Label
            {
                Text = addon.Instance.Name,
                Font = NavigatorTheme.ButtonFont,
                ForeColor = NavigatorTheme.Accent,
                AutoSize = true,
                Margin = new Padding(0, 12, 0, 4)
            });
            var custom = addon.Instance.GetSettingsControl(host);
            if (custom != null)
                sections.Controls.Add(custom);
            else
                foreach (var control in addon.Instance.GetSettingsControls())
                    sections.Controls.Add(Row(host, control));
        }
        form.Controls.Add(sections);
        form.Show();
        return form;
    }

    private static Control Row(IAddonHost host, AddonControl control)
    {
        var row = new Panel { Width = 500, Height = 36 };
        var editor = Editor(host, control);
        editor.Dock = DockStyle.Fill;
        row.Controls.Add(editor);
        row.Controls.Add(new Label { Text = control.Label, Dock = DockStyle.Left, Width = 220, TextAlign = ContentAlignment.MiddleLeft });
        return row;
    }

    private static Control Editor(IAddonHost host, AddonControl control)
    {
        if (control is HotkeyControl hotkey)
        {
            // A HotkeyControl's GetValue() is always the default; a rebinding is kept in the
            // setting "Hotkey_<id>", which is what RegisterHotkey reads too.
            var binding = new Button { Text = host.GetSetting("Hotkey_" + hotkey.HotkeyIdentifier, hotkey.DefaultHotkey) };
            NavigatorTheme.StyleButton(binding);
            binding.Click += (_, _) =>
            {
                if (!host.ShowHotkeyDialog(binding.Text, out var chosen)) return;
                host.RebindHotkey(hotkey.HotkeyIdentifier, chosen);
                binding.Text = chosen;
            };
            return binding;
        }
        switch (control.Type)
        {
            case "toggle":
                var box = new CheckBox { Checked = IsOn(control.GetValue()) };
                // Returning when the box already matches the value skips the change raised by the
                // re-read below, so one click runs OnClick once.
                box.CheckedChanged += (_, _) =>
                {
                    if (box.Checked == IsOn(control.GetValue())) return;
                    control.OnClick();
                    box.Checked = IsOn(control.GetValue());
                };
                return box;
            case "slider":
                // AddonControl carries no range, so the bar spans 0..100, widened to fit the value.
                var bar = new TrackBar { Minimum = 0, Maximum = 100, TickStyle = TickStyle.None };
                void ShowValue()
                {
                    var value = ToInt(control.GetValue());
                    bar.Minimum = Math.Min(bar.Minimum, value);
                    bar.Maximum = Math.Max(bar.Maximum, value);
                    bar.Value = value;
                }
                ShowValue();
                bar.ValueChanged += (_, _) =>
                {
                    if (bar.Value == ToInt(control.GetValue())) return;
                    control.OnClick();
                    ShowValue();
                };
                return bar;
            default:
                // text, number and any other type: the value as text.
                var text = new Label { Text = control.GetValue(), TextAlign = ContentAlignment.MiddleLeft, Cursor = Cursors.Hand };
                text.Click += (_, _) =>
                {
                    control.OnClick();
                    text.Text = control.GetValue();
                };
                return text;
        }
    }

    private static bool IsOn(string value) =>
        value.Equals("true", StringComparison.OrdinalIgnoreCase) || value == "1";

    private static int ToInt(string value) =>
        int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 0;
}
