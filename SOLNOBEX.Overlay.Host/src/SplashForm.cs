/*
 * Shows a fixed-size, topmost, borderless splash window centred on screen, which any click on it
 * closes.
 */
namespace SOLNOBEX.Overlay.Host;

/// <summary>
/// The small borderless window shown while the host starts; a click closes it early.
/// </summary>
public sealed class SplashForm : Form
{
    public SplashForm()
    {
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        ShowInTaskbar = false;
        TopMost = true;
        Size = new Size(420, 140);
        NavigatorTheme.ApplyForm(this);
        var title = new Label
        {
            Text = "SOLNOBEX NAVIGATOR",
            Font = NavigatorTheme.TitleFont,
            ForeColor = NavigatorTheme.AccentHot,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleCenter
        };
        var loading = new Label
        {
            Text = "Loading overlay, hotkeys and add-ons…",
            ForeColor = NavigatorTheme.TextDim,
            Dock = DockStyle.Bottom,
            Height = 36,
            TextAlign = ContentAlignment.MiddleCenter
        };
        // The Fill label is added before the Bottom one, so docking places the bottom label first
        // and the title fills the space left above it.
        Controls.Add(title);
        Controls.Add(loading);
        // The labels get the handler too, because a click on a child label does not raise the
        // form's own Click event.
        foreach (Control c in new Control[] { this, title, loading })
            c.Click += (_, _) => Close();
    }
}
