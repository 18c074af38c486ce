/*
 * Wraps a Post for display. Read and starred flags are copied into observable properties, and
 * label, opacity and text values are derived from them and the post.
 */
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using DoomScroller.Core.Models;

namespace DoomScroller.App.ViewModels;

public sealed partial class PostItemViewModel : ViewModelBase
{
    /// <summary>
    /// Flags are copied once here, so later changes go through Read and Starred, not Post.
    /// </summary>
    public PostItemViewModel(Post post) { Post = post; _read = post.Read; _starred = post.Starred; }
    public Post Post { get; }
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ItemOpacity))]
    private bool _read;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(StarLabel))]
    private bool _starred;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasImage))]
    private Bitmap? _image;
    public string StarLabel => Starred ? "Remembered" : "Remember";
    public string ItemId => Post.ItemId;
    public string Title => DisplayText.Safe(Post.Title);
    public string SourceTitle => DisplayText.Safe(Post.SourceTitle);
    public string Summary => string.IsNullOrWhiteSpace(Post.Summary) ? "(no summary)" : DisplayText.Safe(Post.Summary);
    public bool HasSummary => !string.IsNullOrWhiteSpace(Post.Summary);
    public bool HasImage => Image is not null;
    /// <summary>
    /// A comments link appears only when it is set and differs from the post link.
    /// </summary>
    public bool HasComments => !string.IsNullOrWhiteSpace(Post.CommentsUrl) && Post.CommentsUrl != Post.Link;
    public string Meta => $"{SourceTitle}  ·  {Relative(Post.PublishedAt)}{AuthorText}";
    public string PublishedText => Post.PublishedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
    /// <summary>
    /// Read posts are dimmed to 45% opacity.
    /// </summary>
    public double ItemOpacity => Read ? .45 : 1;
    private string AuthorText => string.IsNullOrWhiteSpace(Post.Author) ? "" : $"  ·  {Post.Author}";
    /// <summary>
    /// Ages truncate to whole units: 90 minutes gives "1 h ago", 30 hours gives "1 d ago", and
    /// anything 7 days or older shows the local date.
    /// </summary>
    private static string Relative(DateTimeOffset t)
    {
        var d=DateTimeOffset.UtcNow-t.ToUniversalTime();
        return d.TotalMinutes<1?"just now":d.TotalMinutes<60?$"{(int)d.TotalMinutes} min ago":d.TotalHours<24?$"{(int)d.TotalHours} h ago":d.TotalDays<7?$"{(int)d.TotalDays} d ago":t.ToLocalTime().ToString("yyyy-MM-dd");
    }
}
