using Avalonia.Controls;

namespace DoomScroller.App.Views;

public partial class SplashWindow : Window
{
    /// <summary>
    /// Borderless startup splash; its layout and theme brushes come from the XAML.
    /// </summary>
    public SplashWindow()
    {
        InitializeComponent();
        // apply the window/taskbar icon once the window has opened.
        Opened += (_, _) => Services.WindowsWindowIcon.Apply(this);
    }
}
