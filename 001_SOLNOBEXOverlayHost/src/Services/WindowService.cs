using SCOverlay.API;

namespace SOLNOBEX.Overlay.Host.Services;

// SKELETON: filled by issue 4.
public sealed class WindowService : IWindowService
{
    public event Action<string, string, NotificationLevel, int>? ToastRequested;
    public event Action<CustomNotificationOptions>? HudNotificationRequested;
    public WindowService(OverlayForm overlay, Action<string> log, Action<bool> onPassthroughChanged) { }
    public void ShowToast(string message, string title = "", NotificationLevel level = NotificationLevel.Info, int durationSeconds = 5) => ToastRequested?.Invoke(message, title, level, durationSeconds);
    public void ShowRainbowToast(string message, string title = "", int durationSeconds = 5) { }
    public void ShowNotification(CustomNotificationOptions options) => HudNotificationRequested?.Invoke(options);
    public void ShowNotification(string message) { }
    public Form CreateThemedWindow(string title) => new Form { Text = title };
    public Form CreateStandardWindow(string title) => new Form { Text = title };
    public void ShowFilterOverlay(Color color, float opacity) { }
    public void HideFilterOverlay() { }
    public void UpdateFilterOverlay(Color color, float opacity) { }
    public void SetMousePassthrough(bool passthrough) { }
    public Image CaptureDesktop(string? monitorName) => DesktopCapture.CaptureMonitor(monitorName);
    public void DisposeOwned() { }
}
