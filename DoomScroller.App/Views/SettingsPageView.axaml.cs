/*
 * Code-behind that subscribes to its current SettingsPageViewModel's TopicSelected event and, when
 * it fires, queues a focus move into the visible card.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using DoomScroller.App.ViewModels;

namespace DoomScroller.App.Views;

public partial class SettingsPageView : UserControl
{
    public SettingsPageView()
    {
        InitializeComponent();
        DataContextChanged += (_, _) =>
        {
            // Detaching from the previous view model before taking the new one stops an old view
            // model from still moving focus here.
            if (_hooked is not null) _hooked.TopicSelected -= FocusActiveCard;
            _hooked = DataContext as SettingsPageViewModel;
            if (_hooked is not null) _hooked.TopicSelected += FocusActiveCard;
        };
    }

    private SettingsPageViewModel? _hooked;

    // When a topic is selected, move focus to the first focusable control of the
    // visible card once its content is laid out.
    private void FocusActiveCard() => Dispatcher.UIThread.Post(() =>
    {
        // Only the first visible Border with the card class counts; if none is found, focus is
        // left unchanged.
        var card = this.GetVisualDescendants().OfType<Border>()
            .FirstOrDefault(b => b.Classes.Contains("card") && b.IsVisible);
        if (card?.GetVisualDescendants().OfType<InputElement>()
                 .FirstOrDefault(c => c.Focusable && c.IsEffectivelyVisible && c.IsEffectivelyEnabled)
            is { } first)
            first.Focus(NavigationMethod.Tab);
    }, DispatcherPriority.Input);
}
