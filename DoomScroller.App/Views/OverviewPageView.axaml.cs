/*
 * Builds the overview page by loading its XAML layout on construction.
 */
using Avalonia.Controls;

namespace DoomScroller.App.Views;

public partial class OverviewPageView : UserControl
{
    public OverviewPageView() => InitializeComponent();
}
