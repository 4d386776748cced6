using System.Drawing;
using System.Reflection;
using System.Runtime.CompilerServices;
using SOLNOBEX.Overlay.Host.Services;
using Color = System.Drawing.Color;
using Application = System.Windows.Forms.Application;
using Timer = System.Windows.Forms.Timer;

namespace SOLNOBEX.Overlay.Host;

/// <summary>OMNIAblau-style contrast for addon host shell + embedded/external windows.</summary>
public sealed class AddonWindowEnhancer : IDisposable
{
    private static readonly Color PanelBg = Color.FromArgb(255, 11, 18, 32);
    private static readonly Color PanelFg = Color.FromArgb(255, 245, 240, 230);
    private static readonly Color PanelAmber = Color.FromArgb(255, 232, 197, 71);
    private static readonly Color InputBg = Color.FromArgb(255, 42, 58, 88);
    private static readonly Color PlaceholderFg = Color.FromArgb(255, 186, 196, 210);
    /// <summary>Field icon buttons (+ − ✎) — lighter than panel, readable on dark blue.</summary>
    private static readonly Color ButtonFill = Color.FromArgb(255, 30, 42, 68);
    private static readonly Color CaptionFg = Color.FromArgb(255, 197, 205, 216);
    private static readonly Color ButtonInk = Color.FromArgb(255, 18, 22, 32);

    private static readonly HashSet<string> NonVisualNames = new(StringComparer.Ordinal)
    {
        "Run", "Span", "Hyperlink", "Bold", "Italic", "Underline", "LineBreak",
        "InlineUIContainer", "AnchoredBlock", "Figure", "Floater", "Inline",
        "Paragraph", "List", "ListItem", "Table", "TableRow", "TableCell",
        "Section", "Block", "BlockUIContainer", "Glyphs", "GlyphRunDrawing",
        "FlowDocument", "FixedDocument", "ListItem", "TableRowGroup",
    };

    private static readonly HashSet<string> TextElementNames = new(StringComparer.Ordinal)
    {
        "TextBlock", "TextBox", "PasswordBox", "RichTextBox", "Label", "AccessText",
        "Run", "Span", "Paragraph", "CheckBox", "RadioButton", "Hyperlink",
        "ComboBox", "ComboBoxItem", "ListBoxItem", "DataGridCell", "ContentPresenter",
    };

    private static readonly HashSet<string> PanelElementNames = new(StringComparer.Ordinal)
    {
        "Window", "Border", "Grid", "StackPanel", "DockPanel", "WrapPanel",
        "Canvas", "UniformGrid", "ScrollViewer", "GroupBox", "TabControl", "TabItem",
        "Expander", "UserControl", "Page",
    };

