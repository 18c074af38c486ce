using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using System;

namespace DoomScroller.App.Views;

public partial class MainWindow : Window
{
    private bool _whatsNewShown;

    public MainWindow()
    {
        InitializeComponent();

        // Tunnel routing lets the window see key presses before the focused child handles them, so
        // shortcuts still fire while a text box or the web player has focus.
        AddHandler(KeyDownEvent, OnPreviewKeyDown, RoutingStrategies.Tunnel);

        Opened += (_, _) => WebPlayerView.SetParentWindow(PlatformImpl);

        // Once the popup is closed it is not shown again for this window, even if OnOpened runs
        // again.
        WhatsNewPopup.PopupClosed += (_, _) => _whatsNewShown = true;
    }

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);

        // The popup appears only when a previous version was recorded, so a first run with no
        // LastSeenVersion skips it.
        if (!_whatsNewShown
            && DataContext is ViewModels.MainWindowViewModel vm
            && vm.SettingsVm is { } s
            && !string.IsNullOrWhiteSpace(s.LastSeenVersion))
        {
            WhatsNewPopup.Show(vm.SettingsVm.Theme);
        }
    }

    private static Control BuildSearchPageView()
    {
        var view = new SearchPageView();
        view.BeginInit();
        view.EndInit();
        return view;
    }

    private static Control BuildSettingsPageView()
    {
        var view = new SettingsPageView();
        view.BeginInit();
        view.EndInit();
        return view;
    }
}
