using System.Reflection;
using Timer = System.Windows.Forms.Timer;

namespace SOLNOBEX.Overlay.Host;

/// <summary>
/// Every 400 ms on the UI thread, calls a public parameterless RefreshWorkbench() on each enabled
/// add-on that has one. Add-ons are plain objects here, so the method is found by reflection.
/// </summary>
public sealed class WorkbenchLiveRefresh : IDisposable
{
    private readonly Func<IEnumerable<object>> _getAddonInstances;
    private readonly Action<string> _log;
    private readonly Timer _timer;
    private bool _loggedOnce;

    public WorkbenchLiveRefresh(Func<IEnumerable<object>> getAddonInstances, Action<string> log)
    {
        _getAddonInstances = getAddonInstances;
        _log = log;
        _timer = new Timer { Interval = 400 };
        _timer.Tick += (_, _) => Refresh();
        _timer.Start();
    }

    private void Refresh()
    {
        // Each add-on is tried on its own, so one that throws does not stop the refresh of the
        // others.
        foreach (var instance in _getAddonInstances().ToList())
        {
            try
            {
                instance.GetType()
                    .GetMethod("RefreshWorkbench", BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null)
                    ?.Invoke(instance, null);
            }
            catch (Exception ex)
            {
                // Runs every 400 ms, so only the first failure is logged.
                if (!_loggedOnce)
                {
                    _loggedOnce = true;
                    _log($"Workbench refresh: {(ex as TargetInvocationException)?.InnerException?.Message ?? ex.Message}");
                }
            }
        }
    }

    public void Dispose()
    {
        _timer.Stop();
        _timer.Dispose();
    }
}
