using System.IO;
using System.Text;

namespace FloatingBrowser.Windows.App;

internal static class AppLogger
{
    static readonly object Gate = new();

    internal static void Info(string message) => Write("INFO", message, null);
    internal static void Error(string message, Exception? error = null) => Write("ERROR", message, error);

    static void Write(string level, string message, Exception? error)
    {
        // Logging must never affect the user-visible failure path.
        try
        {
            AppPaths.EnsureRoot();
            var entry = $"{DateTimeOffset.Now:O} [{level}] {message}";
            if (error != null) entry += Environment.NewLine + error;
            lock (Gate)
            {
                RotateIfNeeded();
                File.AppendAllText(AppPaths.Log, entry + Environment.NewLine, Encoding.UTF8);
            }
        }
        catch { }
    }

    static void RotateIfNeeded()
    {
        // Rotation happens once the log reaches 2 MiB (2,097,152 bytes), keeping at most one older
        // file beside it.
        if (!File.Exists(AppPaths.Log) || new FileInfo(AppPaths.Log).Length < 2 * 1024 * 1024) return;
        var previous = AppPaths.Log + ".1";
        if (File.Exists(previous)) File.Delete(previous);
        File.Move(AppPaths.Log, previous);
    }
}
