/*
 * Holds one nav entry for a feed section: a fixed key and title, an icon resolved once through
 * DoomIcons, and the active flags and unread count that the nav button binds to. A change to
 * Unread also notifies HasBadge and BadgeText, so the chip's visibility and text update together.
 */
using System.Collections.ObjectModel;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using DoomScroller.App.Services;

namespace DoomScroller.App.ViewModels;

/// <summary>A feed section in the nav (news, blogs, …): icon, title, unread badge and its sources.</summary>
public sealed partial class SectionNavItemViewModel : ViewModelBase
{
    public SectionNavItemViewModel(string key, string title, string icon)
    {
        Key = key;
        Title = title;
        Icon = DoomIcons.Get(icon);
    }

    public string Key { get; }
    public string Title { get; }
    public Geometry Icon { get; }

    /// <summary>Title of the section's all-posts list.</summary>
    public string AllLabel => $"All {Title}";

    public ObservableCollection<SourceNavItemViewModel> Sources { get; } = [];

    [ObservableProperty] private bool _isActive;
    [ObservableProperty] private bool _isAllActive;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasBadge), nameof(BadgeText))]
    private int _unread;

    public bool HasBadge => Unread > 0;
    public string BadgeText => CapCount(Unread);

    /// <summary>
    /// Returning Title lets any control that shows the item without a template display the
    /// section's name.
    /// </summary>
    public override string ToString() => Title;
}
