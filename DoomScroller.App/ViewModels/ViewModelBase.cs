using CommunityToolkit.Mvvm.ComponentModel;

namespace DoomScroller.App.ViewModels;

/// <summary>
/// The [ObservableProperty] fields in derived view models get their change notifications from this
/// base.
/// </summary>
public abstract class ViewModelBase : ObservableObject
{
    /// Counts display with a cap so "2,847" never stretches a header badge.
    public static string CapCount(int n) => n > 999 ? "999+" : n.ToString();
}
