/*
 * Defines the shared look of the host's windows as static ARGB colours, fonts and one brush, plus
 * helpers that apply them to forms, buttons and list views and paint panel chrome. The fonts and
 * the brush are created once and handed to every caller, who use them but do not own them. Each
 * styling helper sets properties directly on the control it is given, so styling applied later
 * overrides it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace SOLNOBEX.Overlay.Host;

/// <summary>
/// Control-panel theme: gold accents on navy.
/// </summary>
public static class NavigatorTheme
{
    public static readonly Color Background = Color.FromArgb(255, 3, 5, 10);
    public static readonly Color BackgroundOpaque = Color.FromArgb(255, 8, 10, 16);
    /// <summary>
    /// An alpha of 245 leaves Panel slightly translucent; Border uses 180.
    /// </summary>
    public static readonly Color Panel = Color.FromArgb(245, 12, 14, 22);
    public static readonly Color PanelEdge = Color.FromArgb(255, 90, 72, 36);
    public static readonly Color Text = Color.FromArgb(255, 248, 250, 252);
    public static readonly Color TextDim = Color.FromArgb(255, 148, 163, 184);
    public static readonly Color Accent = Color.FromArgb(255, 232, 197, 71);
    public static readonly Color AccentHot = Color.FromArgb(255, 253, 230, 138);
    public static readonly Color AccentDeep = Color.FromArgb(255, 184, 134, 11);
    public static readonly Color Border = Color.FromArgb(180, 232, 197, 71);
    public static readonly Color Danger = Color.FromArgb(255, 248, 113, 113);
    public static readonly Color Success = Color.FromArgb(255, 110, 231, 183);
    public static readonly Color ButtonFace = Color.FromArgb(255, 22, 28, 40);
    public static readonly Color ButtonFaceHot = Color.FromArgb(255, 36, 42, 58);

    /// <summary>
    /// These static instances are shared by every control that uses them, so callers must not
    /// dispose them.
    /// </summary>
    public static Font TitleFont { get; } = new("Segoe UI Semibold", 13.5f, FontStyle.Bold);
    public static Font TextFont { get; } = new("Segoe UI", 10.5f, FontStyle.Regular);
    public static Font SmallFont { get; } = new("Consolas", 9, FontStyle.Regular);
    public static Font MonoFont { get; } = new("Consolas", 9.5f, FontStyle.Regular);
    public static Font ButtonFont { get; } = new("Segoe UI Semibold", 10, FontStyle.Bold);
    public static SolidBrush ButtonBrush { get; } = new(ButtonFace);

    /// <summary>Back-compat alias for older overlay code.</summary>
    public static Color Background_Legacy => Background;

    public static void ApplyForm(Form form)
    {
        form.BackColor = BackgroundOpaque;
        form.ForeColor = Text;
        form.Font = TextFont;
    }

    /// <summary>
    /// Primary buttons get a gold border, a dark warm face and AccentHot text, while other buttons
    /// get a muted border on ButtonFace with plain text. The height is only ever raised, to at
    /// least 32 px.
    /// </summary>
    public static void StyleButton(Button button, bool primary = false)
    {
        button.FlatStyle = FlatStyle.Flat;
        button.FlatAppearance.BorderSize = 1;
        button.FlatAppearance.BorderColor = primary ? Accent : Color.FromArgb(120, 100, 170, 190);
        button.FlatAppearance.MouseOverBackColor = ButtonFaceHot;
        button.FlatAppearance.MouseDownBackColor = Color.FromArgb(255, 48, 40, 24);
        button.BackColor = primary ? Color.FromArgb(255, 48, 38, 18) : ButtonFace;
        button.ForeColor = primary ? AccentHot : Text;
        button.Font = ButtonFont;
        button.Cursor = Cursors.Hand;
        button.Padding = new Padding(10, 4, 10, 4);
        button.Height = Math.Max(button.Height, 32);
    }

    public static void StyleList(ListView list)
    {
        list.BackColor = Color.FromArgb(255, 6, 8, 14);
        list.ForeColor = Text;
        list.BorderStyle = BorderStyle.FixedSingle;
        list.Font = MonoFont;
        // Keeps system drawing of the rows, so the colours set on each item and on the list are
        // what appear.
        list.OwnerDraw = false;
    }

    /// <summary>
    /// Fills the bounds with a vertical gradient, outlines them in gold or a muted colour, then
    /// draws short AccentHot ticks at the top-left and top-right corners.
    /// </summary>
    public static void PaintPanelChrome(Graphics g, Rectangle bounds, bool goldEdge = true)
    {
        using var gradient = new System.Drawing.Drawing2D.LinearGradientBrush(
            bounds,
            Color.FromArgb(240, 10, 12, 20),
            Color.FromArgb(240, 6, 8, 14),
            System.Drawing.Drawing2D.LinearGradientMode.Vertical);
        g.FillRectangle(gradient, bounds);
        using var pen = new Pen(goldEdge ? Accent : Color.FromArgb(140, 100, 170, 190), 1.5f);
        // Width - 1 and Height - 1 keep the right and bottom edges inside the bounds.
        g.DrawRectangle(pen, bounds.X, bounds.Y, bounds.Width - 1, bounds.Height - 1);
        const int c = 8;
        using var tick = new Pen(AccentHot, 2f);
        g.DrawLine(tick, bounds.Left, bounds.Top + c, bounds.Left, bounds.Top);
        g.DrawLine(tick, bounds.Left, bounds.Top, bounds.Left + c, bounds.Top);
        // Uses Right - 1 for the same reason. For bounds 0,0,200,52 the right tick runs from y 8
        // to 0 at x 199, then from x 199 to 191 along the top.
        g.DrawLine(tick, bounds.Right - 1, bounds.Top + c, bounds.Right - 1, bounds.Top);
        g.DrawLine(tick, bounds.Right - 1, bounds.Top, bounds.Right - 1 - c, bounds.Top);
    }
}
