using Avalonia.Controls;
using Avalonia.Platform;

namespace DoomScroller.App.Services;

/// <summary>
/// Gives a window the skull icon on Windows, where the taskbar reads it from the window. Linux
/// desktops take it from the desktop entry (DesktopIntegration) instead.
/// </summary>
public static class WindowsWindowIcon
{
    public static void Apply(Window window)
    {
        if (!OperatingSystem.IsWindows()) return;
        using var icon = AssetLoader.Open(new Uri("avares://DoomScroller/Assets/skull-256.png"));
        window.Icon = new WindowIcon(icon);
    }
}
