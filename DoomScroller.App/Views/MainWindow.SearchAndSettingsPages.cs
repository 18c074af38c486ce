/*
 * Creates the search and settings page views, running each through BeginInit and EndInit so its
 * initialization completes before it is returned.
 */
using Avalonia.Controls;

namespace DoomScroller.App.Views;

public partial class MainWindow : Window
{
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
