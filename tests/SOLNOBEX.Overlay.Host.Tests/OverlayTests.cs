/*
 * Tests for the overlay form and the window service: add-on drawing past exceptions, toasts and
 * notifications that expire, the filter form, themed windows, the reset, and screenshots. Paint
 * renders the form into a bitmap so pixels can be compared with the magenta background. The tests
 * call PrepareTransparentLayer before each paint.
 */
using SCOverlay.API;

namespace SOLNOBEX.Overlay.Host.Tests;

public class OverlayTests
{
    /// <summary>
    /// Appended to a class name, this makes an add-on whose Draw records "Draw" through the base
    /// method and then throws.
    /// </summary>
    private const string Throws = " { public override void Draw(Graphics g, Rectangle b) { base.Draw(g, b); throw new Exception(); } }";

    /// <summary>The HUD layer as the overlay paints it, on a bitmap of its size.</summary>
    private static Bitmap Paint(OverlayForm overlay)
    {
        var bitmap = new Bitmap(overlay.Width, overlay.Height);
        overlay.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size));
        return bitmap;
    }

    [Fact]
    public void Painting_DrawsEnabledAddonsDespiteThrowingOnes_ThenOnPaintOverlay_OnMagenta()
    {
        // Both draw then throw: whichever comes first, the other must still be drawn.
        using var host = new TestHost(null, "First" + Throws, "Second" + Throws, "Off { }");
        host.App.ReloadAddons();
        // A disabled add-on must not be drawn, so Off's Calls must lack "Draw".
        host.App.SetAddonEnabled(host.Addon("Off"), false);
        IAddonHost api = host.App.Host;
        var painted = Rectangle.Empty;
        // The handler keeps the bounds it is given, to compare with the overlay's client area.
        api.OnPaintOverlay += (g, b) => painted = b;
        host.App.Overlay.PrepareTransparentLayer();

        using var layer = Paint(host.App.Overlay);

        Assert.Contains("Draw", ((TestAddon)host.Addon("First").Instance).Calls);
        Assert.Contains("Draw", ((TestAddon)host.Addon("Second").Instance).Calls);
        Assert.DoesNotContain("Draw", ((TestAddon)host.Addon("Off").Instance).Calls);
        Assert.Equal(host.App.Overlay.ClientRectangle, painted);
        Assert.Equal(SystemInformation.VirtualScreen, host.App.Overlay.Bounds);
        // TestAddon's Draw paints nothing, so pixel (5, 5) keeps the background colour.
        Assert.Equal(ChromakeySupport.Magenta.ToArgb(), layer.GetPixel(5, 5).ToArgb());
    }

    [Fact]
    public void ToastAndNotification_FromTheWindowService_ReachTheLayer_AndExpire()
    {
        using var host = new TestHost();
        IAddonHost api = host.App.Host;
        var overlay = host.App.Overlay;
        overlay.PrepareTransparentLayer();
        var center = new Point(overlay.Width / 2, overlay.Height / 2);
        using (var before = Paint(overlay))
            Assert.Equal(ChromakeySupport.Magenta.ToArgb(), before.GetPixel(center.X, center.Y).ToArgb());

        api.Window.ShowToast("Saved", "Probe", NotificationLevel.Success, 1);
        // The device name matches no monitor; the test expects the notification to land on the
        // primary screen.
        api.Window.ShowNotification(new CustomNotificationOptions
        {
            Text = "Quantum ready",
            DurationSeconds = 1,
            TargetMonitorDeviceName = "no such monitor",
        });
        TestHost.Pump(100);

        // Both texts are active, in the order they were posted: toast first.
        Assert.Equal(new[] { "Saved", "Quantum ready" }, overlay.ActiveTexts);
        // The centred notification covers the middle of the primary (only) screen.
        using (var after = Paint(overlay))
            Assert.NotEqual(ChromakeySupport.Magenta.ToArgb(), after.GetPixel(center.X, center.Y).ToArgb());

        // 1300 ms is past both one-second durations, and pumping lets the expiry timers run.
        TestHost.Pump(1300);
        Assert.Empty(overlay.ActiveTexts);
    }

    [Fact]
    public void Windows_FilterIsMadeOnTheUiThread_ShowsUpdatesHides_ResetHidesIt_AllDisposedOnExit()
    {
        using var host = new TestHost();
        IAddonHost api = host.App.Host;
        host.App.Overlay.PrepareTransparentLayer();
        host.App.Overlay.ShowTransparentLayer();

        // An add-on thread asks; the overlay's UI thread (this one) must make the form.
        var call = Task.Run(() => api.Window.ShowFilterOverlay(Color.Red, 0.25f));
        // This thread keeps pumping until the task finishes, so that work the call hands to this
        // UI thread can run. Wait then only rethrows a failure from the task.
        while (!call.IsCompleted)
            TestHost.Pump(10);
        call.Wait();
        var filter = Application.OpenForms.Cast<Form>().Single(f => f.Name == "SolnobexFilterOverlay");
        // False here means the form's handle belongs to this thread.
        Assert.False(filter.InvokeRequired);
        Assert.True(filter.Visible);
        // Opacity is rounded to two places, because the value read back need not equal the float
        // passed in exactly.
        Assert.Equal((Color.Red.ToArgb(), 0.25), (filter.BackColor.ToArgb(), Math.Round(filter.Opacity, 2)));

        api.Window.HideFilterOverlay();
        Assert.False(filter.Visible);
        // Update shows the filter again even while it is hidden.
        api.Window.UpdateFilterOverlay(Color.Blue, 0.5f);
        Assert.True(filter.Visible);
        Assert.Equal((Color.Blue.ToArgb(), 0.5), (filter.BackColor.ToArgb(), Math.Round(filter.Opacity, 2)));

        // The reset hides the filter and puts the layer's click-through styles back.
        var handle = host.App.Overlay.Handle;
        // Clearing the extended styles gives the reset something to restore.
        NativeMethods.SetWindowLong(handle, NativeMethods.GWL_EXSTYLE, 0);
        host.App.ForceResetOverlay();
        Assert.False(filter.Visible);
        Assert.Equal(OverlayForm.ClickThroughStyles, NativeMethods.GetWindowLong(handle, NativeMethods.GWL_EXSTYLE));

        // Turning mouse passthrough off shows the menu, and turning it back on hides it; each
        // change is read after a pump.
        api.Window.SetMousePassthrough(false);
        TestHost.Pump(50);
        Assert.True(host.App.Menu.Visible);
        api.Window.SetMousePassthrough(true);
        TestHost.Pump(50);
        Assert.False(host.App.Menu.Visible);

        var themed = api.Window.CreateThemedWindow("Themed");
        Assert.Equal(NavigatorTheme.BackgroundOpaque, themed.BackColor);
        // Both the themed window and the filter form are disposed with the owned windows.
        host.App.Windows.DisposeOwned();
        Assert.True(themed.IsDisposed);
        Assert.True(filter.IsDisposed);
    }

    [Fact]
    public void TakeScreenshot_IsThePrimaryScreensSize()
    {
        using var host = new TestHost();
        IAddonHost api = host.App.Host;

        // Result blocks until the asynchronous capture completes.
        using var shot = api.TakeScreenshotAsync().Result;

        Assert.Equal(Screen.PrimaryScreen.Bounds.Size, shot.Size);
    }
}
