using System.Globalization;

namespace Sytabex.Networking;

/// <summary>
/// Debug-mode log: one timestamped line per message appended to a file in the temp folder (no
/// data path is at hand when debug mode is switched on).
/// </summary>
internal sealed class DebugLogger
{
    // Static because every indicator instance in the process appends to the same file.
    private static readonly object WriteLock = new();

    public DebugLogger()
    {
        var folder = Path.Combine(Path.GetTempPath(), "Sytabex");
        Directory.CreateDirectory(folder);
        LogPath = Path.Combine(folder, "sytabex-debug.log");
    }

    public string LogPath { get; }

    public void Write(string message)
    {
        var line = DateTimeOffset.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture)
            + " " + message + Environment.NewLine;
        lock (WriteLock)
        {
            File.AppendAllText(LogPath, line);
        }
    }
}
