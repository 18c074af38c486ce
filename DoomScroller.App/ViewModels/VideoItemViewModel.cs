/*
 * Wraps one Video for display. Text properties pass the model's strings through DisplayText.Safe
 * and derive labels from its fields. Watched, Starred and Thumbnail are bindable properties that
 * raise change notifications. Watched and Starred are copied from the model once, and nothing in
 * this class writes them back to Video.
 */
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using DoomScroller.Core.Models;

namespace DoomScroller.App.ViewModels;

public sealed partial class VideoItemViewModel : ViewModelBase
{
    public VideoItemViewModel(Video video)
    {
        Video = video;
        // Setting the backing fields directly avoids raising change notifications during
        // construction.
        _watched = video.Watched;
        _starred = video.Starred;
    }

    public Video Video { get; }

    public string StarLabel => Starred ? "Remembered" : "Remember";

    public string VideoId => Video.VideoId;
    public string Title => DisplayText.Safe(Video.Title);
    public string ChannelTitle => DisplayText.Safe(Video.ChannelTitle);

    public string Description => string.IsNullOrWhiteSpace(Video.Description)
        ? "(no description)"
        : DisplayText.Safe(Video.Description);

    /// <summary>
    /// A null IsShort is treated as not a short.
    /// </summary>
    public bool IsShort => Video.IsShort ?? false;

    public string Meta => $"{ChannelTitle}  ·  {Relative(Video.PublishedAt)}{ViewsText}";

    public string PublishedText => Video.PublishedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm");

    private string ViewsText =>
        Video.Views is { } v
            ? $"  ·  {FormatViews(v)} views"
            : "";

    /// <summary>
    /// Worked values: 1_500 gives "1.5k", 12_000 gives "12k", 2_000_000 gives "2M", and 999 stays
    /// "999".
    /// </summary>
    private static string FormatViews(long v) => v switch
    {
        >= 1_000_000 => $"{v / 1_000_000.0:0.#}M",
        >= 1_000 => $"{v / 1_000.0:0.#}k",
        _ => v.ToString(),
    };

    /// <summary>
    /// Buckets the age by minutes: 90 minutes gives "1 h ago", three days gives "3 d ago", and a
    /// week or more shows the local date. A future timestamp gives negative minutes and shows "just
    /// now".
    /// </summary>
    private static string Relative(DateTimeOffset t)
    {
        var age = DateTimeOffset.UtcNow - t.ToUniversalTime();
        return age.TotalMinutes switch
        {
            < 1 => "just now",
            < 60 => $"{(int)age.TotalMinutes} min ago",
            < 60 * 24 => $"{(int)age.TotalHours} h ago",
            < 60 * 24 * 7 => $"{(int)age.TotalDays} d ago",
            _ => t.ToLocalTime().ToString("yyyy-MM-dd"),
        };
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ItemOpacity))]
    private bool _watched;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StarLabel))]
    private bool _starred;

    /// <summary>
    /// Dims watched items; the NotifyPropertyChangedFor attribute on _watched re-raises this
    /// property when Watched changes.
    /// </summary>
    public double ItemOpacity => Watched ? 0.45 : 1.0;

    [ObservableProperty] private Bitmap? _thumbnail;
}
