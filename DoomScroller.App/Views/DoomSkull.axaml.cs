/*
 * Code-behind for a user control whose constructor loads its XAML-defined layout.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace DoomScroller.App.Views;

public partial class DoomSkull : UserControl
{
    public DoomSkull()
    {
        InitializeComponent();
    }
}
