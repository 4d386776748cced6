/*
 * Initialize keeps the host and restores a click count from the "Example.Clicks" setting. The
 * main-menu button and the settings control change that count and write it back at once, and Draw
 * paints it on the HUD. Visible texts are looked up through the host's T with the keys that
 * GetLocalizations supplies. A Ctrl+Alt+E hotkey shows a toast until Shutdown removes it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using SCOverlay.API;

namespace ExampleAddon;

/// <summary>
/// A small add-on: a main-menu button that counts clicks, a HUD line drawn on the overlay, a
/// hotkey that shows a toast, the count kept as a setting, and its texts as localizations.
/// </summary>
[Addon]
public sealed class ExampleAddon : IAddon
{
    private IAddonHost? _host;
    private int _clicks;

    public string Name => "Example Addon";
    public string Author => "SOLNOBEX";
    public string Version => "1.0";

    public void Initialize(IAddonHost host)
    {
        _host = host;
        // A missing or non-numeric setting falls back to 0, as does the default "0" itself.
        _clicks = int.TryParse(host.GetSetting("Example.Clicks", "0"), out var n) ? n : 0;
        // The id "Example.Toast" is also the one Shutdown unregisters, so the two strings must
        // stay equal.
        host.RegisterHotkey(() => host.Window.ShowToast("example.toast", "Example Addon"), "Example.Toast", "Ctrl+Alt+E");
        host.LogInfo("Example add-on ready");
    }

    public IEnumerable<AddonButton> GetMainMenuButtons()
    {
        // The label is a function that reads _clicks when it is called, so it gives the current
        // count, e.g. "Example: count clicks (3)" after three clicks.
        yield return new AddonButton("example.count", () => $"{_host?.T("example.button")} ({_clicks})", () =>
        {
            _clicks++;
            // Saving on every click keeps the count when the host restarts. InvalidateOverlay lets
            // Draw paint the new number.
            _host?.SetSetting("Example.Clicks", _clicks.ToString());
            _host?.InvalidateOverlay();
        });
    }

    public void Draw(Graphics g, Rectangle bounds)
    {
        // Before Initialize there is no host to supply the theme or texts, so nothing is drawn.
        if (_host == null) return;
        using var brush = new SolidBrush(_host.Theme_Accent);
        g.DrawString($"{_host.T("example.hud")}: {_clicks}", _host.Theme_TextFont, brush, bounds.Left + 20, bounds.Top + 20);
    }

    public IEnumerable<AddonControl> GetSettingsControls()
    {
        yield return new AddonControl("example.reset", "Reset count", "number", () => _clicks.ToString(), () =>
        {
            // The setting is reset too, so the next Initialize also starts from 0.
            _clicks = 0;
            _host?.SetSetting("Example.Clicks", "0");
        });
    }

    public void Shutdown() => _host?.UnregisterHotkey("Example.Toast");

    public void OnOverlayVisibilityChanged(bool isVisible) { }

    public IDictionary<string, (string text, string? description)> GetLocalizations() =>
        new Dictionary<string, (string text, string? description)>
        {
            ["example.button"] = ("Example: count clicks", null),
            ["example.hud"] = ("Example clicks", null),
            ["example.toast"] = ("Hello from the example add-on", null),
        };
}
