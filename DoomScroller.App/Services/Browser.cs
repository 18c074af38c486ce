using System.Diagnostics;

namespace DoomScroller.App.Services;

/// <summary>
/// Thin helpers for talking to the OS outside of Avalonia (opening URLs etc.).
/// </summary>
public static class Browser
{
    public static void Open(string target)
    {
        try
        {
            // Shell execution hands the target to the OS's default handler, which is what opens a
            // URL in the system browser.
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
        }
        catch
        {
            // best effort — if the OS can't open it, silently swallow
        }
    }
}
