using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;

namespace DoomScroller.App.Views;

/// <summary>Seek — a real search box that focuses itself on arrival.</summary>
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
