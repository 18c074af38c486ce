using Avalonia;
using Avalonia.Media;
using DoomScroller.Core.Models;

namespace DoomScroller.App.ViewModels;

/// <summary>
/// One line of the settings' Graveyard audit listing — a channel flagged as dead or dormant,
/// with the date of its last upload when one is known.
/// </summary>
public sealed class GraveyardEntryViewModel
{
    public GraveyardEntryViewModel(string title, bool dead, DateTimeOffset? lastUpload)
    {
        Title = title;
        IsDead = dead;
        LastUpload = lastUpload;
        // Anything not dead is labelled dormant; the listing only holds flagged channels.
        StateText = dead ? "DEAD" : "DORMANT";
        // Converted to local time before formatting, so the date shown matches the user's calendar
        // day rather than the stored offset.
        LastUploadText = lastUpload is { } uploaded
            ? $"last upload {uploaded.ToLocalTime():yyyy-MM-dd}"
            : "no uploads on record";
    }

    public string Title { get; }

    /// <summary>A dead channel is shown in the danger colour.</summary>
    public bool IsDead { get; }

    public DateTimeOffset? LastUpload { get; }

    /// <summary>The status word: "DEAD" or "DORMANT".</summary>
    public string StateText { get; }

    public string LastUploadText { get; }

    /// <summary>The danger token for a dead channel, the highlight token otherwise; grey when the resource is missing.</summary>
    public IBrush StateBrush =>
        (Application.Current?.TryGetResource(IsDead ? "DoomDangerBrush" : "DoomHighlightBrush",
            Application.Current.ActualThemeVariant, out var resource) ?? false)
        && resource is IBrush brush
            ? brush
            : Brushes.Gray;
}
