using System;
using System.IO;
using Avalonia.Platform;

namespace DoomScroller.App.Services;

/// <summary>
/// Desktop-entry registration so the taskbar/window gets the right
/// name and icon (GNOME matches the running window to a .desktop file by the
/// StartupWMClass="DoomScroller"; Avalonia windows report class "DoomScroller").
///
/// <list type="bullet">
///   <item><description>System install (binary under /usr/): the package's own desktop
///     entry + icon are authoritative — do nothing, never stomp /usr.
///     <para>Detection is <c>Environment.ProcessPath</c>, not <c>AppContext.BaseDirectory</c>:
///     ProcessPath resolves to the actual binary in every run mode, independent of the
///     working directory the app was launched from.</para></description></item>
///   <item><description>Any other location: own an entry at
///     ~/.local/share/applications/doomscroller.desktop with the skull as its Icon=
///     (png and svg under ~/.local/share/icons/hicolor).</description></item>
///   <item><description>Removal: delete those three files; no per-window setting to revert.</description></item>
/// </list>
/// </summary>
public static class DesktopIntegration
{
    // Green skull app icon, kept embedded so registration needs no extra file access.
    private const string SkullSvg = """
<svg xmlns="http://www.w3.org/2000/svg" viewBox="0 0 24 24">
<!-- The DoomScroller mascot as an app icon: transparent background, no tile
       or border — just the green skull, features cut clean through (evenodd)
       so it reads on any taskbar/dock. Same vector as Views/DoomSkull.axaml. -->
  <defs>
    <linearGradient id="ember" x1="0" y1="0" x2="1" y2="1">
      <stop offset="0" stop-color="#74E8A8"/>
      <stop offset="1" stop-color="#3DDC84"/>
    </linearGradient>
  </defs>
  <g transform="translate(12,12.2) scale(1.08) translate(-12,-11.85)">
    <path fill="url(#ember)" fill-rule="evenodd"
          d="M12,1.5 C6.2,1.5 2.5,5.6 2.5,10.4 C2.5,13.3 3.9,15.6 6,17 L6,19.4 C6,20.6 6.9,21.5 8.1,21.5 L15.9,21.5 C17.1,21.5 18,20.6 18,19.4 L18,17 C20.1,15.6 21.5,13.3 21.5,10.4 C21.5,5.6 17.8,1.5 12,1.5 Z
             M6.4,11 a2.2,2.4 0 1,0 4.4,0 a2.2,2.4 0 1,0 -4.4,0 Z
             M13.2,11 a2.2,2.4 0 1,0 4.4,0 a2.2,2.4 0 1,0 -4.4,0 Z
             M12,13.4 L10.9,15.8 L13.1,15.8 Z
             M8.3,18.2 h1.4 v3.3 h-1.4 Z M11.3,18.2 h1.4 v3.3 h-1.4 Z M14.3,18.2 h1.4 v3.3 h-1.4 Z"/>
    <ellipse cx="8.65" cy="11.05" rx="0.9" ry="1.0" fill="#3DDC84"/>
    <ellipse cx="15.45" cy="11.05" rx="0.9" ry="1.0" fill="#3DDC84"/>
  </g>
</svg>
""";

    public static void EnsureRegistered()
    {
        if (!OperatingSystem.IsLinux()) return;
        // The actual binary path, independent of the working directory.
        var binary = Environment.ProcessPath;
        if (string.IsNullOrEmpty(binary)) return;
        // System installs under /usr own their desktop entry.
        if (binary.StartsWith("/usr/", StringComparison.Ordinal)) return;

        try
        {
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            var icons = Path.Combine(home, ".local", "share", "icons", "hicolor", "256x256", "apps");
            var apps = Path.Combine(home, ".local", "share", "applications");
            Directory.CreateDirectory(icons);
            Directory.CreateDirectory(apps);

            var png = Path.Combine(icons, "doomscroller.png");
            using (var src = AssetLoader.Open(new Uri("avares://DoomScroller/Assets/skull-256.png")))
            using (var ms = new MemoryStream())
            {
                src.CopyTo(ms);
                var bytes = ms.ToArray();
                if (!File.Exists(png) || !File.ReadAllBytes(png).AsSpan().SequenceEqual(bytes))
                    File.WriteAllBytes(png, bytes);
            }

            // Scalable skull: the png above is capped at 256 (taskbar HiDPI upscales it
            // blurry); Icon= resolves the SVG straight from the icon theme.
            var svg = Path.Combine(Path.Combine(home, ".local", "share", "icons", "hicolor",
                "scalable", "apps"), "doomscroller.svg");
            Directory.CreateDirectory(Path.GetDirectoryName(svg)!);
            if (!File.Exists(svg) || File.ReadAllText(svg) != SkullSvg)
                File.WriteAllText(svg, SkullSvg);

            var entry = $"""
                [Desktop Entry]
                Type=Application
                Name=DoomScroller
                Comment=Your personal portal to the internet
                Exec="{binary}" %U
                Icon=doomscroller
                StartupWMClass=DoomScroller
                Categories=Network;News;
                Terminal=false
                """;
            var path = Path.Combine(apps, "doomscroller.desktop");
            if (!File.Exists(path) || File.ReadAllText(path) != entry)
                File.WriteAllText(path, entry);
        }
        catch { /* read-only home etc: running window simply stays nameless */ }
    }

    /// <summary>Undo EnsureRegistered: drop the desktop entry and both icons.</summary>
    public static void Unregister()
    {
        if (!OperatingSystem.IsLinux()) return;
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        string[] paths =
        [
            Path.Combine(home, ".local", "share", "applications", "doomscroller.desktop"),
            Path.Combine(home, ".local", "share", "icons", "hicolor", "256x256", "apps", "doomscroller.png"),
            Path.Combine(home, ".local", "share", "icons", "hicolor", "scalable", "apps", "doomscroller.svg"),
        ];
        foreach (var p in paths) try { File.Delete(p); } catch { }
    }
}
