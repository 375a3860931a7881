using System.Linq;
using FloatingBrowser.Windows.License;

namespace FloatingBrowser.Windows.Browser;

internal sealed class BrowserWindowInfo
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "网页";
    public string Url { get; set; } = "";
    public bool IsVisible { get; set; }
    public bool IsTopmost { get; set; }
    public bool AutoHide { get; set; }
    public Data.BrowserWindowMode Mode { get; set; }
}

/// <summary>
/// Process-wide registry of open floating windows; the list order is creation order, which
/// SwitchWindow cycles through and ShowAll uses to pick the last window to activate.
/// </summary>
internal sealed class BrowserWindowManager
{
    internal static BrowserWindowManager Shared { get; } = new();
    private readonly List<BrowserWindowController> _windows = [];
    private BrowserWindowController? _active;
    private bool _exiting;

    private BrowserWindowManager() { }

    internal void Initialize() { }

    internal BrowserWindowController? Create(Uri address, FloatingBrowser.Windows.Data.BrowserWindowMode mode = FloatingBrowser.Windows.Data.BrowserWindowMode.Window)
    {
        // The licence check runs before the count limit, so an unlicensed user sees the licence
        // prompt even when five windows are already open.
        if (!LicenseManager.Shared.Current.AccessAllowed)
        {
            LicenseWindow.ShowWindow();
            System.Windows.MessageBox.Show(LicenseManager.Shared.Current.Message, "需要授权", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return null;
        }
        // Hard cap of five live windows; windows only leave the list through PermanentlyClosed or
        // CloseAllForExit, so hidden windows still count.
        if (_windows.Count >= 5)
        {
            System.Windows.MessageBox.Show("最多同时打开 5 个悬浮窗口。", "悬浮浏览器", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return null;
        }
        var controller = new BrowserWindowController(address, mode);
        _windows.Add(controller);
        _active = controller;
        controller.Activated += (_, _) => { _active = controller; NotifyChanged(); };
        controller.BrowserStateChanged += (_, _) => NotifyChanged();
        controller.PermanentlyClosed += (_, _) =>
        {
            _windows.Remove(controller);
            // When the closed window was active, focus falls back to the most recently created
            // survivor, or null when none remain.
            if (ReferenceEquals(_active, controller)) _active = _windows.LastOrDefault();
            NotifyChanged();
        };
        controller.ShowBrowser(makeActive: true);
        NotifyChanged();
        return controller;
    }

    internal void ToggleBossWindow()
    {
        RunOnUi(() =>
        {
            var target = _active ?? _windows.LastOrDefault();
            if (target == null) return;
            target.TraceVisibility("boss-key");
            // A visible but minimized window counts as hidden, so the key restores it instead of
            // hiding it.
            if (target.IsVisible && target.WindowState != System.Windows.WindowState.Minimized) target.HideBrowser();
            else target.ShowBrowser();
        });
    }

    internal void SwitchWindow(int delta)
    {
        RunOnUi(() =>
        {
            if (_windows.Count == 0) return;
            var current = _active ?? _windows[0];
            // IndexOf returns -1 if the active controller has already left the list; clamping to 0
            // keeps the modulo below in range.
            var index = Math.Max(0, _windows.IndexOf(current));
            current.HideBrowser();
            // Double modulo keeps a negative delta in range: with 3 windows, index 0 and delta -1
            // give ((-1 % 3) + 3) % 3 = 2.
            var next = ((index + delta) % _windows.Count + _windows.Count) % _windows.Count;
            _active = _windows[next];
            _active.ShowBrowser();
        });
    }

    internal void ShowWindow(string id) => Find(id)?.ShowBrowser();
    internal void HideWindow(string id) => Find(id)?.HideBrowser();
    internal void CloseWindow(string id) => Find(id)?.ClosePermanently();
    internal void ToggleMode(string id) => Find(id)?.ToggleMode();

    /// <summary>
    /// Returns a fresh snapshot, so callers can enumerate it while windows are added or closed.
    /// </summary>
    internal IReadOnlyList<BrowserWindowInfo> Windows => _windows.Select(x => x.Info).ToList();
    internal int Count => _windows.Count;

    internal void ShowAll()
    {
        var last = _windows.LastOrDefault();
        foreach (var window in _windows) window.ShowBrowser(makeActive: window == last);
    }

    internal void HideAll()
    {
        foreach (var window in _windows) window.HideBrowser();
    }

    internal void CloseAll()
    {
        // Iterates a copy because each ClosePermanently raises PermanentlyClosed, which removes
        // the controller from _windows.
        foreach (var window in _windows.ToArray()) window.ClosePermanently();
    }

    internal void ApplyToolbarAutoHide(bool enabled)
    {
        foreach (var window in _windows)
            window.ApplyToolbarAutoHide(enabled);
    }

    internal void ApplyResumePlaybackSetting(bool enabled)
    {
        foreach (var window in _windows) window.ApplyResumePlaybackSetting(enabled);
    }

    internal void ApplyTaskbarAppearance(string style)
    {
        foreach (var window in _windows) App.TaskbarAppearance.Apply(window, style);
    }

    internal void CloseAllForExit()
    {
        // Set before closing so IsExiting is true while each window handles its close.
        _exiting = true;
        foreach (var window in _windows.ToArray()) window.ClosePermanently();
        _windows.Clear();
    }

    internal void NotifyChanged() => Changed?.Invoke(this, EventArgs.Empty);
    internal event EventHandler? Changed;
    internal bool IsExiting => _exiting;
    private BrowserWindowController? Find(string id) => _windows.FirstOrDefault(x => x.Id == id);

    private static void RunOnUi(System.Action action)
    {
        // With no application dispatcher the action runs inline; off the UI thread it is queued
        // asynchronously, so the caller does not wait for it.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher == null || dispatcher.CheckAccess()) action();
        else dispatcher.BeginInvoke(action);
    }
}
