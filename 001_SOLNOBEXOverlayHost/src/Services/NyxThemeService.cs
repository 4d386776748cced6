using SCOverlay.API;

namespace SOLNOBEX.Overlay.Host.Services;

// SKELETON: filled by issue 3.
public sealed class NyxThemeService : INyxTheme
{
    public object SharedResourceDictionary => new Dictionary<string, Color>();
    public event Action? ThemeChanged;
    public Color Color(NyxColorToken token) => NavigatorTheme.Text;
    public Font Font(NyxFontRole role) => NavigatorTheme.TextFont;
    public Font Font(NyxFontRole role, float scale) => NavigatorTheme.TextFont;
    public void DrawSurface(Graphics g, Rectangle bounds, NyxSurface surface) { }
    public int Scale(float value) => (int)value;
}
