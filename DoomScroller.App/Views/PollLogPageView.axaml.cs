/*
 * Builds the poll log page by loading its XAML layout on construction.
 */
using Avalonia.Controls;

namespace DoomScroller.App.Views;

public partial class PollLogPageView : UserControl
{
    public PollLogPageView() => InitializeComponent();
}
