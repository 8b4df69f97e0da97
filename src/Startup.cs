using System.Diagnostics;

namespace Nail.WinUI;

/// <summary>
/// Startup timing: NAIL_TIMING=1 appends each milestone's time since the process started to
/// %LOCALAPPDATA%\nail\startup.log. For catching what slows the first screen.
/// </summary>
internal static class Startup
{
    /// <summary>
    /// The variable is read once per process, so changing it later has no effect.
    /// </summary>
    private static readonly bool Wanted = Environment.GetEnvironmentVariable("NAIL_TIMING") == "1";
    private static readonly HashSet<string> Said = [];

    internal static void Mark(string milestone)
    {
        // Each milestone is logged at most once per process. Only the first call counts.
        if (!Wanted || !Said.Add(milestone))
            return;

        try
        {
            TimeSpan elapsed = DateTime.Now - Process.GetCurrentProcess().StartTime;
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "nail");

            File.AppendAllText(Path.Combine(folder, "startup.log"), $"[startup] {milestone}: {elapsed.TotalMilliseconds:F0} ms{Environment.NewLine}");
        }
        catch (Exception)
        {
        }
    }
}
