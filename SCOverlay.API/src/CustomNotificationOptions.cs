/*
 * Options for IWindowService.ShowNotification; unless set, a notification is centered and lasts
 * three seconds.
 */
namespace SCOverlay.API;

public sealed class CustomNotificationOptions
{
    public string? Text { get; set; }
    public NotificationPosition Position { get; set; } = NotificationPosition.Center;
    public int DurationSeconds { get; set; } = 3;
    public string? TargetMonitorDeviceName { get; set; }
}
