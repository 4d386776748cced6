using System.Windows.Forms;

namespace SOLNOBEX.Overlay.Host;

/// <summary>
/// Turns WM_HOTKEY (0x0312) messages posted to this thread, not to a window, into AppController
/// hotkey ids, and polls the backup hotkey every 50 ms.
/// </summary>
internal sealed class HotkeyMessageFilter : IMessageFilter
{
    private readonly AppController _app;
    private readonly System.Windows.Forms.Timer _poll;

    public HotkeyMessageFilter(AppController app)
    {
        _app = app;
        _poll = new System.Windows.Forms.Timer { Interval = 50 };
        _poll.Tick += (_, _) => _app.PollBackupHotkey();
        _poll.Start();
    }

    public bool PreFilterMessage(ref Message m)
    {
        // A WM_HOTKEY addressed to a window, such as GlobalHotkeyService's, goes on to that window,
        // whose Dispatch drops the duplicate that the keyboard hook reports for the same press.
        if (m.Msg == NativeMethods.WM_HOTKEY && m.HWnd == IntPtr.Zero)
        {
            _app.HandleHotkey(m.WParam.ToInt32());
            // Returning true consumes the message, so it never reaches a window procedure.
            return true;
        }

        return false;
    }
}
