using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;

namespace DoomScroller.App.Views;

public partial class RelicsPageView : UserControl
{
    public RelicsPageView()
    {
        // Loads the XAML and assigns the FilterBox field from its x:Name; the focus handler below
        // reads that field.
        InitializeComponent();

        // Focus the sift on open. Focusing in the attach handler itself
        // races the layout pass (the target is not focusable yet), so the
        // focus is posted to the dispatcher at Input priority.
        AttachedToVisualTree += (_, _) => Dispatcher.UIThread.Post(()
            => FilterBox.Focus(NavigationMethod.Unspecified),
            DispatcherPriority.Input);
    }
}
