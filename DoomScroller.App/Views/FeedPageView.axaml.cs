/*
 * Avalonia user control whose content is defined in its XAML markup.
 */
using Avalonia.Controls;

namespace DoomScroller.App.Views;

public partial class FeedPageView : UserControl
{
    /// <summary>
    /// Loads that markup; skipping it leaves the control empty.
    /// </summary>
    public FeedPageView() => InitializeComponent();
}
