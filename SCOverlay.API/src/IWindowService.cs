/*
 * Window and notification contract for addons: toasts and notifications, creation of themed or
 * standard forms, a colored filter overlay shown, updated and hidden by color and opacity, and
 * mouse passthrough.
 */
using System.Drawing;
using System.Windows.Forms;

namespace SCOverlay.API;

public interface IWindowService
{
    /// <summary>
    /// Omitted arguments give an empty title, Info level and five seconds, unlike the three-second
    /// default of CustomNotificationOptions.
    /// </summary>
    void ShowToast(string message, string title = "", NotificationLevel level = NotificationLevel.Info, int durationSeconds = 5);
    void ShowRainbowToast(string message, string title = "", int durationSeconds = 5);
    void ShowNotification(CustomNotificationOptions options);
    void ShowNotification(string message);

    Form CreateThemedWindow(string title);
    Form CreateStandardWindow(string title);

    void ShowFilterOverlay(Color color, float opacity);
    void HideFilterOverlay();
    void UpdateFilterOverlay(Color color, float opacity);
    void SetMousePassthrough(bool passthrough);
}

public enum NotificationLevel
{
    Info,
    Success,
    Warning,
    Error
}

/// <summary>
/// Positioning of a custom notification.
/// </summary>
public enum NotificationPosition
{
    /// <summary>
    /// Members run row by row from top to bottom and left to right across a three-by-three grid.
    /// </summary>
    TopLeft,
    TopCenter,
    TopRight,
    MiddleLeft,
    Center,
    MiddleRight,
    BottomLeft,
    BottomCenter,
    BottomRight
}
