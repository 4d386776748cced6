/*
 * Detects host and picker windows that use a near-magenta color key, and restores that key on
 * them. LooksLikeChromakeyOverlay is the broad test. IsBetterPicturePicker narrows it to
 * borderless, screen-sized windows that are not among the host's own forms or tool windows, and
 * DismissStuckPickers cancels and closes those. ApplyColorKey writes Magenta into TransparencyKey
 * and BackColor and sets the Win32 layered color key, but only on a form that already carries a
 * magenta-like key and has a handle. IsLikelyFullscreen compares a window's size, not its
 * position, with each monitor and with the virtual screen.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace SOLNOBEX.Overlay.Host;

/// <summary>
/// These helpers restore the magenta key and recover stuck BetterPicture pickers.
/// </summary>
internal static class ChromakeySupport
{
    /// <summary>
    /// The exact color that ApplyColorKey writes back; IsMagentaKey also accepts colors close to
    /// it.
    /// </summary>
    public static readonly Color Magenta = Color.FromArgb(255, 255, 0, 255);

    /// <summary>
    /// Tolerant match: any non-zero alpha, red and blue at least 240, green at most 20. For example
    /// (255, 250, 10, 245) counts and (255, 255, 30, 255) does not, and a fully transparent color
    /// never does.
    /// </summary>
    public static bool IsMagentaKey(Color c) =>
        c.A > 0
        && c.R >= 240
        && c.G <= 20
        && c.B >= 240;

    /// <summary>
    /// The checks run from cheapest to most specific and the first hit returns true; a null or
    /// disposed form is never an overlay.
    /// </summary>
    public static bool LooksLikeChromakeyOverlay(Form? form)
    {
        if (form is null || form.IsDisposed)
        {
            return false;
        }

        if (form is OverlayForm)
        {
            return true;
        }

        if (string.Equals(form.Name, "SolnobexFilterOverlay", StringComparison.Ordinal))
        {
            return true;
        }

        if (IsMagentaKey(form.TransparencyKey) || IsMagentaKey(form.BackColor))
        {
            return true;
        }

        var typeName = form.GetType().Name;
        if (typeName.Contains("RegionPicker", StringComparison.OrdinalIgnoreCase)
            || typeName.Contains("ScreenshotFeedback", StringComparison.OrdinalIgnoreCase)
            || typeName.Contains("PhotoMode", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // A type outside any namespace has a null Namespace, which becomes empty and fails the
        // test. A BetterPicture window counts only when it is borderless, not minimized and
        // screen-sized.
        var ns = form.GetType().Namespace ?? "";
        if (ns.Contains("BetterPicture", StringComparison.OrdinalIgnoreCase)
            && form.FormBorderStyle == FormBorderStyle.None
            && form.WindowState != FormWindowState.Minimized
            && IsLikelyFullscreen(form))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Only width and height are compared, each within 7 pixels. A 1926 x 1086 form matches a 1920
    /// x 1080 monitor (difference 6); a 1930-wide form does not.
    /// </summary>
    public static bool IsLikelyFullscreen(Form form)
    {
        var bounds = form.Bounds;
        foreach (var screen in Screen.AllScreens)
        {
            if (Math.Abs(bounds.Width - screen.Bounds.Width) < 8
                && Math.Abs(bounds.Height - screen.Bounds.Height) < 8)
            {
                return true;
            }
        }

        // A window that spans several monitors can match only the combined virtual-screen
        // rectangle.
        var virt = SystemInformation.VirtualScreen;
        return Math.Abs(bounds.Width - virt.Width) < 8
            && Math.Abs(bounds.Height - virt.Height) < 8;
    }

    /// <summary>
    /// Same null and disposed guard; true marks a form that DismissStuckPickers will cancel and
    /// close.
    /// </summary>
    public static bool IsBetterPicturePicker(Form? form)
    {
        if (form is null || form.IsDisposed)
        {
            return false;
        }

        // The host's own windows are excluded first. A magenta OverlayForm is therefore never a
        // picker, even though LooksLikeChromakeyOverlay accepts it.
        if (form is OverlayForm or ControlPanelForm or OverlayMenuForm or SplashForm)
        {
            return false;
        }

        var name = form.GetType().Name;
        if (name.Contains("Editor", StringComparison.OrdinalIgnoreCase)
            || name.Contains("Gallery", StringComparison.OrdinalIgnoreCase)
            || name.Contains("Settings", StringComparison.OrdinalIgnoreCase)
            || name.Contains("Preset", StringComparison.OrdinalIgnoreCase)
            || name.Contains("Hotkey", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (!LooksLikeChromakeyOverlay(form))
        {
            return false;
        }

        return form.FormBorderStyle == FormBorderStyle.None
            && IsLikelyFullscreen(form);
    }

    /// <summary>
    /// A created handle is required because the Win32 calls below act on form.Handle.
    /// </summary>
    public static void ApplyColorKey(Form? form)
    {
        if (form is null || form.IsDisposed || !form.IsHandleCreated)
        {
            return;
        }

        // An empty or fully transparent TransparencyKey means no key is set, so the back color
        // decides whether the form is chroma-keyed.
        var key = form.TransparencyKey;
        if (key.IsEmpty || key.A == 0)
        {
            key = form.BackColor;
        }

        if (!IsMagentaKey(key) && !IsMagentaKey(form.TransparencyKey))
        {
            return;
        }

        try
        {
            form.AllowTransparency = true;
            if (!IsMagentaKey(form.TransparencyKey))
            {
                form.TransparencyKey = Magenta;
            }

            if (!IsMagentaKey(form.BackColor))
            {
                form.BackColor = Magenta;
            }

            // WS_EX_LAYERED must be set before SetLayeredWindowAttributes, so the style is added
            // only when missing. Alpha 255 with LWA_COLORKEY keeps the window opaque except for
            // pixels equal to Magenta.
            var handle = form.Handle;
            var exStyle = NativeMethods.GetWindowLong(handle, NativeMethods.GWL_EXSTYLE);
            if ((exStyle & NativeMethods.WS_EX_LAYERED) == 0)
            {
                NativeMethods.SetWindowLong(
                    handle,
                    NativeMethods.GWL_EXSTYLE,
                    exStyle | NativeMethods.WS_EX_LAYERED);
            }

            NativeMethods.SetLayeredWindowAttributes(
                handle,
                NativeMethods.ToColorRef(Magenta),
                255,
                NativeMethods.LWA_COLORKEY);
        }
        catch
        {
            // If the form died between checks, ignore — next show retries.
        }
    }

    /// <summary>
    /// Closes full-screen magenta picker forms that were left visible.
    /// </summary>
    public static void DismissStuckPickers()
    {
        // ToArray takes a snapshot, because closing a form removes it from Application.OpenForms
        // while the loop is running.
        foreach (var form in Application.OpenForms.Cast<Form>().ToArray())
        {
            try
            {
                if (!IsBetterPicturePicker(form))
                {
                    continue;
                }

                // DialogResult is set first so that a caller blocked in ShowDialog receives
                // Cancel. Hide then takes the window off screen even if a FormClosing handler
                // cancels the Close.
                form.DialogResult = DialogResult.Cancel;
                form.Hide();
                form.Close();
            }
            catch
            {
                // Form may already be closing.
            }
        }
    }
}
