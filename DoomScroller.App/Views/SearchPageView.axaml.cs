using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;

namespace DoomScroller.App.Views;

/// <summary>The Search page; its query box focuses itself on arrival.</summary>
public partial class SearchPageView : UserControl
{
    public SearchPageView()
    {
        InitializeComponent();
        // Deferred so focus lands after attaching finishes; it reruns on every reattach.
        AttachedToVisualTree += (_, _) =>
            Dispatcher.UIThread.Post(() => QueryBox.Focus(), DispatcherPriority.Input);
    }
}
