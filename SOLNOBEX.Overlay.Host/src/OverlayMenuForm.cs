using SCOverlay.API;
using SOLNOBEX.Overlay.Host.Addons;

namespace SOLNOBEX.Overlay.Host;

/// <summary>
/// The overlay's keyboard and mouse menu: a column of buttons from the add-ons and the host,
/// or only the buttons of the add-on that took menu control. AppController supplies the parts
/// it reads through the properties below.
/// </summary>
public sealed class OverlayMenuForm : Form
{
    private const int RowWidth = 280;
    private readonly FlowLayoutPanel _rows = new()
    {
        Dock = DockStyle.Fill,
        FlowDirection = FlowDirection.TopDown,
        WrapContents = false,
        AutoScroll = true
    };

    public Func<IReadOnlyList<LoadedAddon>> GetAddons { get; set; } = () => Array.Empty<LoadedAddon>();
    public Func<IAddon?> GetMenuOwner { get; set; } = () => null;
    public Func<Action?> GetMenuOnBack { get; set; } = () => null;
    public Action RequestShowControlPanel { get; set; } = () => { };
    public Func<string, string> Translate { get; set; } = s => s;
    /// <summary>Needed by the Settings entry, which hands it to the add-ons' settings panels.</summary>
    public IAddonHost? Host { get; set; }
    /// <summary>Raised on every HideMenu, so AppController can tell the add-ons they are hidden.</summary>
    public event Action? MenuClosed;

    public OverlayMenuForm()
    {
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        TopMost = true;
        // The padding leaves room around the buttons for the chrome painted in OnPaint.
        Padding = new Padding(14);
        NavigatorTheme.ApplyForm(this);
        Controls.Add(_rows);
    }

    public void ShowMenu()
    {
        RebuildButtons();
        Show();
        Activate();
        // Buttons can only be selected once the form is visible, so focus is set after Show.
        _rows.Controls.OfType<Button>().FirstOrDefault()?.Select();
    }

    public void HideMenu()
    {
        Hide();
        MenuClosed?.Invoke();
    }

    /// <summary>
    /// Replaces all rows, then resizes and recentres the menu for the new list. The focused
    /// position is kept, since add-ons trigger a rebuild whenever they invalidate the overlay.
    /// </summary>
    public void RebuildButtons()
    {
        var focused = _rows.Controls.OfType<Button>().ToList().IndexOf((ActiveControl as Button)!);
        _rows.SuspendLayout();
        foreach (var old in _rows.Controls.Cast<Control>().ToArray())
            old.Dispose();

        AddLabel("SOLNOBEX NAVIGATOR", NavigatorTheme.TitleFont, NavigatorTheme.AccentHot);
        var owner = GetMenuOwner();
        if (owner != null)
        {
            foreach (var button in owner.GetMainMenuButtons())
                AddButton(Translate(button.GetLabel()), button.OnClick);
            AddButton(Translate("Back"), () => GetMenuOnBack()?.Invoke());
        }
        else
        {
            foreach (var addon in GetAddons().Where(a => a.Enabled && a.LoadError == null))
            {
                string? header = null;
                foreach (var button in addon.Instance.GetMainMenuButtons())
                {
                    if ((button.Group ?? addon.Instance.Name) != header)
                        AddLabel(header = button.Group ?? addon.Instance.Name, NavigatorTheme.ButtonFont, NavigatorTheme.Accent);
                    AddButton(Translate(button.GetLabel()), button.OnClick);
                }
            }
            AddLabel("Navigator", NavigatorTheme.ButtonFont, NavigatorTheme.Accent);
            AddButton(Translate("Settings"), () => AddonSettingsWindow.Show(Host!, GetAddons()));
            AddButton(Translate("Control Panel"), RequestShowControlPanel);
            AddButton(Translate("Close"), HideMenu);
        }
        _rows.ResumeLayout();

        // The menu grows with its rows up to four fifths of the screen, then scrolls.
        var area = Screen.PrimaryScreen.WorkingArea;
        var height = _rows.Controls.Cast<Control>().Sum(c => c.Height + c.Margin.Vertical) + Padding.Vertical;
        var scroll = height > area.Height * 4 / 5 ? SystemInformation.VerticalScrollBarWidth : 0;
        ClientSize = new Size(RowWidth + 6 + scroll + Padding.Horizontal, Math.Min(height, area.Height * 4 / 5));
        Location = new Point(area.Left + (area.Width - Width) / 2, area.Top + (area.Height - Height) / 2);

        var buttons = _rows.Controls.OfType<Button>().ToList();
        buttons[Math.Min(Math.Max(focused, 0), buttons.Count - 1)].Focus();
    }

    /// <summary>
    /// Esc, Up, Down and Enter are taken here, before the focused button sees them, because
    /// buttons treat the arrow keys as dialog keys and never raise KeyDown for them.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        switch (keyData)
        {
            case Keys.Escape:
                HideMenu();
                return true;
            case Keys.Up:
            case Keys.Down:
                SelectNextControl(ActiveControl, keyData == Keys.Down, true, true, true);
                return true;
            case Keys.Enter:
                (ActiveControl as Button)?.PerformClick();
                return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    protected override void OnPaint(PaintEventArgs e) =>
        NavigatorTheme.PaintPanelChrome(e.Graphics, ClientRectangle);

    private void AddLabel(string text, Font font, Color color) =>
        _rows.Controls.Add(new Label
        {
            Text = text,
            Font = font,
            ForeColor = color,
            Width = RowWidth,
            Height = 30,
            TextAlign = ContentAlignment.BottomLeft
        });

    /// <summary>
    /// The rebuild after a click is queued, so the clicked button is not disposed inside its own
    /// Click event; it runs even when the click hid the menu.
    /// </summary>
    private void AddButton(string text, Action onClick)
    {
        var button = new Button { Text = text, Width = RowWidth, Height = 34, TextAlign = ContentAlignment.MiddleLeft };
        NavigatorTheme.StyleButton(button);
        // Flat buttons draw no focus cue, so the focused one takes the gold primary style.
        button.Enter += (_, _) => NavigatorTheme.StyleButton(button, primary: true);
        button.Leave += (_, _) => NavigatorTheme.StyleButton(button);
        button.Click += (_, _) =>
        {
            onClick();
            BeginInvoke(new Action(RebuildButtons));
        };
        _rows.Controls.Add(button);
    }
}
