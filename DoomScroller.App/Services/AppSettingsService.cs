using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Avalonia;
using Avalonia.Media;
using Avalonia.Styling;

namespace DoomScroller.App.Services;

/// <summary>
/// User-tunable app settings (zoom + theme), persisted as JSON in the config
/// dir. The theme is applied to the running app without a restart.
/// </summary>
public sealed class AppSettingsService
{
    /// <summary>
    /// Indented output keeps the settings file readable when edited by hand; reading does not
    /// depend on it.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>
    /// The zoom the app STARTED with, in percent, as read from the stored
    /// settings before any zoom is applied.
    /// </summary>
    public static double StartupZoomPercent { get; private set; } = 100;

    /// <summary>True when the user has set <c>AVALONIA_GLOBAL_SCALE_FACTOR</c> themselves.</summary>
    public static bool UserOwnsScaleEnvironment { get; private set; }

    /// <summary>
    /// Sets Avalonia's global scale from the stored zoom before the desktop host
    /// is created, unless the user has already set the variable.
    /// </summary>
    public static void ApplyZoomEnvironment()
    {
        try
        {
            // A non-empty value set outside the app wins: the stored zoom is then neither read nor
            // applied, and StartupZoomPercent stays 100.
            if (Environment.GetEnvironmentVariable("AVALONIA_GLOBAL_SCALE_FACTOR")?.Length > 0)
            {
                UserOwnsScaleEnvironment = true;
                return;
            }

            var zoom = 100d;
            if (File.Exists(AppPaths.SettingsFile))
            {
                // Read straight from disk because this runs before any service instance exists; a
                // missing ZoomPercent falls back to 100.
                var parsed = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(AppPaths.SettingsFile));
                // Same 75–175 range as SetZoom, so a hand-edited file cannot start the app at an
                // extreme scale.
                zoom = Math.Clamp(parsed?.ZoomPercent ?? 100d, 75d, 175d);
            }

            // Recorded before the Linux check, so other platforms still report the stored zoom
            // even though no variable is set for them.
            StartupZoomPercent = zoom;

            // Only Linux gets the scale factor at startup.
            if (OperatingSystem.IsLinux())
            {
                // Multiply the chosen zoom by the running session's own scale,
                // since the variable takes the place of the session's scale.
                var sessionScale = LinuxSystemScale();
                // The unrounded product goes in.
                var factor = Math.Clamp(zoom / 100d * sessionScale, 0.5, 3.0);
                // A factor within 1% of 1, e.g. zoom 100 on a session at scale 1, leaves the
                // variable unset rather than writing "1".
                if (Math.Abs(factor - 1d) < 0.01)
                {
                    return;
                }

                // Invariant culture keeps the decimal point a dot, e.g. zoom 125 at session scale
                // 1.5 writes "1.875" even under a comma locale.
                Environment.SetEnvironmentVariable(
                    "AVALONIA_GLOBAL_SCALE_FACTOR",
                    factor.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// The scale the display server is currently running at. Under Hyprland
    /// <c>hyprctl</c> is asked first; otherwise <c>GDK_SCALE</c> is used when it
    /// lies between 1 and 3, and 1 when neither gives an answer.
    /// </summary>
    private static double LinuxSystemScale()
    {
        // Callers already check for Linux; this keeps the method returning 1 if it is ever called
        // elsewhere.
        if (!OperatingSystem.IsLinux())
        {
            return 1d;
        }

        if (Environment.GetEnvironmentVariable("HYPRLAND_INSTANCE_SIGNATURE")?.Length > 0)
        {
            var hyprland = HyprlandFocusedScale();
            if (hyprland is { } scale)
            {
                return scale;
            }
        }

        // GDK_SCALE outside 1–3 or unparseable is ignored and the session is treated as scale 1.
        return double.TryParse(
                   Environment.GetEnvironmentVariable("GDK_SCALE"),
                   System.Globalization.CultureInfo.InvariantCulture,
                   out var gdk)
               && gdk is >= 1 and <= 3
            ? gdk
            : 1d;
    }

    private static double? HyprlandFocusedScale()
    {
        try
        {
            var start = new System.Diagnostics.ProcessStartInfo("hyprctl", "-j monitors")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
            };
            // Start can return null when no process is created; that, like a missing hyprctl
            // throwing, ends in null so the GDK_SCALE path is used.
            using var process = System.Diagnostics.Process.Start(start);
            if (process is null)
            {
                return null;
            }

            // Output is read to the end before waiting, so a full pipe cannot block hyprctl while
            // we wait on it.
            var json = process.StandardOutput.ReadToEnd();
            // Two seconds is the most startup will wait; a hung hyprctl is killed and treated as
            // giving no answer.
            if (!process.WaitForExit(2000))
            {
                process.Kill();
                return null;
            }

            return ParseHyprlandScale(json);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The focused monitor's scale, falling back to the first monitor's, as raw
    /// <c>hyprctl -j monitors</c> reports it.
    /// </summary>
    public static double? ParseHyprlandScale(string monitorsJson)
    {
        // The root must be a JSON array; any other shape throws here and reaches the caller's
        // catch.
        using var doc = JsonDocument.Parse(monitorsJson);
        double? first = null;
        double? focused = null;
        foreach (var item in doc.RootElement.EnumerateArray())
        {
            if (!item.TryGetProperty("scale", out var scaleElement))
            {
                continue;
            }

            var scale = scaleElement.GetDouble();
            // Only the first monitor with a scale is remembered; monitors without a "scale"
            // property are skipped entirely.
            first ??= scale;
            if (item.TryGetProperty("focused", out var isFocused) && isFocused.GetBoolean())
            {
                // If several monitors claim focus the last one wins.
                focused = scale;
            }
        }

        return focused ?? first;
    }

    public AppSettings Current { get; private set; } = new();

    public void Load()
    {
        try
        {
            if (File.Exists(AppPaths.SettingsFile))
            {
                // A file holding JSON null also yields defaults rather than a null Current.
                Current = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(AppPaths.SettingsFile)) ?? new AppSettings();
            }
        }
        catch
        {
            // Unreadable or malformed settings reset to defaults instead of stopping startup.
            Current = new AppSettings();
        }
    }

    /// <summary>Apply the loaded theme to the running application.</summary>
    public void Apply() => ApplyTheme(Current.Theme);

    public void SetZoom(double percent)
    {
        // Only the stored value changes; the running scale was fixed at startup and takes this on
        // the next launch.
        Current.ZoomPercent = Math.Clamp(percent, 75, 175);
        Save();
    }

    public void SetTheme(string key)
    {
        Current.Theme = key;
        // Applied before saving so the UI changes even if the write then throws.
        ApplyTheme(key);
        Save();
    }

    public void Save()
    {
        Directory.CreateDirectory(AppPaths.ConfigDir);
        var tmp = AppPaths.SettingsFile + ".tmp";
        // Writing to a temp file and moving it over the real one means a crash mid-write never
        // leaves a truncated settings file.
        File.WriteAllText(tmp, JsonSerializer.Serialize(Current, JsonOptions));
        File.Move(tmp, AppPaths.SettingsFile, overwrite: true);
    }

    /// <summary>
    /// The first entry is the fallback for any unknown theme key, so its position matters.
    /// </summary>
    public static readonly IReadOnlyList<ThemePalette> Palettes =
    [
        new ThemePalette("doom", "Doom (green on dark)", ThemeVariant.Dark,
            Bg: "#0E0F13", Panel: "#16181F", PanelHigh: "#1C1F27", Border: "#262A34",
            Accent: "#3DDC84", AccentSoft: "#74E8A8", Highlight: "#A9F0C7", Ink: "#0B120D", Text: "#FFFFFF", TextDim: "#9BA0AC", Danger: "#FF4545"),
        new ThemePalette("phosphor", "Phosphor (CRT)", ThemeVariant.Dark,
            Bg: "#070B07", Panel: "#0D140D", PanelHigh: "#132013", Border: "#1E3020",
            Accent: "#33FF66", AccentSoft: "#7DFFA3", Highlight: "#B8FFCC", Ink: "#041007", Text: "#D8FFE3", TextDim: "#6FA37F", Danger: "#FF5C5C"),
        new ThemePalette("blood", "Blood", ThemeVariant.Dark,
            Bg: "#120D0E", Panel: "#1A1214", PanelHigh: "#221619", Border: "#332226",
            Accent: "#FF4B57", AccentSoft: "#FF7B84", Highlight: "#FFA6AC", Ink: "#16090B", Text: "#F2ECEC", TextDim: "#AC9BA0", Danger: "#FFB020"),
        new ThemePalette("abyss", "Abyss", ThemeVariant.Dark,
            Bg: "#0C0E16", Panel: "#131624", PanelHigh: "#191D30", Border: "#252A44",
            Accent: "#8B7CFF", AccentSoft: "#ADA3FF", Highlight: "#C9C2FF", Ink: "#0E0B1A", Text: "#EDECF5", TextDim: "#9DA0B8", Danger: "#FF4545"),

        new ThemePalette("bone", "Bone (light)", ThemeVariant.Light,
            Bg: "#F4EDE0", Panel: "#FBF6EA", PanelHigh: "#EFE7D5", Border: "#DACFB8",
            Accent: "#1F9D55", AccentSoft: "#178044", Highlight: "#0F6A37", Ink: "#FFFFFF", Text: "#1F1B14", TextDim: "#6E6152", Danger: "#B23A3A"),
        new ThemePalette("parchment", "Parchment (warm light)", ThemeVariant.Light,
            Bg: "#EDE2CB", Panel: "#F6EDDA", PanelHigh: "#E5D6B8", Border: "#D3C09B",
            Accent: "#C67F3B", AccentSoft: "#A5651F", Highlight: "#7E4C15", Ink: "#FFF8EC", Text: "#3B2F1E", TextDim: "#7D6B4F", Danger: "#A93B32"),
    ];

    private static void ApplyTheme(string key)
    {
        // No running application (e.g. before Avalonia starts) means nothing to restyle; the key
        // is still kept by the caller.
        if (Application.Current is not { } app)
        {
            return;
        }

        // An unknown or stale key from the settings file falls back to the first palette rather
        // than failing.
        var p = Palettes.FirstOrDefault(p => p.Key == key) ?? Palettes[0];
        app.RequestedThemeVariant = p.Variant;

        SetBrush(app, "DoomBgBrush", p.Bg);
        SetBrush(app, "DoomPanelBrush", p.Panel);
        SetBrush(app, "DoomPanelHighBrush", p.PanelHigh);
        SetBrush(app, "DoomBorderBrush", p.Border);
        SetBrush(app, "DoomAccentBrush", p.Accent);
        SetBrush(app, "DoomAccentSoftBrush", p.AccentSoft);
        SetBrush(app, "DoomHighlightBrush", p.Highlight);
        SetBrush(app, "DoomInkBrush", p.Ink);
        SetBrush(app, "DoomTextBrush", p.Text);
        SetBrush(app, "DoomTextDimBrush", p.TextDim);
        SetBrush(app, "DoomDangerBrush", p.Danger);

        // Gradient runs top-left to bottom-right from the soft accent into the full accent.
        app.Resources["DoomEmberBrush"] = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
            GradientStops = { new GradientStop(Color.Parse(p.AccentSoft), 0), new GradientStop(Color.Parse(p.Accent), 1) },
        };

        // The themed Avalonia controls read SystemAccentColor for their accent
        // rather than DoomAccentBrush.
        var accent = Color.Parse(p.Accent);
        // Every light and dark step gets the same colour, so control states never show a shade
        // outside the palette.
        app.Resources["SystemAccentColor"] = accent;
        app.Resources["SystemAccentColorDark1"] = accent;
        app.Resources["SystemAccentColorDark2"] = accent;
        app.Resources["SystemAccentColorDark3"] = accent;
        app.Resources["SystemAccentColorLight1"] = accent;
        app.Resources["SystemAccentColorLight2"] = accent;
        app.Resources["SystemAccentColorLight3"] = accent;
    }

    private static void SetBrush(Application app, string key, string hex)
    {
        app.Resources[key] = new SolidColorBrush(Color.Parse(hex));
    }
}
