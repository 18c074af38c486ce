using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using System.Windows.Input;

namespace DoomScroller.App.Services;

// Attached behaviour: when an attached ScrollViewer gets within half a viewport of the bottom, invoke the command if it
// can execute.
public static class InfiniteScroll
{
    public static readonly AttachedProperty<ICommand?> CommandProperty =
        AvaloniaProperty.RegisterAttached<Control, ICommand?>("Command", typeof(InfiniteScroll));

    public static void SetCommand(Control control, ICommand? value) => control.SetValue(CommandProperty, value);
    public static ICommand? GetCommand(Control control) => control.GetValue(CommandProperty);

    static InfiniteScroll()
    {
        CommandProperty.Changed.AddClassHandler<Control>((control, args) =>
        {
            // Removed first, so setting the command again never stacks a second handler and a null
            // command leaves none.
            control.RemoveHandler(ScrollViewer.ScrollChangedEvent, OnScrollChanged);
            if (args.NewValue is ICommand)
            {
                control.AddHandler(ScrollViewer.ScrollChangedEvent, OnScrollChanged, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            }
        });
    }

    private static void OnScrollChanged(object? sender, ScrollChangedEventArgs e)
    {
        // ScrollChanged bubbles: only the attached control's own viewer (itself, or the one in its
        // template) is measured, not a viewer nested in its items.
        if (sender is not Control control || e.Source is not ScrollViewer scrollViewer
            || (scrollViewer != control && scrollViewer.TemplatedParent != control))
        {
            return;
        }
        var command = GetCommand(control);
        if (command is null)
        {
            return;
        }

        // Example: extent 3000, offset 2300, viewport 600 gives 100 left, under the 300 threshold,
        // so the command runs.
        double remaining = scrollViewer.Extent.Height - scrollViewer.Offset.Y - scrollViewer.Viewport.Height;
        // Fires on every scroll event inside the zone; CanExecute is what keeps an in-flight load
        // from being started twice.
        if (remaining < scrollViewer.Viewport.Height / 2 && command.CanExecute(null))
        {
            command.Execute(null);
        }
    }
}