    private readonly LocalizationService _loc;
    private readonly Action<string> _log;
    private readonly Timer _timer;
    private bool _loggedOnce;

    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, nint lParam);

    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern uint GetWindowThreadProcessId(nint hWnd, out uint lpdwProcessId);

    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern bool IsWindowVisible(nint hWnd);

    private delegate bool EnumWindowsProc(nint hWnd, nint lParam);

    private Type? _visualTreeHelperType;
    private MethodInfo? _getChildrenCount;
    private MethodInfo? _getChild;
    private MethodInfo? _getParent;
    private MethodInfo? _fromHwnd;
    private MethodInfo? _colorFromArgb;
    private Type? _brushType;
    private Type? _visualType;
    private Type? _visual3dType;
    private MethodInfo? _logicalGetChildren;

    private object? _solidBgBrush, _solidFgBrush, _solidAmberBrush, _solidInputBgBrush, _solidPlaceholderBrush;
    private object? _solidCaretBrush, _solidButtonFillBrush, _solidCaptionBrush, _solidButtonInkBrush;
    private readonly HashSet<nint> _hookedHwnds = [];

    public AddonWindowEnhancer(LocalizationService loc, Action<string> log)
    {
        _loc = loc;
        _log = log;
        // The timer keeps polling because add-on windows can appear at any time and bring no event
        // this class could subscribe to.
        _timer = new Timer { Interval = 400 };
        _timer.Tick += (_, _) => Scan();
        _timer.Start();
        // Scan runs once right away so that windows already open are styled without waiting 400
        // ms.
        Scan();
    }

    private void Scan()
    {
        try
        {
            // The dispatcher hook is attempted on every tick, because a WPF dispatcher may only
            // exist after an add-on has loaded.
            HostExceptionGuard.TryHookWpfDispatcher();

            foreach (Form form in Application.OpenForms)
            {
                if (form == null || form.IsDisposed) continue;
                // The overlay, splash screen, region picker and chroma-key windows depend on their
                // own transparency or colors and are never restyled.
                if (form is OverlayForm or SplashForm) continue;
                if (IsRegionPicker(form)) continue;
                if (ChromakeySupport.LooksLikeChromakeyOverlay(form)) continue;
                EnhanceWinForms(form);
            }

            EnhanceWpfViaApplication();
            EnhanceWpfViaHwndEnum();
        }
        catch (Exception ex)
        {
            // The scan runs every 400 ms, so only the first failure is logged; later ones would
            // flood the log.
            if (!_loggedOnce)
            {
                _loggedOnce = true;
                _log($"Window enhancer: {ex.Message}");
            }
        }
    }

    private void EnhanceWinForms(Form form)
    {
        try
        {
            var keepsOwnBackColor = true;
            if (form is ControlPanelForm or OverlayMenuForm)
            {
                // host chrome keeps its own theme
            }
            else if (form.TransparencyKey.IsEmpty && !ChromakeySupport.IsMagentaKey(form.BackColor))
            {
                keepsOwnBackColor = false;
                form.Opacity = 1.0;
                // An existing color is kept unless it is translucent or nearly black (RGB sum
                // under 120); for example 11+18+32 = 61 counts as nearly black.
                if (form.BackColor.A < 255 || IsNearBlack(form.BackColor))
                    form.BackColor = PanelBg;
                form.ForeColor = PanelFg;
                ForceOpaqueHwnd(form.Handle);
            }

            // The handle is recorded once per form and dropped when the form closes. Reading
            // form.Handle inside the handler relies on the handle still existing at FormClosed.
            if (_hookedHwnds.Add(form.Handle))
                form.FormClosed += (_, _) => _hookedHwnds.Remove(form.Handle);

            ApplyWinFormsTree(form, keepsOwnBackColor);
        }
        catch { }
    }

    /// <summary>
    /// A root that keeps its own back color (host chrome, a transparency-keyed form) keeps it
    /// through the walk as well.
    /// </summary>
    private void ApplyWinFormsTree(Control root, bool keepRootBackColor)
    {
        void Walk(Control c)
        {
            try
            {
                var isInput = c is TextBox or RichTextBox or ComboBox or ListBox or NumericUpDown or TrackBar;
                var isButton = c is Button or Label or CheckBox or RadioButton or GroupBox;

                if (isButton)
                {
                    if (c is Button btn)
                    {
                        // A GetBrightness value above 0.72 means a near-white face, and alpha
                        // under 200 a see-through one; either is replaced by the dark button fill
                        // before the text color is chosen.
                        if (btn.BackColor.GetBrightness() > 0.72f || btn.BackColor.A < 200)
                            btn.BackColor = ButtonFill;
                        var backBrightness = btn.BackColor.GetBrightness();
                        var foreBrightness = btn.ForeColor.GetBrightness();
                        // Light on light gets dark ink; on a dark face (brightness under 0.45)
                        // text always becomes light. In the 0.45 to 0.55 band the color is left as
                        // it is.
                        if (backBrightness > 0.55f && foreBrightness > 0.55f)
                            btn.ForeColor = ButtonInk;
                        else if (backBrightness < 0.45f && foreBrightness < 0.45f)
                            btn.ForeColor = PanelFg;
                        else if (backBrightness < 0.45f)
                            btn.ForeColor = PanelFg;
                    }
                    else if (IsNearBlack(c.ForeColor) || c.ForeColor.GetBrightness() < 0.45f)
                        c.ForeColor = PanelFg;
                }

                if (isInput)
                {
                    c.ForeColor = PanelFg;
                    // The alpha is set to 255 because WinForms controls reject a translucent
                    // BackColor unless they support transparency.
                    c.BackColor = Color.FromArgb(255, InputBg.R, InputBg.G, InputBg.B);
                    if (c is TextBox tb)
                    {
                        tb.ForeColor = PanelFg;
                        tb.BackColor = Color.FromArgb(255, InputBg.R, InputBg.G, InputBg.B);
                        tb.BorderStyle = BorderStyle.FixedSingle;
                    }
                    if (c is ComboBox cb)
                    {
                        cb.ForeColor = PanelFg;
                        cb.BackColor = Color.FromArgb(255, InputBg.R, InputBg.G, InputBg.B);
                        cb.FlatStyle = FlatStyle.Flat;
                    }
                    var inputParent = c.Parent;
                    // The parent of an input takes the input color when its own background is
                    // translucent, nearly black or within 90 of the panel color. Otherwise the
                    // input box would not stand out from its surroundings.
                    if (inputParent != null && !(keepRootBackColor && inputParent == root) && (inputParent.BackColor.A < 255 || IsNearBlack(inputParent.BackColor) || ColorsTooClose(inputParent.BackColor, PanelBg)))
                        inputParent.BackColor = Color.FromArgb(255, InputBg.R, InputBg.G, InputBg.B);
                }
                else if ((c is Panel or Form) && !(keepRootBackColor && c == root))
                {
                    if (c.BackColor.A < 255 || IsNearBlack(c.BackColor))
                        c.BackColor = PanelBg;
                }

                // An input's text is what the user typed or chose, so it is never translated.
                if (!isInput && !string.IsNullOrWhiteSpace(c.Text))
                {
                    var loc = _loc.T(c.Text);
                    // The text is only assigned when the translation differs, which avoids
                    // needless layout and TextChanged events on every tick.
                    if (loc != c.Text) c.Text = loc;
                }

                foreach (Control child in c.Controls)
                    Walk(child);
            }
            catch { }
        }
        Walk(root);
    }

    private void EnhanceWpfViaApplication()
    {
        try
        {
            var app = Type.GetType("System.Windows.Application, PresentationFramework");
            var current = app?.GetProperty("Current", BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
            if (current == null) return;
            var windows = app!.GetProperty("Windows")?.GetValue(current) as System.Collections.IEnumerable;
            if (windows == null) return;
            foreach (var w in windows)
            {
                if (w == null) continue;
                EnhanceWpfWindow(w);
            }
        }
        catch { }
    }

    /// <summary>Addon WPF window may be top-level or a non-Window root element — walk HWND tree.</summary>
    private void EnhanceWpfViaHwndEnum()
    {
        try
        {
            EnsureWpfTypes();
            if (_fromHwnd == null) return;
            var pid = (uint)System.Diagnostics.Process.GetCurrentProcess().Id;
            // Returning true on every path keeps EnumWindows going; one window that fails must not
            // stop the others from being styled.
            _ = EnumWindows((hWnd, _) =>
            {
                try
                {
                    if (!IsWindowVisible(hWnd)) return true;
                    GetWindowThreadProcessId(hWnd, out var wp);
                    // Only windows of this process can have an HwndSource here, and invoking
                    // FromHwnd on a foreign handle would be pointless.
                    if (wp != pid) return true;
                    var src = _fromHwnd.Invoke(null, [hWnd]);
                    if (src == null) return true;
                    var root = src.GetType().GetProperty("RootVisual")?.GetValue(src);
                    if (root == null) return true;
                    // Roots that are not a Window, such as a hosted user control, get only the
                    // tree walk, without the window-level opacity, background, title and event
                    // hooks.
                    var windowType = Type.GetType("System.Windows.Window, PresentationFramework");
                    if (windowType != null && windowType.IsInstanceOfType(root))
                        EnhanceWpfWindow(root);
                    else
                        WalkWpfVisual(root, 0, LooksLikeOmnia(root));
                }
                catch { }
                return true;
            }, IntPtr.Zero);
        }
        catch { }
    }

    private void EnhanceWpfWindow(object win)
    {
        try
        {
            EnsureWpfTypes();
            var wt = win.GetType();
            try { wt.GetProperty("Opacity")?.SetValue(win, 1.0); } catch { }
            if (_solidBgBrush != null)
                TrySetBrush(win, wt, "Background", _solidBgBrush);
            var titleProp = wt.GetProperty("Title");
            var title = titleProp?.GetValue(win) as string ?? "";
            if (!string.IsNullOrEmpty(title) && titleProp != null)
            {
                var loc = _loc.T(title);
                if (loc != title) titleProp.SetValue(win, loc);
            }
            HookWindowLoaded(win);
            WalkWpfVisual(win, 0, LooksLikeOmnia(win));
        }
        catch { }
    }

    private static bool LooksLikeOmnia(object el)
    {
        try
        {
            var t = el.GetType();
            if ((t.FullName ?? t.Name).Contains("Omnia", StringComparison.OrdinalIgnoreCase))
                return true;
            foreach (var name in new[] { "Title", "Name" })
            {
                var val = t.GetProperty(name)?.GetValue(el) as string;
                if (!string.IsNullOrEmpty(val) && val.Contains("Omnia", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
        }
        catch { }
        return false;
    }

    private void EnsureWpfTypes()
    {
        // Runs once per enhancer: _visualTreeHelperType is the sentinel, so if VisualTreeHelper could
        // not be resolved the lookups are retried on every call and the brushes are rebuilt each time.
        if (_visualTreeHelperType != null) return;
        _visualTreeHelperType = Type.GetType("System.Windows.Media.VisualTreeHelper, PresentationCore");
        if (_visualTreeHelperType != null)
        {
            _getChildrenCount = _visualTreeHelperType.GetMethods(BindingFlags.Public | BindingFlags.Static)
                .FirstOrDefault(m => m.Name == "GetChildrenCount" && m.GetParameters().Length == 1);
            _getChild = _visualTreeHelperType.GetMethods(BindingFlags.Public | BindingFlags.Static)
                .FirstOrDefault(m => m.Name == "GetChild" && m.GetParameters().Length == 2);
            _getParent = _visualTreeHelperType.GetMethods(BindingFlags.Public | BindingFlags.Static)
                .FirstOrDefault(m => m.Name == "GetParent" && m.GetParameters().Length == 1);
        }

        _visualType = Type.GetType("System.Windows.Media.Visual, PresentationCore");
        _visual3dType = Type.GetType("System.Windows.Media.Media3D.Visual3D, PresentationCore");

        var depType = Type.GetType("System.Windows.DependencyObject, WindowsBase");
        var logicalHelper = Type.GetType("System.Windows.LogicalTreeHelper, PresentationFramework");
        if (logicalHelper != null && depType != null)
            _logicalGetChildren = logicalHelper.GetMethod("GetChildren", BindingFlags.Public | BindingFlags.Static, null, [depType], null);
        var hwndType = Type.GetType("System.Windows.Interop.HwndSource, PresentationCore");
        _fromHwnd = hwndType?.GetMethod("FromHwnd", BindingFlags.Public | BindingFlags.Static, null, [typeof(nint)], null);
        var colorType = Type.GetType("System.Windows.Media.Color, PresentationCore");
        _brushType = Type.GetType("System.Windows.Media.SolidColorBrush, PresentationCore");
        _colorFromArgb = colorType?.GetMethod("FromArgb", [typeof(byte), typeof(byte), typeof(byte), typeof(byte)]);
        if (_colorFromArgb != null && _brushType != null)
        {
            _solidBgBrush = MakeBrush(255, PanelBg.R, PanelBg.G, PanelBg.B);
            _solidFgBrush = MakeBrush(255, PanelFg.R, PanelFg.G, PanelFg.B);
            _solidAmberBrush = MakeBrush(255, PanelAmber.R, PanelAmber.G, PanelAmber.B);
            _solidInputBgBrush = MakeBrush(255, InputBg.R, InputBg.G, InputBg.B);
            _solidPlaceholderBrush = MakeBrush(255, PlaceholderFg.R, PlaceholderFg.G, PlaceholderFg.B);
            // The caret shares the foreground brush instead of getting its own instance.
            _solidCaretBrush = _solidFgBrush;
            _solidButtonFillBrush = MakeBrush(255, ButtonFill.R, ButtonFill.G, ButtonFill.B);
            _solidCaptionBrush = MakeBrush(255, CaptionFg.R, CaptionFg.G, CaptionFg.B);
            _solidButtonInkBrush = MakeBrush(255, ButtonInk.R, ButtonInk.G, ButtonInk.B);
            // Frozen brushes can be shared by every element in every window and cannot be changed
            // by a later assignment; a failed Freeze is ignored and the brush stays usable, just
            // unfrozen.
            TryFreeze(_solidBgBrush); TryFreeze(_solidFgBrush); TryFreeze(_solidAmberBrush);
            TryFreeze(_solidInputBgBrush); TryFreeze(_solidPlaceholderBrush);
            TryFreeze(_solidButtonFillBrush); TryFreeze(_solidCaptionBrush); TryFreeze(_solidButtonInkBrush);
        }
    }

    private object? MakeBrush(byte a, byte r, byte g, byte b)
    {
        // WPF types are bound by reflection only, so this assembly needs no compile-time reference
        // to PresentationCore; MakeBrush is only called after EnsureWpfTypes has found both
        // Color.FromArgb and SolidColorBrush.
        var c = _colorFromArgb!.Invoke(null, [a, r, g, b]);
        return Activator.CreateInstance(_brushType!, c);
    }

    private static void TryFreeze(object? brush)
    {
        try { brush?.GetType().GetMethod("Freeze", Type.EmptyTypes)?.Invoke(brush, null); } catch { }
    }

    private void WalkWpfVisual(object el, int depth, bool omnia)
    {
        // A depth cap of 60 stops runaway recursion on deep or cyclic trees, because Content and
        // Child are walked in addition to visual children and can reach the same element twice.
        if (el == null || depth > 60) return;
        var t = el.GetType();
        var name = t.Name;

        // Text elements such as Run or Paragraph are not Visuals, so VisualTreeHelper calls on
        // them would throw; they are skipped before any property is touched.
        if (IsNonVisualDocument(t, name)) return;

        try
        {
            if ((name is "TextBox" or "PasswordBox" or "RichTextBox"
                || name.EndsWith("TextBox", StringComparison.Ordinal)) && _solidInputBgBrush != null)
            {
                StyleInputField(el, t);
            }

            ThemeAddonChrome(el, t, name);
            if (omnia)
                ThemeOmniaReadable(el, t, name);

            // A TextBox's text is the user's input, so it is not translated.
            if (name is "Window" or "TextBlock")
            {
                TranslateStringProp(el, t, "Text");
                TranslateStringProp(el, t, "Title");
            }

            if (IsWpfVisual(el) && _getChildrenCount != null && _getChild != null)
            {
                var count = 0;
                try { count = (int)_getChildrenCount.Invoke(null, [el])!; } catch { }
                for (var i = 0; i < count; i++)
                {
                    object? child = null;
                    try { child = _getChild.Invoke(null, [el, i]); } catch { }
                    if (child == null) continue;
                    var ct = child.GetType();
                    // Each child is checked again, because GetChild can return objects that the
                    // type-name filter or the Visual check reject.
                    if (IsNonVisualDocument(ct, ct.Name) || !IsWpfVisual(child)) continue;
                    WalkWpfVisual(child, depth + 1, omnia);
                }
            }

            var content = t.GetProperty("Content")?.GetValue(el);
            // Content is only walked when it is itself a Visual; strings and boxed values are
            // plain data with no tree below them.
            if (content != null && content is not string && content is not ValueType && IsWpfVisual(content)
                && !IsNonVisualDocument(content.GetType(), content.GetType().Name))
                WalkWpfVisual(content, depth + 1, omnia);
            var singleChild = t.GetProperty("Child")?.GetValue(el);
            if (singleChild != null && IsWpfVisual(singleChild) && !IsNonVisualDocument(singleChild.GetType(), singleChild.GetType().Name))
                WalkWpfVisual(singleChild, depth + 1, omnia);
        }
        catch { }
    }

    private void ThemeAddonChrome(object el, Type t, string name)
    {
        try
        {
            if (name == "Button")
            {
                ThemeButtonContrast(el, t);
                TranslateStringProp(el, t, "Content");
                TranslateStringProp(el, t, "Text");
                return;
            }

            if (name is "TextBlock" or "Label" or "AccessText")
            {
                ThemeTextContrast(el, t);
                return;
            }

            if (name is "ListBoxItem" or "ListViewItem")
            {
                var bg = t.GetProperty("Background")?.GetValue(el);
                var fg = t.GetProperty("Foreground")?.GetValue(el);
                if (IsLightBrush(bg) && IsLightBrush(fg))
                    TrySetBrush(el, t, "Foreground", _solidButtonInkBrush);
                else if (IsDarkBrush(bg) && (fg == null || IsDarkBrush(fg)))
                    TrySetBrush(el, t, "Foreground", _solidFgBrush);
                else if (fg == null || IsDarkBrush(fg))
                    TrySetBrush(el, t, "Foreground", _solidFgBrush);
            }
        }
        catch { }
    }

    private void ThemeButtonContrast(object el, Type t)
    {
        var bg = t.GetProperty("Background")?.GetValue(el);
        var fg = t.GetProperty("Foreground")?.GetValue(el);
        // A missing background, one near white (sum over 620) or light on light is replaced by the
        // dark fill with light text, so that every button has readable contrast.
        if (bg == null || IsNearWhiteBrush(bg) || (IsLightBrush(bg) && IsLightBrush(fg)))
        {
            TrySetBrush(el, t, "Background", _solidButtonFillBrush);
            TrySetBrush(el, t, "Foreground", _solidFgBrush);
            return;
        }
        // A gold button keeps its fill and gets dark ink. Worked case: the panel amber 232/197/71
        // passes r>160, g>120, b<120 and 429 > 213.
        if (IsGoldBrush(bg))
        {
            TrySetBrush(el, t, "Foreground", _solidButtonInkBrush);
            return;
        }
        if (IsDarkBrush(bg))
            TrySetBrush(el, t, "Foreground", _solidFgBrush);
        else if (IsLightBrush(bg))
            TrySetBrush(el, t, "Foreground", _solidButtonInkBrush);
        // Both brushes are read again after the first change, so the final check sees the current
        // colors and not the values read before.
        fg = t.GetProperty("Foreground")?.GetValue(el);
        bg = t.GetProperty("Background")?.GetValue(el);
        if (IsLightBrush(bg) && IsLightBrush(fg))
        {
            TrySetBrush(el, t, "Background", _solidButtonFillBrush);
            TrySetBrush(el, t, "Foreground", _solidFgBrush);
        }
        else if (IsDarkBrush(bg) && IsDarkBrush(fg))
            TrySetBrush(el, t, "Foreground", _solidFgBrush);
    }

    private void ThemeTextContrast(object el, Type t)
    {
        var text = t.GetProperty("Text")?.GetValue(el) as string
            ?? t.GetProperty("Content")?.GetValue(el) as string ?? "";
        var fg = t.GetProperty("Foreground")?.GetValue(el);
        if (LooksLikeHeader(text, t, el))
        {
            TrySetBrush(el, t, "Foreground", _solidFgBrush);
            return;
        }
        // Text whose brush sum is under 280 is too dark on the navy panel and is lifted to the
        // caption gray (197+205+216 = 618).
        if (fg == null || IsDarkBrush(fg) || BrushLuminance(fg) < 280)
            TrySetBrush(el, t, "Foreground", _solidCaptionBrush);
    }

    private static bool LooksLikeHeader(string text, Type t, object el)
    {
        if (text.Contains("Blueprints", StringComparison.OrdinalIgnoreCase)
            || text.Contains("Baupl", StringComparison.OrdinalIgnoreCase))
            return true;
        try
        {
            var fs = t.GetProperty("FontSize")?.GetValue(el);
            // A font size of 16 or more, or bold text under 40 characters, counts as a header and
            // gets the brighter foreground rather than the caption gray.
            if (fs != null && Convert.ToDouble(fs) >= 16) return true;
            var fw = t.GetProperty("FontWeight")?.GetValue(el)?.ToString() ?? "";
            if (fw.Contains("Bold", StringComparison.OrdinalIgnoreCase) && text.Length > 0 && text.Length < 40)
                return true;
        }
        catch { }
        return false;
    }

    private void ThemeOmniaReadable(object el, Type t, string name)
    {
        try
        {
            if (name is "ListBox" or "ListView" or "ListBoxItem" or "ListViewItem" or "TextBlock"
                or "Window" or "Label" or "AccessText")
            {
                // Search hints get the dimmer placeholder gray so they look unlike typed text; all
                // other listed text gets the full foreground.
                if (IsSearchPlaceholder(t.GetProperty("Text")?.GetValue(el) as string) && _solidPlaceholderBrush != null)
                    TrySetBrush(el, t, "Foreground", _solidPlaceholderBrush);
                else if (_solidFgBrush != null)
                    TrySetBrush(el, t, "Foreground", _solidFgBrush);
            }

            if (name is "ListBoxItem" or "ListViewItem")
            {
                // Selected list entries take the input background, so the selection stays visible
                // once the foreground has been forced light.
                var selected = t.GetProperty("IsSelected")?.GetValue(el) as bool? == true;
                if (selected && _solidInputBgBrush != null)
                    TrySetBrush(el, t, "Background", _solidInputBgBrush);
            }
        }
        catch { }
    }

    private void StyleInputField(object el, Type t)
    {
        TrySetBrush(el, t, "Background", _solidInputBgBrush);
    }

    private void ForceOpaque(object el, Type t)
    {
        try
        {
            var p = t.GetProperty("Opacity");
            if (p != null && p.CanWrite) p.SetValue(el, 1.0);
        }
        catch { }
    }

    private void ForceOpaqueInputAncestors(object el)
    {
        if (_getParent == null) return;
        var cur = el;
        // The climb stops after 8 ancestors, at a non-Visual, or at the top, so it does not reach
        // the window background.
        for (var i = 0; i < 8 && cur != null; i++)
        {
            if (!IsWpfVisual(cur)) break;
            var ct = cur.GetType();
            var cn = ct.Name;
            if (IsNonVisualDocument(ct, cn)) break;
            ForceOpaque(cur, ct);
            if (cn == "Border")
            {
                var bg = ct.GetProperty("Background")?.GetValue(cur);
                // A Border counts as see-through when its alpha is under 250; a brush with no
                // Color property reports 255 and so is left alone.
                if (bg == null || BrushAlpha(bg) < 250)
                    TrySetBrush(cur, ct, "Background", _solidInputBgBrush);
            }
            try
            {
                if (!IsWpfVisual(cur)) break;
                cur = _getParent.Invoke(null, [cur]);
            }
            catch { break; }
        }
    }

    private static bool LooksLikeSearchStrip(object el, Type t)
    {
        try
        {
            var nm = t.GetProperty("Name")?.GetValue(el) as string;
            if (!string.IsNullOrEmpty(nm) && (nm.Contains("Search", StringComparison.OrdinalIgnoreCase)
                || nm.Contains("Suchen", StringComparison.OrdinalIgnoreCase)
                || nm.Contains("Filter", StringComparison.OrdinalIgnoreCase)))
                return true;
            var ch = t.GetProperty("Child")?.GetValue(el);
            var cn = ch?.GetType().Name ?? "";
            if (cn is "TextBox" or "ComboBox" or "PasswordBox" || cn.EndsWith("TextBox", StringComparison.Ordinal))
                return true;
        }
        catch { }
        return false;
    }

    private bool IsWpfVisual(object el)
    {
        try
        {
            if (_visualType != null && _visualType.IsInstanceOfType(el)) return true;
            if (_visual3dType != null && _visual3dType.IsInstanceOfType(el)) return true;
        }
        catch { }
        return false;
    }

    private static bool IsNonVisualDocument(Type t, string name)
    {
        if (NonVisualNames.Contains(name))
            return true;
        var ns = t.Namespace ?? "";
        // Everything in System.Windows.Documents counts as non-visual except the three viewer and
        // editor controls, which are real Visuals that host documents.
        return ns.StartsWith("System.Windows.Documents", StringComparison.Ordinal)
            && name is not ("FlowDocumentScrollViewer" or "FlowDocumentReader" or "RichTextBox");
    }

    private static bool IsRegionPicker(Form form)
    {
        var typeName = form.GetType().Name;
        return typeName.Contains("RegionPicker", StringComparison.OrdinalIgnoreCase)
            || string.Equals(form.Name, "RegionPickerForm", StringComparison.Ordinal);
    }

    /// <summary>Style external addon WPF windows as soon as they show (often before the 400ms scan tick).</summary>
    private readonly HashSet<int> _workbenchWindowHooks = [];

    private void HookWindowLoaded(object win)
    {
        // The identity hash code, not Equals, keys each window, so handlers are attached once per
        // window even though Scan and the UI events revisit it. Distinct windows can share a hash
        // code, and then the later one would get no hooks.
        if (!_workbenchWindowHooks.Add(RuntimeHelpers.GetHashCode(win)))
            return;
        try
        {
            var method = typeof(AddonWindowEnhancer).GetMethod(nameof(OnAddonWindowUiEvent), BindingFlags.Instance | BindingFlags.NonPublic);
            if (method == null) return;
            foreach (var ev in new[] { "Loaded", "ContentRendered", "Activated" })
            {
                var evtInfo = win.GetType().GetEvent(ev);
                var evtType = evtInfo?.EventHandlerType;
                if (evtType == null) continue;
                try
                {
                    // The handler binds to each event's own delegate type; with throwOnBindFailure
                    // false, a signature that does not match gives null and that event is skipped.
                    var del = Delegate.CreateDelegate(evtType, this, method, throwOnBindFailure: false);
                    if (del != null) evtInfo!.AddEventHandler(win, del);
                }
                catch { }
            }
        }
        catch { }
    }

    /// <summary>
    /// Loaded, ContentRendered and Activated all lead here, so a window is restyled as soon as it
    /// appears instead of waiting for the next tick.
    /// </summary>
    private void OnAddonWindowUiEvent(object? sender, EventArgs e)
    {
        if (sender == null) return;
        try { WalkWpfVisual(sender, 0, LooksLikeOmnia(sender)); }
        catch { }
    }

    private void TranslateStringProp(object el, Type t, string propName)
    {
        try
        {
            var p = t.GetProperty(propName);
            if (p == null || !p.CanWrite) return;
            var cur = p.GetValue(el) as string;
            // Empty and long strings (200 characters or more) are left alone; long text is likely
            // content, not a UI label.
            if (cur == null || string.IsNullOrWhiteSpace(cur) || cur.Length >= 200) return;
            var loc = _loc.T(cur);
            if (loc != cur && !string.IsNullOrWhiteSpace(loc))
                p.SetValue(el, loc);
        }
        catch { }
    }

    private void TranslateInlines(object textBlock)
    {
        try
        {
            var inlines = textBlock.GetType().GetProperty("Inlines")?.GetValue(textBlock) as System.Collections.IEnumerable;
            if (inlines == null) return;
            foreach (var run in inlines)
            {
                if (run == null) continue;
                var rt = run.GetType();
                var textProp = rt.GetProperty("Text");
                var text = textProp?.GetValue(run) as string;
                if (text == null || string.IsNullOrWhiteSpace(text)) continue;
                var loc = _loc.T(text);
                if (loc != text) textProp!.SetValue(run, loc);
            }
        }
        catch { }
    }

    private static void ForceOpaqueHwnd(nint hwnd)
    {
        if (hwnd == IntPtr.Zero) return;
        try
        {
            var ex = NativeMethods.GetWindowLong(hwnd, NativeMethods.GWL_EXSTYLE);
            // Only layered windows have an alpha to reset; 255 together with LWA_ALPHA makes the
            // window fully opaque.
            if ((ex & NativeMethods.WS_EX_LAYERED) != 0)
                NativeMethods.SetLayeredWindowAttributes(hwnd, 0, 255, NativeMethods.LWA_ALPHA);
        }
        catch { }
    }

    private static bool IsSearchPlaceholder(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        var t = text.Trim();
        return t.Contains("Search", StringComparison.OrdinalIgnoreCase)
            || t.StartsWith("Suchen", StringComparison.OrdinalIgnoreCase)
            || t.Contains("OMNIA", StringComparison.OrdinalIgnoreCase)
            || t.Equals("Name or material. Arrow keys select.", StringComparison.OrdinalIgnoreCase);
    }

    private static void TrySetBrush(object el, Type t, string propName, object? brush)
    {
        if (brush == null) return;
        try
        {
            var p = t.GetProperty(propName);
            if (p == null || !p.CanWrite) return;
            p.SetValue(el, brush);
        }
        catch { }
    }

    /// <summary>
    /// This is a Manhattan distance over RGB; under 90 counts as too close. For example 42,58,88
    /// against 11,18,32 gives 31+40+56 = 127, so they are far enough apart.
    /// </summary>
    private static bool ColorsTooClose(Color a, Color b) =>
        Math.Abs(a.R - b.R) + Math.Abs(a.G - b.G) + Math.Abs(a.B - b.B) < 90;

    private static byte BrushAlpha(object brush)
    {
        // Alpha falls back to 255 for unreadable brushes, which makes them count as opaque;
        // luminance falls back to 0, which makes them count as dark.
        if (brush == null) return 0;
        try
        {
            var cp = brush.GetType().GetProperty("Color")?.GetValue(brush);
            if (cp == null) return 255;
            return Convert.ToByte(cp.GetType().GetProperty("A")!.GetValue(cp));
        }
        catch { return 255; }
    }

    private static int BrushLuminance(object? brush)
    {
        if (brush == null) return 0;
        try
        {
            var cp = brush.GetType().GetProperty("Color")?.GetValue(brush);
            if (cp == null) return 0;
            var r = Convert.ToByte(cp.GetType().GetProperty("R")!.GetValue(cp));
            var g = Convert.ToByte(cp.GetType().GetProperty("G")!.GetValue(cp));
            var b = Convert.ToByte(cp.GetType().GetProperty("B")!.GetValue(cp));
            return r + g + b;
        }
        catch { return 0; }
    }

    private static bool IsNearBlackBrush(object? brush) =>
        BrushLuminance(brush) < 120;

    /// <summary>
    /// A null brush counts as dark, so an unset foreground is treated as needing the light color.
    /// </summary>
    private static bool IsDarkBrush(object? brush) =>
        brush == null || BrushLuminance(brush) < 280;

    private static bool IsLightBrush(object? brush)
    {
        if (brush == null) return false;
        return BrushLuminance(brush) > 480;
    }

    private static bool IsNearWhiteBrush(object? brush) =>
        BrushLuminance(brush) > 620;

    private static bool IsGoldBrush(object brush)
    {
        if (brush == null) return false;
        try
        {
            var cp = brush.GetType().GetProperty("Color")?.GetValue(brush);
            if (cp == null) return false;
            var r = Convert.ToByte(cp.GetType().GetProperty("R")!.GetValue(cp));
            var g = Convert.ToByte(cp.GetType().GetProperty("G")!.GetValue(cp));
            var b = Convert.ToByte(cp.GetType().GetProperty("B")!.GetValue(cp));
            return r > 160 && g > 120 && b < 120 && r + g > b * 3;
        }
        catch { return false; }
    }

    private static bool IsNearBlack(Color c) => c.R + c.G + c.B < 120;

    public void Dispose()
    {
        // Stopping the timer ends the scanning; event handlers already attached to windows stay in
        // place.
        _timer.Stop();
        _timer.Dispose();
    }
}
