/*
 * Exposes a second name for the navigator theme. Every colour, font, brush and styling call here
 * forwards to NavigatorTheme, so code that uses either class gets the same look.
 */
using System.Drawing;
using System.Windows.Forms;

namespace SOLNOBEX.Overlay.Host;

/// <summary>Clarity-first refinery HUD palette.</summary>
public static class DrakeTheme
{
    /// <summary>
    /// Each property reads NavigatorTheme on every access, so both classes hand out the same shared
    /// static objects.
    /// </summary>
    public static Color Background => NavigatorTheme.Background;
    public static Color BackgroundOpaque => NavigatorTheme.BackgroundOpaque;
    public static Color Panel => NavigatorTheme.Panel;
    public static Color Text => NavigatorTheme.Text;
    public static Color TextDim => NavigatorTheme.TextDim;
    public static Color Accent => NavigatorTheme.Accent;
    public static Color AccentHot => NavigatorTheme.AccentHot;
    public static Color Border => NavigatorTheme.Border;
    public static Color Danger => NavigatorTheme.Danger;
    public static Color Success => NavigatorTheme.Success;
    public static Font TitleFont => NavigatorTheme.TitleFont;
    public static Font TextFont => NavigatorTheme.TextFont;
    public static Font SmallFont => NavigatorTheme.SmallFont;
    public static Font MonoFont => NavigatorTheme.MonoFont;
    public static SolidBrush ButtonBrush => NavigatorTheme.ButtonBrush;

    public static void ApplyForm(Form f) => NavigatorTheme.ApplyForm(f);
    /// <summary>
    /// Plain styling is the default when primary is left out, as in NavigatorTheme.StyleButton.
    /// </summary>
    public static void StyleButton(Button b, bool primary = false) => NavigatorTheme.StyleButton(b, primary);
    public static void StyleList(ListView l) => NavigatorTheme.StyleList(l);
}
