using System.Reflection;
using SCOverlay.API;

namespace SOLNOBEX.Overlay.Host.Addons;

/// <summary>
/// One scanned add-on DLL: where it was found, its instance and assembly, whether it is enabled,
/// and the error that stopped it, if any.
/// </summary>
public sealed class LoadedAddon
{
    public string Folder { get; init; } = "";
    public string DllPath { get; init; } = "";
    public IAddon Instance { get; init; } = null!;
    public Assembly Assembly { get; init; } = null!;
    public bool Enabled { get; set; }
    public string? LoadError { get; set; }
    /// <summary>Initialize has run with no Shutdown since: the instance is live, even while disabled.</summary>
    public bool Initialized { get; set; }
}
