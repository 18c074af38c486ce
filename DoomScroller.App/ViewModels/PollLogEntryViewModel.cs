using Avalonia;
using Avalonia.Media;
using DoomScroller.Core.Models;

namespace DoomScroller.App.ViewModels;

/// One row of the poll log page. Created once per <see cref="PollEvent"/>
/// the pollers log, on the UI thread.
public sealed class PollLogEntryViewModel : ViewModelBase
{
    public PollLogEntryViewModel(PollEvent e)
    {
        // Converted to local time before formatting, so rows read in the user's clock, 24-hour,
        // seconds shown.
        TimeText = e.At.ToLocalTime().ToString("HH:mm:ss");
        Platform = e.Platform;
        Source = e.Source;
        Detail = e.Detail;
        Kind = e.Kind;
    }

    public string TimeText { get; }
    public string Platform { get; }
    public string Source { get; }
    public string Detail { get; }
    public PollEventKind Kind { get; }

    /// True for the two kinds worth noticing - an error or a fallback -
    /// which gets a highlighted background in the log row.
    public bool IsProblem => Kind is PollEventKind.Error or PollEventKind.Fallback;

    /// A dot on the poll-log row coloured by what happened.
    public IBrush KindBrush
    {
        get
        {
            // Looked up on every read against the current theme variant; with no application or no
            // brush under the key, the dot falls back to gray.
            return Application.Current?.TryGetResource(KindBrushKey,
                       Application.Current.ActualThemeVariant, out var value) == true
                   && value is IBrush brush
                ? brush
                : Brushes.Gray;
        }
    }

    /// <summary>
    /// Any kind not listed, including ones added later, gets the dim text brush.
    /// </summary>
    private string KindBrushKey => Kind switch
    {
        PollEventKind.Fetch => "DoomAccentBrush",
        PollEventKind.Error => "DoomDangerBrush",
        PollEventKind.Fallback => "DoomHighlightBrush",
        PollEventKind.Merged => "DoomAccentSoftBrush",
        _ => "DoomTextDimBrush",
    };
}
