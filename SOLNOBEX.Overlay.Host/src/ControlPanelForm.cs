/*
 * Builds the control-panel window: a draggable painted header, a row of action buttons, a
 * checkable addon list, a log box, a hotkey legend and a status line. Buttons and check boxes pass
 * requests to the AppController and then report the outcome in the status label. RefreshAddons
 * rebuilds the list from _app.Loader.Loaded and sets _syncingAddonChecks so its own check changes
 * are not sent back as user edits. The log box is refilled from the host each time LogUpdated
 * fires, marshalled onto the UI thread. A close by the user only hides the window.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using SOLNOBEX.Overlay.Host.Addons;

namespace SOLNOBEX.Overlay.Host;

public sealed class ControlPanelForm : Form
{
    private readonly AppController _app;
    private readonly ListView _addonList;
    private readonly TextBox _logBox;
    private readonly Label _status;
    private Icon? _appIcon;
    /// <summary>
    /// True only while RefreshAddons rebuilds the list. During that time AddonListOnItemChecked
    /// ignores check events, so setting Checked on new items does not resend enable or disable
    /// requests.
    /// </summary>
    private bool _syncingAddonChecks;

    public ControlPanelForm(AppController app)
    {
        _app = app;
        Text = "SOLNOBEX Navigator — Control Panel";
        Size = new Size(860, 600);
        MinimumSize = new Size(720, 460);
        StartPosition = FormStartPosition.CenterScreen;
        NavigatorTheme.ApplyForm(this);
        TryLoadIcon();

        var header = new Panel
        {
            Dock = DockStyle.Top,
            Height = 52,
            BackColor = Color.FromArgb(255, 10, 12, 20)
        };
        // Paints the header chrome first, then draws the title over it in AccentHot, offset 14 px
        // from the top-left corner.
        header.Paint += (_, e) =>
        {
            NavigatorTheme.PaintPanelChrome(e.Graphics, header.ClientRectangle);
            using var accent = new SolidBrush(NavigatorTheme.AccentHot);
            e.Graphics.DrawString(
                "  SOLNOBEX NAVIGATOR",
                NavigatorTheme.TitleFont,
                accent,
                14,
                14);
        };
        header.Cursor = Cursors.SizeAll;
        // A left press anywhere on the header hands the form handle to
        // NativeMethods.DragMoveWindow; the SizeAll cursor set above marks the header as the grab
        // area.
        header.MouseDown += (_, e) =>
        {
            if (e.Button == MouseButtons.Left)
                NativeMethods.DragMoveWindow(Handle);
        };

        var actions = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 48,
            Padding = new Padding(10, 10, 10, 6),
            BackColor = NavigatorTheme.BackgroundOpaque
        };
        var reloadBtn = MakeButton("Reload Addons", false);
        // Rebuilds the list after the reload so the rows show the loader's new state before the
        // status line reports success.
        reloadBtn.Click += (_, _) =>
        {
            _app.ReloadAddons();
            RefreshAddons();
            AppendStatus("Addons reloaded.");
        };
        var installBtn = MakeButton("Install ZIP…", true);
        installBtn.Click += (_, _) => InstallZip();
        var menuBtn = MakeButton("Open Menu", true);
        menuBtn.Click += (_, _) => _app.ToggleMenu();
        var refineryBtn = MakeButton("Open Refinery", true);
        // Opens the menu, unless it is open already, before asking for the refinery so the
        // quick-open has a visible menu to act on.
        refineryBtn.Click += (_, _) =>
        {
            if (!_app.Menu.Visible)
                _app.ToggleMenu();
            _app.OpenRefineryQuick();
            AppendStatus("Refinery quick-open requested.");
        };
        var resetBtn = MakeButton("Force-Reset", false);
        resetBtn.Click += (_, _) =>
        {
            _app.ForceResetOverlay();
            AppendStatus("Overlay force-reset.");
        };
        var enableBtn = MakeButton("Enable", false);
        // Enable and Disable act on the selected row rather than on its check box; see
        // SetSelectedEnabled.
        enableBtn.Click += (_, _) => SetSelectedEnabled(true);
        var disableBtn = MakeButton("Disable", false);
        disableBtn.Click += (_, _) => SetSelectedEnabled(false);
        actions.Controls.AddRange([reloadBtn, installBtn, menuBtn, refineryBtn, resetBtn, enableBtn, disableBtn]);

        _addonList = new ListView
        {
            Dock = DockStyle.Fill,
            View = View.Details,
            FullRowSelect = true,
            CheckBoxes = true,
            MultiSelect = false
        };
        NavigatorTheme.StyleList(_addonList);
        _addonList.Columns.Add("Addon", 200);
        _addonList.Columns.Add("Status", 90);
        _addonList.Columns.Add("Version", 70);
        _addonList.Columns.Add("Author", 110);
        _addonList.Columns.Add("Details", 320);
        _addonList.ItemChecked += AddonListOnItemChecked;

        _logBox = new TextBox
        {
            Dock = DockStyle.Bottom,
            Height = 150,
            Multiline = true,
            ScrollBars = ScrollBars.Vertical,
            ReadOnly = true,
            BackColor = Color.FromArgb(255, 4, 6, 10),
            ForeColor = NavigatorTheme.TextDim,
            Font = NavigatorTheme.SmallFont
        };

        _status = new Label
        {
            Dock = DockStyle.Bottom,
            Height = 28,
            Text = "  Ready",
            ForeColor = NavigatorTheme.TextDim,
            TextAlign = ContentAlignment.MiddleLeft,
            BackColor = Color.FromArgb(255, 10, 12, 18)
        };

        var hotkeys = new Label
        {
            Dock = DockStyle.Bottom,
            Height = 44,
            Padding = new Padding(12, 6, 12, 6),
            ForeColor = NavigatorTheme.Accent,
            Font = NavigatorTheme.SmallFont,
            Text = "Hotkeys: Shift+F10 menu · Esc close · Ctrl+Shift+H / Ctrl+Shift+F10 force-reset · " +
                   "Ctrl+Shift+P panel · ScrollLock×2 backup · Tray Exit"
        };

        // Docked controls are laid out from the last added to the first. So _status sits at the
        // very bottom with the hotkey legend and the log above it, the header sits above the
        // action row at the top, and the Fill list, added first, takes the space that is left.
        Controls.Add(_addonList);
        Controls.Add(actions);
        Controls.Add(header);
        Controls.Add(_logBox);
        Controls.Add(hotkeys);
        Controls.Add(_status);

        // Runs once the form is loading, so the first fill of the list and the log and the log
        // subscription happen after the controls exist.
        Load += (_, _) =>
        {
            RefreshAddons();
            RefreshLog();
            _app.Host.LogUpdated += () =>
            {
                // LogUpdated may be raised off the UI thread. BeginInvoke queues RefreshLog on the
                // form's thread, and the handle check skips updates while no window handle exists.
                if (IsHandleCreated)
                    BeginInvoke(new Action(RefreshLog));
            };
        };
    }

    /// <summary>
    /// Any failure leaves the default window icon. A null path or a missing file is skipped without
    /// an exception, and other errors are swallowed.
    /// </summary>
    private void TryLoadIcon()
    {
        try
        {
            var path = AppController.ResolveIconPath();
            if (path != null && System.IO.File.Exists(path))
            {
                _appIcon = new Icon(path);
                Icon = _appIcon;
            }
        }
        catch
        {
            // optional chrome only
        }
    }

    private void AddonListOnItemChecked(object? sender, ItemCheckedEventArgs e)
    {
        if (_syncingAddonChecks)
            return;
        if (e.Item.Tag is not LoadedAddon loaded)
            return;

        // Skips a check that already matches the addon's state, but not when the addon has a load
        // error. Ticking an errored addon that is already marked enabled still asks the controller
        // again.
        if (e.Item.Checked == loaded.Enabled && loaded.LoadError == null)
            return;

        _app.SetAddonEnabled(loaded, e.Item.Checked);
        AppendStatus($"{loaded.Instance.Name}: {(e.Item.Checked ? "enabled" : "disabled")}");
    }

    private void SetSelectedEnabled(bool enabled)
    {
        // MultiSelect is off, so at most one row is selected; with none selected the button does
        // nothing.
        if (_addonList.SelectedItems.Count == 0)
            return;
        if (_addonList.SelectedItems[0].Tag is not LoadedAddon loaded)
            return;

        // Changing Checked raises ItemChecked, which asks the app itself; the app is asked here only
        // when the check box already shows the requested state.
        if (_addonList.SelectedItems[0].Checked != enabled)
            _addonList.SelectedItems[0].Checked = enabled;
        else
            _app.SetAddonEnabled(loaded, enabled);
    }

    private void InstallZip()
    {
        using var dlg = new OpenFileDialog
        {
            Filter = "Addon packages (*.zip)|*.zip|All files (*.*)|*.*",
            Title = "Install addon ZIP"
        };
        // A cancelled dialog ends here with no install and no status change.
        if (dlg.ShowDialog(this) != DialogResult.OK)
            return;

        try
        {
            // The returned install path is shown in both the status line and a message box, after
            // the list has been rebuilt.
            var path = _app.InstallAddonZip(dlg.FileName);
            RefreshAddons();
            AppendStatus($"Installed to {path}");
            MessageBox.Show(this, $"Installed to:\n{path}", "Install ZIP", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            // Any install error is shown only as its message; the list and the status line keep
            // their earlier content.
            MessageBox.Show(this, ex.Message, "Install failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    public void RefreshAddons()
    {
        _syncingAddonChecks = true;
        _addonList.BeginUpdate();
        try
        {
            // The list is cleared and refilled in full, so row order follows _app.Loader.Loaded
            // and no stale rows remain.
            _addonList.Items.Clear();
            foreach (var loaded in _app.Loader.Loaded)
            {
                string status;
                string detail;
                if (loaded.LoadError != null)
                {
                    status = "Error";
                    // Only the first line of a multi-line error fits the Details column, so only
                    // that line is kept.
                    detail = loaded.LoadError.Split('\n')[0];
                }
                else if (!loaded.Enabled)
                {
                    status = "Disabled";
                    detail = loaded.DllPath;
                }
                else
                {
                    status = "Loaded";
                    detail = loaded.DllPath;
                }

                // A detail containing either marker text is forced to Error even for an addon that
                // loaded, and it is replaced by what _app.Host.T returns for it.
                if (detail.Contains("Nyx", StringComparison.OrdinalIgnoreCase) ||
                    detail.Contains("Method not found", StringComparison.OrdinalIgnoreCase))
                {
                    status = "Error";
                    detail = _app.Host.T(detail);
                }

                var item = new ListViewItem(loaded.Instance.Name)
                {
                    Checked = loaded.Enabled,
                    Tag = loaded
                };
                item.SubItems.Add(status);
                item.SubItems.Add(loaded.Instance.Version);
                item.SubItems.Add(loaded.Instance.Author);
                item.SubItems.Add(detail);
                // The row colour follows the final status, after the marker check above: Danger
                // for Error, TextDim for Disabled, Success otherwise.
                if (status == "Error")
                    item.ForeColor = NavigatorTheme.Danger;
                else if (status == "Disabled")
                    item.ForeColor = NavigatorTheme.TextDim;
                else
                    item.ForeColor = NavigatorTheme.Success;

                _addonList.Items.Add(item);
            }
        }
        finally
        {
            // Runs even if building a row throws, so drawing resumes and check events are handled
            // again.
            _addonList.EndUpdate();
            _syncingAddonChecks = false;
        }
    }

    private void RefreshLog()
    {
        // Replaces the whole box with the 200 requested recent entries, then puts the caret at the
        // end so the newest line scrolls into view.
        var lines = _app.Host.GetRecentLog(200);
        _logBox.Lines = lines.ToArray();
        _logBox.SelectionStart = _logBox.TextLength;
        _logBox.ScrollToCaret();
    }

    private void AppendStatus(string text) => _status.Text = $"  {text}";

    /// <summary>
    /// Asks for a height of 30, but StyleButton raises it to Math.Max(30, 32) = 32.
    /// </summary>
    private static Button MakeButton(string text, bool primary)
    {
        var b = new Button
        {
            Text = text,
            AutoSize = true,
            Margin = new Padding(0, 0, 8, 0),
            Height = 30
        };
        NavigatorTheme.StyleButton(b, primary);
        return b;
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Only a close by the user is cancelled and turned into Hide. Other reasons, such as
        // application exit or system shutdown, go on and close the form.
        if (e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            Hide();
        }

        base.OnFormClosing(e);
    }

    protected override void Dispose(bool disposing)
    {
        // The icon was created by TryLoadIcon and is owned by this form, so it is disposed here
        // with the form.
        if (disposing)
            _appIcon?.Dispose();
        base.Dispose(disposing);
    }
}
