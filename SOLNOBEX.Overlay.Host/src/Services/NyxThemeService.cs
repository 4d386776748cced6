using System.Collections.Concurrent;
using SCOverlay.API;

namespace SOLNOBEX.Overlay.Host.Services;

/// <summary>
/// The add-on theme API answered from NavigatorTheme, so add-ons draw in the host's own colours
/// and fonts.
/// </summary>
public sealed class NyxThemeService : INyxTheme
{
    /// <summary>
    /// NavigatorTheme has no warning or secondary colour: Warning takes the deep gold, which
    /// reads as amber beside the accent, and Secondary the bronze of the panel edge.
    /// </summary>
    private static readonly Dictionary<NyxColorToken, Color> Colors = new()
    {
        [NyxColorToken.Background] = NavigatorTheme.Background,
        [NyxColorToken.BackgroundOpaque] = NavigatorTheme.BackgroundOpaque,
        [NyxColorToken.Panel] = NavigatorTheme.Panel,
        [NyxColorToken.Text] = NavigatorTheme.Text,
        [NyxColorToken.TextDim] = NavigatorTheme.TextDim,
        [NyxColorToken.Accent] = NavigatorTheme.Accent,
        [NyxColorToken.AccentHot] = NavigatorTheme.AccentHot,
        [NyxColorToken.Border] = NavigatorTheme.Border,
        [NyxColorToken.Danger] = NavigatorTheme.Danger,
        [NyxColorToken.Success] = NavigatorTheme.Success,
        [NyxColorToken.Warning] = NavigatorTheme.AccentDeep,
        [NyxColorToken.Button] = NavigatorTheme.ButtonFace,
        [NyxColorToken.ButtonHover] = NavigatorTheme.ButtonFaceHot,
        // The control panel draws its title in AccentHot.
        [NyxColorToken.Title] = NavigatorTheme.AccentHot,
        [NyxColorToken.Muted] = NavigatorTheme.TextDim,
        [NyxColorToken.Highlight] = NavigatorTheme.AccentHot,
        [NyxColorToken.Surface] = NavigatorTheme.Panel,
        [NyxColorToken.Overlay] = NavigatorTheme.Background,
        [NyxColorToken.Primary] = NavigatorTheme.Accent,
        [NyxColorToken.Secondary] = NavigatorTheme.PanelEdge,
    };

    private static readonly Dictionary<NyxFontRole, Font> Fonts = new()
    {
        [NyxFontRole.Title] = NavigatorTheme.TitleFont,
        [NyxFontRole.Header] = NavigatorTheme.TitleFont,
        [NyxFontRole.Body] = NavigatorTheme.TextFont,
        [NyxFontRole.Small] = NavigatorTheme.SmallFont,
        [NyxFontRole.Caption] = NavigatorTheme.SmallFont,
        [NyxFontRole.Mono] = NavigatorTheme.MonoFont,
        [NyxFontRole.Button] = NavigatorTheme.ButtonFont,
    };

    /// <summary>
    /// Add-ons ask for scaled fonts while painting, so each (role, scale) is made once and kept;
    /// like the unscaled fonts they are shared and must not be disposed by the caller.
    /// </summary>
    private readonly ConcurrentDictionary<(NyxFontRole, float), Font> _scaledFonts = new();

    private readonly float _dpi;

    public NyxThemeService()
    {
        using var g = Graphics.FromHwnd(IntPtr.Zero);
        _dpi = g.DpiX;
    }

    /// <summary>There is no WPF here, so the shared resources are the token colours by name.</summary>
    public object SharedResourceDictionary { get; } = Colors.ToDictionary(kv => kv.Key.ToString(), kv => kv.Value);

    /// <summary>The theme is fixed for the run, so the event never fires and keeps no handlers.</summary>
    public event Action? ThemeChanged { add { } remove { } }

    public Color Color(NyxColorToken token) => Colors[token];

    public Font Font(NyxFontRole role) => Fonts[role];

    public Font Font(NyxFontRole role, float scale) =>
        _scaledFonts.GetOrAdd((role, scale), _ =>
        {
            var font = Fonts[role];
            return new Font(font.FontFamily, font.Size * scale, font.Style, font.Unit);
        });

    /// <summary>
    /// Panel, Card, Modal and Toolbar get the panel chrome, with the gold edge only on the outer
    /// Panel and Modal so nested cards and toolbars stay quieter; Button and HUD are a flat fill
    /// with a one-pixel border.
    /// </summary>
    public void DrawSurface(Graphics g, Rectangle bounds, NyxSurface surface)
    {
        if (surface is not (NyxSurface.Button or NyxSurface.HUD))
        {
            NavigatorTheme.PaintPanelChrome(g, bounds, goldEdge: surface is NyxSurface.Panel or NyxSurface.Modal);
            return;
        }
        var button = surface == NyxSurface.Button;
        using var fill = new SolidBrush(button ? NavigatorTheme.ButtonFace : NavigatorTheme.Panel);
        using var pen = new Pen(button ? NavigatorTheme.Border : NavigatorTheme.PanelEdge);
        g.FillRectangle(fill, bounds);
        g.DrawRectangle(pen, bounds.X, bounds.Y, bounds.Width - 1, bounds.Height - 1);
    }

    public int Scale(float value) => (int)Math.Round(value * _dpi / 96f);
}
