/*
 * Wraps a Vibe as a nav row, looking up its icon geometry once at construction and exposing an
 * observable active flag.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using DoomScroller.App.Services;
using DoomScroller.Core.Models;

namespace DoomScroller.App.ViewModels;

/// <summary>A vibe row in the nav: icon + title.</summary>
public sealed partial class VibeNavItemViewModel : ViewModelBase
{
    public VibeNavItemViewModel(Vibe vibe)
    {
        Vibe = vibe;
        Icon = DoomIcons.Get(vibe.Icon);
    }

    public Vibe Vibe { get; }

    /// <summary>
    /// Read through Vibe on each access rather than stored, unlike Icon, which is fixed when the
    /// row is built.
    /// </summary>
    public string Title => Vibe.Title;

    public Geometry? Icon { get; }

    [ObservableProperty] private bool _isActive;
}
