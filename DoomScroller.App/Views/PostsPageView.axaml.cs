/*
 * Builds the posts page by loading its XAML layout on construction.
 */
using Avalonia.Controls;

namespace DoomScroller.App.Views;

public partial class PostsPageView : UserControl
{
    public PostsPageView() => InitializeComponent();
}
