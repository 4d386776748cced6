/*
 * Installs process-wide handlers that turn unhandled exceptions from WinForms, the AppDomain,
 * unobserved tasks and, when WPF is loaded, WPF dispatchers into a trace line and, at most, one
 * message box at a time. WPF is reached only through reflection, so TryHookWpfDispatcher can be
 * retried until a WPF Application exists. Each dispatcher is hooked once, and its exceptions are
 * marked handled. Report always traces, and it skips the dialog for non-fatal resource-lookup and
 * visual-tree errors and while another dialog is open.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SOLNOBEX.Overlay.Host;

/// <summary>
/// Keeps the host running when addon UI throws. Hooks WinForms, AppDomain,
/// task and (via reflection, without hard project references) WPF dispatcher
/// exception paths.
/// </summary>
internal static class HostExceptionGuard
{
    /// <summary>
    /// 1 while WPF hooking has succeeded or is in progress, 0 when it may be tried again; it is
    /// changed only through Interlocked.
    /// </summary>
    private static int _wpfHooked;
    /// <summary>
    /// 1 while a message box is open; reports that arrive in the meantime are only traced.
    /// </summary>
    private static int _dialogBusy;
    /// <summary>Each dispatcher gets the handler once, however often or from where it is found.</summary>
    private static readonly HashSet<object> _hookedDispatchers = new();

    public static void Install()
    {
        // Sends UI-thread exceptions to ThreadException instead of ending the app. WinForms throws
        // if this is called after the first window exists, so Install must run early.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) => Report(
            "A window hit an error. SOLNOBEX Navigator is still running.",
            e.Exception,
            fatal: false);

        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            var ex = e.ExceptionObject as Exception;
            Report(
                e.IsTerminating
                    ? "A fatal error occurred. The host may need a restart."
                    : "A background error occurred. SOLNOBEX Navigator is still running.",
                ex,
                fatal: e.IsTerminating);
        };

        // SetObserved marks the task exception as observed, so the runtime does not escalate it as
        // unhandled.
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            e.SetObserved();
            Report(
                "A background task failed. SOLNOBEX Navigator is still running.",
                e.Exception,
                fatal: false);
        };

        TryHookWpfDispatcher();
    }

    /// <summary>
    /// Call again whenever WPF may have been loaded after Install (e.g. first
    /// WPF addon launch). Safe to call many times.
    /// </summary>
    public static void TryHookWpfDispatcher()
    {
        // Only the caller that changes the flag from 0 to 1 proceeds. Other callers return at
        // once, including ones that arrive while a first attempt is still running.
        if (Interlocked.CompareExchange(ref _wpfHooked, 1, 0) == 1)
        {
            return;
        }

        try
        {
            // Type.GetType returns null when the assembly cannot be found, which leaves nothing
            // hooked.
            var dispatcherType = Type.GetType("System.Windows.Threading.Dispatcher, WindowsBase");
            // CurrentDispatcher is the calling thread's dispatcher, which WPF creates on first
            // access.
            var currentDispatcher = dispatcherType?
                .GetProperty("CurrentDispatcher", BindingFlags.Public | BindingFlags.Static)?
                .GetValue(null);
            if (currentDispatcher is not null)
            {
                HookDispatcher(currentDispatcher);
            }

            var appType = Type.GetType("System.Windows.Application, PresentationFramework");
            var current = appType?
                .GetProperty("Current", BindingFlags.Public | BindingFlags.Static)?
                .GetValue(null);
            if (current is not null)
            {
                var dispatcher = appType!.GetProperty("Dispatcher")?.GetValue(current);
                if (dispatcher is not null)
                {
                    HookDispatcher(dispatcher);
                }

                var eventInfo = appType.GetEvent("DispatcherUnhandledException");
                if (eventInfo is not null)
                {
                    var handlerType = eventInfo.EventHandlerType!;
                    var method = typeof(HostExceptionGuard).GetMethod(
                        nameof(OnWpfAppUnhandled),
                        BindingFlags.NonPublic | BindingFlags.Static)!;
                    // CreateDelegate binds the (object, EventArgs) handler to the event's own
                    // handler type; this is allowed because the handler's parameters are base
                    // types of the event's parameters.
                    var handler = Delegate.CreateDelegate(handlerType, method);
                    eventInfo.AddEventHandler(current, handler);
                }
            }
            else
            {
                // With no WPF Application yet, the flag is cleared so a later call can try again;
                // the dispatcher already hooked is then skipped through _hookedDispatchers.
                Interlocked.Exchange(ref _wpfHooked, 0);
            }
        }
        catch
        {
            // Any reflection failure also clears the flag, allowing a retry.
            Interlocked.Exchange(ref _wpfHooked, 0);
        }
    }

    private static void HookDispatcher(object dispatcher)
    {
        try
        {
            // Add returns false for a dispatcher that is already hooked, so repeated calls never
            // attach a second handler.
            if (!_hookedDispatchers.Add(dispatcher))
            {
                return;
            }

            var eventInfo = dispatcher.GetType().GetEvent("UnhandledException");
            if (eventInfo is null)
            {
                return;
            }

            var handlerType = eventInfo.EventHandlerType!;
            var method = typeof(HostExceptionGuard).GetMethod(
                nameof(OnWpfDispatcherUnhandled),
                BindingFlags.NonPublic | BindingFlags.Static)!;
            var handler = Delegate.CreateDelegate(handlerType, method);
            eventInfo.AddEventHandler(dispatcher, handler);
        }
        catch
        {
            // ignore individual hook failures
        }
    }

    private static void OnWpfDispatcherUnhandled(object sender, EventArgs e)
    {
        MarkHandled(e, "Addon UI error. SOLNOBEX Navigator is still running.");
    }

    private static void OnWpfAppUnhandled(object sender, EventArgs e)
    {
        MarkHandled(e, "Addon UI error. SOLNOBEX Navigator is still running.");
    }

    /// <summary>
    /// Setting Handled to true stops WPF from treating the exception as fatal. Both kinds of WPF
    /// event args are read by property name, Handled and Exception.
    /// </summary>
    private static void MarkHandled(EventArgs e, string title)
    {
        try
        {
            var t = e.GetType();
            t.GetProperty("Handled")?.SetValue(e, true);
            var ex = t.GetProperty("Exception")?.GetValue(e) as Exception;
            Report(title, ex, fatal: false);
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>
    /// Resource-lookup and visual-tree errors from addon UI are treated as
    /// noise, not user-facing popups.
    /// </summary>
    private static bool IsQuietVisualTreeException(Exception? ex)
    {
        // Walks the exception and its chain of inner exceptions. For example, a wrapper whose
        // inner exception is a ResourceReferenceKeyNotFoundException counts as quiet.
        for (Exception? cur = ex; cur is not null; cur = cur.InnerException)
        {
            var name = cur.GetType().Name;
            var msg = cur.Message ?? "";
            if (name.Contains("ResourceReferenceKeyNotFound", StringComparison.Ordinal)
                || msg.Contains("resource not found", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (cur is InvalidOperationException
                && (msg.Contains("is not a Visual", StringComparison.OrdinalIgnoreCase)
                    || msg.Contains("Visual3D", StringComparison.OrdinalIgnoreCase)
                    || msg.Contains("System.Windows.Documents.Run", StringComparison.Ordinal)))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The detail text is the headline, a blank line, and then the exception's type name and
    /// message.
    /// </summary>
    private static void Report(string headline, Exception? ex, bool fatal)
    {
        var detail = ex is null
            ? headline
            : $"{headline}\n\n{ex.GetType().Name}: {ex.Message}";
        try
        {
            System.Diagnostics.Trace.WriteLine("[SOLNOBEX] " + detail);
        }
        catch
        {
            // ignore
        }

        // A fatal error always reaches the dialog check, even when it matches the quiet patterns.
        if (!fatal && IsQuietVisualTreeException(ex))
        {
            return;
        }

        // The busy flag is reset in finally, even when showing the dialog fails.
        if (Interlocked.CompareExchange(ref _dialogBusy, 1, 0) != 0)
        {
            return;
        }

        try
        {
            MessageBox.Show(
                detail,
                fatal ? "SOLNOBEX Navigator" : "SOLNOBEX Navigator — addon error",
                MessageBoxButtons.OK,
                fatal ? MessageBoxIcon.Error : MessageBoxIcon.Warning);
        }
        catch
        {
            // Do not let dialog failures become a second fatal path.
        }
        finally
        {
            Interlocked.Exchange(ref _dialogBusy, 0);
        }
    }
}
