/*
 * Watches the UI thread from a timer thread: once a second it posts a heartbeat to the dispatcher,
 * and when a heartbeat has waited longer than two seconds it logs one stall, naming the UiActivity
 * in progress, and then logs when the thread answers again.
 */
using System.Diagnostics;
using System.Threading;
using System.Windows.Threading;

namespace FloatingBrowser.Windows.App;

internal sealed class UiResponsivenessMonitor : IDisposable
{
    private const long StallMilliseconds = 2000;
    private readonly Dispatcher _dispatcher;
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly Timer _timer;
    private long _postedAt = -1;
    private int _stallReported;

    internal UiResponsivenessMonitor(Dispatcher dispatcher)
    {
        _dispatcher = dispatcher;
        _timer = new Timer(_ => Check(), null, 1000, 1000);
    }

    private void Check()
    {
        var posted = Interlocked.Read(ref _postedAt);
        if (posted < 0)
        {
            Interlocked.Exchange(ref _postedAt, _clock.ElapsedMilliseconds);
            _dispatcher.BeginInvoke(new Action(Answer));
            return;
        }
        var waited = _clock.ElapsedMilliseconds - posted;
        if (waited > StallMilliseconds && Interlocked.Exchange(ref _stallReported, 1) == 0)
            AppLogger.Error($"界面线程无响应已超过 {waited} ms，当前操作：{UiActivity.Current ?? "无"}");
    }

    private void Answer()
    {
        var waited = _clock.ElapsedMilliseconds - Interlocked.Exchange(ref _postedAt, -1);
        if (Interlocked.Exchange(ref _stallReported, 0) == 1) AppLogger.Info($"界面线程已恢复，等待 {waited} ms");
    }

    public void Dispose() => _timer.Dispose();
}

/// <summary>
/// Names what the UI thread is doing, for the stall log. Scopes nest: disposing one restores the
/// name it replaced.
/// </summary>
internal static class UiActivity
{
    private static volatile string? _current;
    internal static string? Current => _current;

    internal static IDisposable Enter(string name)
    {
        var scope = new Scope(_current);
        _current = name;
        return scope;
    }

    private sealed class Scope(string? previous) : IDisposable
    {
        public void Dispose() => _current = previous;
    }
}
