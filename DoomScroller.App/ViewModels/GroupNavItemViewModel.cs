using CommunityToolkit.Mvvm.ComponentModel;
using DoomScroller.Core.Models;

namespace DoomScroller.App.ViewModels;

/// <summary>
/// A feed group in the sidebar, with its unwatched count and active state.
/// </summary>
public sealed partial class GroupNavItemViewModel : ViewModelBase
{
    /// <summary>
    /// HasUnwatched and CountText are computed from Unwatched, so they are re-announced whenever it
    /// changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasUnwatched))]
    [NotifyPropertyChangedFor(nameof(CountText))]
    private int _unwatched;

    [ObservableProperty] private bool _isActive;

    public GroupNavItemViewModel(FeedGroup group)
    {
        Group = group;
    }

    public FeedGroup Group { get; }
    /// <summary>
    /// Read from Group each time, with no change notification of its own.
    /// </summary>
    public string Title => Group.Title;
    public bool HasUnwatched => Unwatched > 0;
    public string CountText => CapCount(Unwatched);
}
