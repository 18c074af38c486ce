/*
 * Avalonia view that only loads its XAML layout on construction.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using DoomScroller.App.Services;
using DoomScroller.App.ViewModels;

namespace DoomScroller.App.Views;

public partial class VibesPageView : UserControl
{
    public VibesPageView()
    {
        // Without this call the control builds no children and shows nothing.
        InitializeComponent();
    }
}
