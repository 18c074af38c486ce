namespace DoomScroller.App.ViewModels;

/// <summary>
/// Prepares API-sourced text for display.
///
/// Avalonia's Inter subset has no ZERO WIDTH JOINER glyph, and emoji presentation
/// sequences carry one. A ZWJ draws as a missing-glyph box in every control
/// that renders it. The joiner is invisible when the font is present, so it buys
/// nothing: Safe() strips ZWJ so emoji stay single-glyph.
/// </summary>
public static class DisplayText
{
    /// <summary>
    /// Null becomes an empty string; only the ZWJ is removed and every other character passes
    /// through.
    /// </summary>
    public static string Safe(string text) => (text ?? "").Replace("\u200D", "");
}
