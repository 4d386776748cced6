using SCOverlay.API;

namespace SOLNOBEX.Overlay.Host.Services;

/// <summary>
/// IAddonHost.Window: toasts and notifications are raised as events that AppController marshals
/// to the HUD layer; windows made here are kept so the host can dispose them on exit.
/// </summary>
public sealed class WindowService : IWindowService
{
    public event Action<string, string, NotificationLevel, int>? ToastRequested;
    public event Action<CustomNotificationOptions>? HudNotificationRequested;

    private readonly OverlayForm _overlay;
    private readonly Action<string> _log;
    private readonly Action<bool> _onPassthroughChanged;
    private readonly List<Form> _owned = new();
    private FilterForm? _filter;

    public WindowService(OverlayForm overlay, Action<string> log, Action<bool> onPassthroughChanged)
    {
        _overlay = overlay;
        _log = log;
        _onPassthroughChanged = onPassthroughChanged;
    }

    public void ShowToast(string message, string title = "", NotificationLevel level = NotificationLevel.Info, int durationSeconds = 5) =>
        ToastRequested?.Invoke(message, title, level, durationSeconds);

    /// <summary>The HUD has no rainbow style; it is shown as an info toast.</summary>
    public void ShowRainbowToast(string message, string title = "", int durationSeconds = 5) =>
        ToastRequested?.Invoke(message, title, NotificationLevel.Info, durationSeconds);

    public void ShowNotification(CustomNotificationOptions options) => HudNotificationRequested?.Invoke(options);

    public void ShowNotification(string message) =>
        HudNotificationRequested?.Invoke(new CustomNotificationOptions { Text = message });

    public Form CreateThemedWindow(string title)
    {
        var form = CreateStandardWindow(title);
        NavigatorTheme.ApplyForm(form);
        return form;
    }

    public Form CreateStandardWindow(string title)
    {
        var form = new Form { Text = title };
        _owned.Add(form);
        return form;
    }

    public void ShowFilterOverlay(Color color, float opacity) => OnOverlayThread(() =>
    {
        if (_filter == null)
        {
            _filter = new FilterForm
            {
                Name = "SolnobexFilterOverlay",
                FormBorderStyle = FormBorderStyle.None,
                ShowInTaskbar = false,
                TopMost = true,
                StartPosition = FormStartPosition.Manual,
                Bounds = SystemInformation.VirtualScreen,
            };
            _owned.Add(_filter);
        }
        _filter.BackColor = color;
        _filter.Opacity = opacity;
        _filter.Show();
    });

    public void HideFilterOverlay() => OnOverlayThread(() => _filter?.Hide());

    /// <summary>Same as showing: both change colour and opacity and show the filter if hidden.</summary>
    public void UpdateFilterOverlay(Color color, float opacity) => ShowFilterOverlay(color, opacity);

    public void SetMousePassthrough(bool passthrough)
    {
        _log("Mouse passthrough " + (passthrough ? "on" : "off") + " requested by an add-on.");
        _onPassthroughChanged(passthrough);
    }

    public Image CaptureDesktop(string? monitorName) => DesktopCapture.CaptureMonitor(monitorName);

    public void DisposeOwned()
    {
        foreach (var form in _owned)
            form.Dispose();
        _owned.Clear();
        _filter = null;
    }

    /// <summary>
    /// Add-ons call from their own threads, but a form must be made and changed on the thread
    /// whose message loop runs it, the overlay's.
    /// </summary>
    private void OnOverlayThread(Action action)
    {
        if (_overlay.InvokeRequired)
            _overlay.Invoke(action);
        else
            action();
    }

    /// <summary>
    /// The click-through styles are part of the window's creation styles, so WinForms keeps them
    /// when it rewrites the styles (as setting Opacity does).
    /// </summary>
    private sealed class FilterForm : Form
    {
        protected override bool ShowWithoutActivation => true;

        protected override CreateParams CreateParams
        {
            get
            {
                var cp = base.CreateParams;
                cp.ExStyle |= OverlayForm.ClickThroughStyles;
                return cp;
            }
        }
    }
}
