using Avalonia.Styling;

namespace DoomScroller.App.Services;

/// <summary>One colour scheme: its key in settings, display name, base theme variant and brush colours (hex).</summary>
public sealed record ThemePalette(
    string Key,
    string Name,
    ThemeVariant Variant,
    string Bg,
    string Panel,
    string PanelHigh,
    string Border,
    string Accent,
    string AccentSoft,
    string Highlight,
    string Ink,
    string Text,
    string TextDim,
    string Danger);
