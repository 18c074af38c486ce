/*
 * Turns command-line arguments into startup settings: polling stays on unless any of three opt-out
 * flags appears, matched case-insensitively, and the profile comes from the first profile
 * argument, falling back to an environment variable.
 */
namespace DoomScroller.App.Services;

public sealed record StartupOptions(bool AutoPoll, string? Profile)
{
    public static StartupOptions Parse(IEnumerable<string> args)
    {
        var values = args.ToList();
        var set = values.ToHashSet(StringComparer.OrdinalIgnoreCase);

        return new StartupOptions(
            AutoPoll: !set.Contains("--no-poll") &&
                      !set.Contains("--no-startup-poll") &&
                      !set.Contains("--dev"),
            Profile: ResolveProfile(values));
    }

    public static string? ResolveProfile(IEnumerable<string> args)
    {
        var values = args.ToList();
        for (var i = 0; i < values.Count; i++)
        {
            var value = values[i];
            // A blank --profile= value returns null immediately, so the environment variable is
            // never consulted.
            if (value.StartsWith("--profile=", StringComparison.OrdinalIgnoreCase))
            {
                return Clean(value["--profile=".Length..]);
            }

            if (value.Equals("--profile", StringComparison.OrdinalIgnoreCase) &&
                i + 1 < values.Count)
            {
                return Clean(values[i + 1]);
            }
        }

        return Clean(Environment.GetEnvironmentVariable("DOOMSCROLLER_PROFILE"));
    }

    private static string? Clean(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
