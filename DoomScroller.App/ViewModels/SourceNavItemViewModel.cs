using CommunityToolkit.Mvvm.ComponentModel;

namespace DoomScroller.App.ViewModels;

/// <summary>A source row under a nav group: unread dot + count + delete-X.</summary>
public sealed partial class SourceNavItemViewModel : ViewModelBase
{
    public SourceNavItemViewModel(string sourceId, string section, string title)
    {
        SourceId = sourceId;
        Section = section;
        Title = title;
    }

    public string SourceId { get; }

    /// <summary>The nav category this source sits under.</summary>
    public string Section { get; }

    public string Title { get; }

    /// <summary>
    /// Unread changes also notify HasUnread and CountText, which are computed and would otherwise
    /// go stale in the view.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasUnread), nameof(CountText))]
    private int _unread;

    [ObservableProperty] private bool _isActive;

    /// <summary>
    /// Set separately from removal itself, so a row can show its pending delete state.
    /// </summary>
    [ObservableProperty] private bool _markedForRemoval;

    public bool HasUnread => Unread > 0;

    public string CountText => CapCount(Unread);
}
