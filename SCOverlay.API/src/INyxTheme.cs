/*
 * Theme lookup contract: colors, fonts and surface drawing are each selected by one of the enums
 * declared beside it, a second Font overload also takes a scale factor, and Scale turns a float
 * into an int.
 */
using System;
using System.Drawing;

namespace SCOverlay.API;

public interface INyxTheme
{
    /// <summary>Shared resource dictionary for overlay host roots.</summary>
    object SharedResourceDictionary { get; }
    event Action? ThemeChanged;
    Color Color(NyxColorToken token);
    Font Font(NyxFontRole role);
    Font Font(NyxFontRole role, float scale);
    void DrawSurface(Graphics g, Rectangle bounds, NyxSurface surface);
    int Scale(float value);
}

/// <summary>
/// These members take implicit values from zero, so reordering them changes their numbers.
/// </summary>
public enum NyxColorToken
{
    Background,
    BackgroundOpaque,
    Panel,
    Text,
    TextDim,
    Accent,
    AccentHot,
    Border,
    Danger,
    Success,
    Warning,
    Button,
    ButtonHover,
    Title,
    Muted,
    Highlight,
    Surface,
    Overlay,
    Primary,
    Secondary
}

public enum NyxFontRole
{
    Title,
    Body,
    Small,
    Mono,
    Caption,
    Button,
    Header
}

public enum NyxSurface
{
    Panel,
    Card,
    Button,
    HUD,
    Modal,
    Toolbar
}
