/*
 * Registers three system-wide hotkeys from the app settings and routes their presses to the
 * browser window manager. A zero-sized hidden popup window created through HwndSource owns the
 * registrations and receives WM_HOTKEY in WndProc, where the id in wParam picks the action.
 * RegisterFromSettings can be called again after the settings change, because it first releases
 * what the previous call registered.
 */
using System.Windows.Interop;
using FloatingBrowser.Windows.App;
using FloatingBrowser.Windows.Browser;
using FloatingBrowser.Windows.Data;

namespace FloatingBrowser.Windows.Hotkeys;

internal sealed class GlobalHotKeyManager : IDisposable
{
    internal static GlobalHotKeyManager Shared { get; } = new();
    /// <summary>
    /// Each id is given to RegisterHotKey and comes back as wParam of WM_HOTKEY, so the three must
    /// stay distinct.
    /// </summary>
    private const int BossId = 501, PreviousId = 502, NextId = 503;
    private readonly HwndSource _source;
    /// <summary>
    /// Holds only the ids whose registration succeeded, so UnregisterAll releases nothing this
    /// instance did not register.
    /// </summary>
    private readonly HashSet<int> _registered = new();

    private GlobalHotKeyManager()
    {
        var parameters = new HwndSourceParameters("FloatingBrowserHotKeys") { Width = 0, Height = 0, WindowStyle = unchecked((int)NativeMethods.WsPopup) };
        _source = new HwndSource(parameters);
        _source.AddHook(WndProc);
    }

    internal string? RegisterFromSettings(AppSettings settings)
    {
        UnregisterAll();
        var errors = new List<string>();
        TryRegister(BossId, settings.BossShortcut, errors);
        TryRegister(PreviousId, settings.PreviousWindowShortcut, errors);
        TryRegister(NextId, settings.NextWindowShortcut, errors);
        // Returns null when all three registered; otherwise the collected messages are joined into
        // one string for display.
        return errors.Count == 0 ? null : string.Join("；", errors);
    }

    private void TryRegister(int id, string text, List<string> errors)
    {
        try
        {
            var shortcut = ShortcutParser.Parse(text);
            if (!NativeMethods.RegisterHotKey(_source.Handle, id, shortcut.Modifiers, shortcut.VirtualKey)) errors.Add(text + " 已被系统或其他应用占用");
            else _registered.Add(id);
        }
        catch (Exception error) { errors.Add(text + "：" + error.Message); }
    }

    private IntPtr WndProc(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // Other messages are left unhandled so the window's default processing still runs.
        if (message != NativeMethods.WmHotKey) return IntPtr.Zero;
        handled = true;
        switch (wParam.ToInt32())
        {
            case BossId: BrowserWindowManager.Shared.ToggleBossWindow(); break;
            case PreviousId: BrowserWindowManager.Shared.SwitchWindow(-1); break;
            case NextId: BrowserWindowManager.Shared.SwitchWindow(1); break;
        }
        return IntPtr.Zero;
    }

    private void UnregisterAll()
    {
        foreach (var id in _registered) NativeMethods.UnregisterHotKey(_source.Handle, id);
        _registered.Clear();
    }

    public void Dispose()
    {
        // Hotkeys are released while the window handle is still valid, before the source is
        // disposed.
        UnregisterAll();
        _source.RemoveHook(WndProc);
        _source.Dispose();
    }
}
