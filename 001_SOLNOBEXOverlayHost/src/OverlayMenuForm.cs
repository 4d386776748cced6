using SCOverlay.API;
using SOLNOBEX.Overlay.Host.Addons;

namespace SOLNOBEX.Overlay.Host;

// SKELETON: filled by issue 5.
public sealed class OverlayMenuForm : Form
{
    public Func<IReadOnlyList<LoadedAddon>> GetAddons { get; set; } = () => Array.Empty<LoadedAddon>();
    public Func<IAddon?> GetMenuOwner { get; set; } = () => null;
    public Func<Action?> GetMenuOnBack { get; set; } = () => null;
    public Action RequestShowControlPanel { get; set; } = () => { };
    public Func<string, string> Translate { get; set; } = s => s;
    public IAddonHost? Host { get; set; }
    public event Action? MenuClosed;
    public void ShowMenu() { RebuildButtons(); Show(); }
    public void HideMenu() { Hide(); MenuClosed?.Invoke(); }
    public void RebuildButtons() { }
}
