using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace DoomScroller.App.Services;

// The app's one durable log: daily-rolled files under the app-data dir, last 7 kept. `Init` is given a delegate that
// returns the live secrets (API keys / tokens) and EVERY message is scrubbed through it before it reaches a sink — so a
// secret that drifted into an exception or a response body is masked (`abc***xyz`), never written in the clear.
// File-only on purpose: no console sink, because this is a GUI app with no terminal.
public static class DoomLog
{
    /// <summary>
    /// Null before Init and after Shutdown, so every log call is then a silent no-op.
    /// </summary>
    private static Logger? _log;
    private static Func<IReadOnlyList<string>>? _secrets;

    public static string LogsDir => Path.Combine(AppPaths.DataDir, "logs");

    public static void Init(Func<IReadOnlyList<string>> secrets)
    {
        _secrets = secrets;
        _log = new LoggerConfiguration()
            .MinimumLevel.Information()
            .WriteTo.File(
                path: Path.Combine(LogsDir, "doom-.log"),
                rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: 7,
                fileSizeLimitBytes: 10_000_000,       // a single day's file can't run away if something goes wrong
                rollOnFileSizeLimit: true,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] {Message:lj}{NewLine}")
            .CreateLogger();
    }

    /// <summary>
    /// The message goes in as a property value rather than as the template, so braces inside it are
    /// never parsed as placeholders.
    /// </summary>
    public static void Info(string message) => _log?.Information("{Message}", Scrub(message));
    public static void Warn(string message) => _log?.Warning("{Message}", Scrub(message));
    public static void Error(string message, Exception? ex = null) => _log?.Error("{Message}", Scrub(ex is null ? message : $"{message}: {ex}"));
    public static void Fatal(string message, Exception ex) => _log?.Fatal("{Message}", Scrub($"{message}: {ex}"));

    public static void Shutdown()
    {
        _log?.Dispose();   // flushes and closes the file sink
        _log = null;
    }

    // "abcdefgh" -> "abc***fgh" (8+ chars), "" -> "(none)", anything else -> "***". Public so diagnostics can mask a single
    // value without going through the secret list.
    public static string Mask(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return "(none)";
        }
        // Example: "sk-12345678" becomes "sk-***678"; a 7-char value becomes "***" so a short
        // secret never leaks 6 of its 7 chars.
        return value.Length >= 8 ? value[..3] + "***" + value[^3..] : "***";
    }

    // Replace every (>=4 char) secret occurrence in the message with its mask. Reads the live secret list by default;
    // the overload takes one explicitly.
    public static string Scrub(string message) => Scrub(message, _secrets?.Invoke() ?? []);

    public static string Scrub(string message, IReadOnlyList<string> secrets)
    {
        foreach (var secret in secrets)
        {
            // Secrets shorter than 4 chars are skipped, since masking them would hit ordinary text
            // everywhere.
            if (!string.IsNullOrEmpty(secret) && secret.Length >= 4)
            {
                // Each secret is replaced in list order; a secret that contains another listed
                // secret is only masked whole if it comes first.
                message = message.Replace(secret, Mask(secret), StringComparison.Ordinal);
            }
        }
        return message;
    }
}
