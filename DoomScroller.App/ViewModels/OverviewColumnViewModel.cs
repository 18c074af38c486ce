using System.Collections.ObjectModel;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace DoomScroller.App.ViewModels;

/// <summary>
/// A single per-section column of the Overview. Holds the freshest items for
/// one followed section and knows how to fetch the next page in place - so each
/// column grows independently (the Overview has no shared feed to append to,
/// unlike the video and post lists).
/// </summary>
public sealed partial class OverviewColumnViewModel : ViewModelBase
{
    /// <summary>
    /// The owner supplies the fetch; the column passes itself so the callback can read NextPage and
    /// fill Items.
    /// </summary>
    private readonly Func<OverviewColumnViewModel, Task> loadMore;

    public OverviewColumnViewModel(string title, Geometry? icon,
        Func<OverviewColumnViewModel, Task> loadMore)
    {
        this.loadMore = loadMore;
        Title = title;
        Icon = icon;
        Items = new ObservableCollection<object>();
        // Starts at 1 so the first extension is the freshest pull; the callback is expected to
        // advance it.
        NextPage = 1;
    }

    public string Title { get; }

    /// The section's icon path (row glyph beside the title).
    public Geometry? Icon { get; }

    public ObservableCollection<object> Items { get; }

    /// Next page to request when this column is extended. Page 1 = the
    /// freshest pull.
    internal int NextPage;

    /// <summary>
    /// HasMore starts false, so LoadMore stays disabled until the owner sets it after a fetch.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(LoadMoreCommand))]
    private bool _hasMore;

    /// <summary>
    /// Returns the callback's Task so the command reports it as running while the fetch is in
    /// flight.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasMore))]
    private Task LoadMore() => loadMore(this);
}
