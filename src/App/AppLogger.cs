/*
 * Timestamps log messages and hands them to a bounded queue drained by one background thread,
 * which appends them to a file that is renamed to a single .1 backup once it reaches 2 MB. Callers
 * never block and never see exceptions: a full queue drops the line and counts it, and write
 * errors on the thread are swallowed.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using System.Threading;

namespace FloatingBrowser.Windows.App
{
    internal static class AppLogger
    {
        internal static void Info(string message) => Write("INFO", message);
        internal static void Error(string message, Exception? error = null) => Write("ERROR", message, error);

        private static void Write(string level, string message, Exception? error = null)
        {
            try
            {
                var text = $"{DateTimeOffset.Now:O} [{level}] {message}";
                if (error != null) text += Environment.NewLine + error;
                Writer.TryWrite(text);
            }
            catch
            {
                // Logging must never affect user workflows.
            }
        }

        private static void Append(string line)
        {
            AppPaths.EnsureRoot();
            RotateIfNeeded();
            File.AppendAllText(AppPaths.Log, line + Environment.NewLine, Encoding.UTF8);
        }

        private static void RotateIfNeeded()
        {
            // Rotation is checked before each append, so the file exceeds 2 MB by at most one
            // line. At 2,097,152 bytes the next line first moves the file to .1, replacing any
            // older backup.
            if (!File.Exists(AppPaths.Log) || new FileInfo(AppPaths.Log).Length < 2 * 1024 * 1024) return;
            var rotated = AppPaths.Log + ".1";
            if (File.Exists(rotated)) File.Delete(rotated);
            File.Move(AppPaths.Log, rotated);
        }
        private static readonly BackgroundLogWriter Writer = new BackgroundLogWriter(Append);
    }

    internal sealed class BackgroundLogWriter
    {
        private readonly BlockingCollection<string> _pending;
        private long _dropped;

        internal BackgroundLogWriter(Action<string> write, int capacity = 256)
        {
            _pending = new BlockingCollection<string>(capacity);
            var thread = new Thread(() =>
            {
                // The loop blocks while the queue is empty and nothing here ends adding, so the
                // thread runs for the life of the process, and as a background thread it does not
                // keep the process alive.
                foreach (var line in _pending.GetConsumingEnumerable())
                {
                    try { write(line); } catch { }
                }
            })
            {
                IsBackground = true,
                Name = "FloatingBrowserLogWriter"
            };
            thread.Start();
        }

        internal long DroppedCount => Interlocked.Read(ref _dropped);

        internal bool TryWrite(string line)
        {
            // TryAdd without a timeout returns at once when the 256-line capacity is full, so
            // logging never stalls the calling thread.
            if (_pending.TryAdd(line)) return true;
            Interlocked.Increment(ref _dropped);
            return false;
        }
    }
}
