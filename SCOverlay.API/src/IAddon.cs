using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace SCOverlay.API;

/// <summary>
/// Interface for addons in the Star Citizen Overlay.
/// </summary>
public interface IAddon
{
    /// <summary>Name of the addon for the menu.</summary>
    string Name { get; }

    /// <summary>Author of the addon.</summary>
    string Author { get; }

    /// <summary>Version of the addon.</summary>
    string Version { get; }

    /// <summary>
    /// Called on startup. The addon receives a host interface
    /// to access configuration, overlay invalidation, and UI state.
    /// </summary>
    void Initialize(IAddonHost host);

    /// <summary>
    /// Buttons the addon wants shown in the overlay's main menu.
    /// </summary>
    IEnumerable<AddonButton> GetMainMenuButtons();

    /// <summary>
    /// Draws the addon onto the overlay.
    /// </summary>
    void Draw(Graphics g, Rectangle bounds);

    /// <summary>
    /// Contributes widgets to the overlay's settings window.
    /// </summary>
    IEnumerable<AddonControl> GetSettingsControls();

    /// <summary>
    /// Optional custom settings panel.
    /// Return null to use the generic functional control list.
    /// </summary>
    UserControl? GetSettingsControl(IAddonHost host) => null;

    /// <summary>
    /// Called when the addon is unloaded.
    /// Dispose resources here.
    /// </summary>
    void Shutdown();

    /// <summary>
    /// Notified when overlay visibility changes.
    /// </summary>
    void OnOverlayVisibilityChanged(bool isVisible);

    /// <summary>
    /// Optional localizations for this addon.
    /// </summary>
    IDictionary<string, (string text, string? description)> GetLocalizations();

    /// <summary>
    /// Called when this addon owns the exclusive input window and its registered hotkey fires.
    /// </summary>
    void OnExclusiveHotkey() { }
}
