/*
 * Takes a screenshot of one monitor after hiding every host overlay and chroma-keyed window that
 * would otherwise appear in it. CaptureMonitor resolves the monitor, then hides the blocking
 * windows while recording which ones were visible. It pumps messages and waits so the desktop can
 * repaint, then copies the screen into a new bitmap. In a finally block it shows the hidden
 * windows again and reapplies their color key. The caller owns the returned image and must dispose
 * it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace SOLNOBEX.Overlay.Host;

/// <summary>
/// Desktop screenshots for addons. Hides SOLNOBEX host forms during capture so
/// the chromakey overlay never ends up in the image.
/// </summary>
internal static class DesktopCapture
{
    /// <summary>
    /// A null, blank or unmatched device name captures the monitor under the mouse pointer instead.
    /// </summary>
    public static Image CaptureMonitor(string? targetMonitorDeviceName)
    {
        Rectangle bounds = ResolveScreen(targetMonitorDeviceName).Bounds;
        var hidden = HideCaptureBlockers();
        try
        {
            // Pumping messages around a short sleep gives hidden windows time to disappear, and
            // the windows under them time to repaint, before any pixels are copied.
            Application.DoEvents();
            Thread.Sleep(60);
            Application.DoEvents();

            // Bitmap rejects a zero width or height, so each dimension is kept at 1 or more.
            var width = Math.Max(1, bounds.Width);
            var height = Math.Max(1, bounds.Height);
            var shot = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            try
            {
                using var g = Graphics.FromImage(shot);
                g.CopyFromScreen(bounds.X, bounds.Y, 0, 0, bounds.Size, CopyPixelOperation.SourceCopy);
                return shot;
            }
            catch
            {
                // A failed copy releases the bitmap, which nobody else gets to dispose.
                shot.Dispose();
                throw;
            }
        }
        finally
        {
            Restore(hidden);
        }
    }

    private static Screen ResolveScreen(string? deviceName)
    {
        if (!string.IsNullOrWhiteSpace(deviceName))
        {
            // The first screen whose device name equals or contains the given text wins, ignoring
            // case, so a fragment of the name can also select a monitor.
            var match = Screen.AllScreens.FirstOrDefault(s =>
                s.DeviceName.Equals(deviceName, StringComparison.OrdinalIgnoreCase)
                || s.DeviceName.Contains(deviceName, StringComparison.OrdinalIgnoreCase));
            if (match is not null)
            {
                return match;
            }
        }

        return Screen.FromPoint(Control.MousePosition)
               ?? Screen.PrimaryScreen
               ?? Screen.AllScreens.First();
    }

    /// <summary>
    /// Each entry stores the form and whether it was visible before hiding, so Restore shows again
    /// only the forms that were shown.
    /// </summary>
    private static List<(Form Form, bool WasVisible)> HideCaptureBlockers()
    {
        var list = new List<(Form, bool)>();
        foreach (Form form in Application.OpenForms)
        {
            if (form is null || form.IsDisposed || !ShouldHideForCapture(form))
            {
                continue;
            }

            list.Add((form, form.Visible));
            try
            {
                form.Hide();
            }
            catch
            {
                // Dead forms are rare while Application.OpenForms still lists them.
            }
        }

        return list;
    }

    private static bool ShouldHideForCapture(Form form)
    {
        if (form is OverlayForm or OverlayMenuForm or SplashForm)
        {
            return true;
        }

        if (string.Equals(form.Name, "SolnobexFilterOverlay", StringComparison.Ordinal))
        {
            return true;
        }

        if (ChromakeySupport.LooksLikeChromakeyOverlay(form))
        {
            return true;
        }

        // Also hides any other borderless, topmost, screen-sized window that is translucent
        // (Opacity under 0.99) or has a magenta back color.
        if (form.FormBorderStyle == FormBorderStyle.None
            && form.TopMost
            && ChromakeySupport.IsLikelyFullscreen(form)
            && (form.Opacity < 0.99 || ChromakeySupport.IsMagentaKey(form.BackColor)))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Each form is restored inside its own try, so one failing window does not stop the rest from
    /// being restored.
    /// </summary>
    private static void Restore(List<(Form Form, bool WasVisible)> hidden)
    {
        foreach (var (form, wasVisible) in hidden)
        {
            try
            {
                if (form.IsDisposed)
                {
                    continue;
                }

                if (wasVisible)
                {
                    form.Show();
                }

                // Runs for every hidden entry, visible or not; ApplyColorKey returns at once for
                // forms without a magenta key.
                ChromakeySupport.ApplyColorKey(form);
            }
            catch
            {
                // ignore
            }
        }
    }
}
