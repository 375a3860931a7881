/*
 * Keeps the app-wide list of open floating browser windows, capped at five, and tracks which one
 * is active. Create resolves the window mode at once but defers the actual open through
 * _pendingOpens, which Initialize ties to the licence manager's initial decision; OpenWindow then
 * rechecks the licence and the cap before building a controller. Controller events keep _active
 * current and remove closed windows, and every change is reported through Changed. Hotkey and bulk
 * commands act on the controllers, and the hiding and closing paths cancel or stop the pending
 * opens first.
 */
using FloatingBrowser.Windows.App;
using FloatingBrowser.Windows.Data;
using FloatingBrowser.Windows.License;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace FloatingBrowser.Windows.Browser;

internal sealed class BrowserWindowInfo {
    public string Id { get; set; } = "";
    public string Title { get; set; } = "网页";
    public string Url { get; set; } = "";
    public bool IsVisible { get; set; }
    public bool IsTopmost { get; set; }
    public bool AutoHide { get; set; }
    public BrowserWindowMode Mode { get; set; }
}

internal sealed class BrowserWindowManager {
    internal static BrowserWindowManager Shared { get; } = new();
    private readonly List<BrowserWindowController> _windows = [];
    private BrowserWindowController? _active;
    internal const int WindowLimit = 5;
    private readonly PendingWindowOpens _pendingOpens = new(WindowLimit);
    internal event EventHandler? Changed;
    /// <summary>
    /// Projects into a new list on each read, so callers get a snapshot that later opens or closes
    /// do not alter.
    /// </summary>
    internal IReadOnlyList<BrowserWindowInfo> Windows => _windows.Select(x => x.Info).ToList();
    internal int Count => _windows.Count;

    private BrowserWindowManager() {
    }

    internal async void Initialize() {
        await _pendingOpens.WaitAsync(LicenseManager.Shared.InitialDecision);
    }

    internal void Create(Uri address, BrowserWindowMode? mode = null) {
        // The default mode is read when Create is called, not when the deferred open finally runs.
        var selectedMode = mode ?? AppDataStore.Shared.Snapshot.Settings.DefaultWindowMode;
        _pendingOpens.OpenWhenReady(() => OpenWindow(address, selectedMode));
    }

    private void OpenWindow(Uri address, BrowserWindowMode mode) {
        using var uiActivity = UiActivity.Enter("browser.create");
        // The licence is checked again here because the open may run well after Create was called.
        var status = LicenseManager.Shared.Current;
        if (!status.AccessAllowed) {
            LicenseWindow.ShowWindow();
            MessageBox.Show(status.Message, "需要授权", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            return;
        }
        if (_windows.Count >= WindowLimit) {
            MessageBox.Show("最多同时打开 5 个悬浮窗口。", "悬浮浏览器", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            return;
        }
        var controller = new BrowserWindowController(address, mode);
        _windows.Add(controller);
        _active = controller;
        controller.Activated += (_, _) => {
            _active = controller;
            NotifyChanged();
        };
        controller.BrowserStateChanged += (_, _) => NotifyChanged();
        controller.PermanentlyClosed += (_, _) => {
            _windows.Remove(controller);
            // Falls back to the most recently added remaining window, or null when none is left.
            if (ReferenceEquals(_active, controller)) _active = _windows.LastOrDefault();
            NotifyChanged();
        };
        controller.ShowBrowser(true);
        NotifyChanged();
    }

    internal void ToggleBossWindow() {
        RunOnUi(() => {
            // Cancels deferred opens first so that no window appears right after the boss key has
            // hidden the active one.
            _pendingOpens.Cancel();
            var active = _active ?? _windows.LastOrDefault();
            if (active == null) return;
            active.TraceVisibility("boss-key");
            // A visible but minimized window counts as hidden, so the key restores it instead of
            // hiding it.
            if (!active.IsBrowserVisible || active.WindowState == WindowState.Minimized) { active.ShowBrowser(true); return; }
            // A visible window first tries to switch to its document page; only if that is refused
            // is it hidden.
            if (!active.TryToggleDocumentPage()) active.HideBrowser(true);
        });
    }

    internal void SwitchWindow(int delta) {
        RunOnUi(() => {
            if (_windows.Count == 0) return;
            var current = _active ?? _windows[0];
            // IndexOf gives -1 when _active is no longer in the list, and Math.Max turns that into
            // index 0.
            var currentIndex = Math.Max(0, _windows.IndexOf(current));
            current.HideBrowser(true);
            // C# % keeps the sign of the dividend: with 3 windows, index 0 and delta -1, the
            // result is -1, and the next line turns it into 2.
            var nextIndex = (currentIndex + delta) % _windows.Count;
            if (nextIndex < 0) nextIndex += _windows.Count;
            _active = _windows[nextIndex];
            _active.ShowBrowser(true);
        });
    }

    internal void ShowWindow(string id) => Find(id)?.ShowBrowser(true);
    internal void HideWindow(string id) => Find(id)?.HideBrowser(true);
    internal void CloseWindow(string id) => Find(id)?.ClosePermanently();
    internal void ToggleMode(string id) => Find(id)?.ToggleMode();
    internal void SetMode(string id, BrowserWindowMode mode) => Find(id)?.SetMode(mode);

    internal void ShowAll() {
        var last = _windows.LastOrDefault();
        // Passes true only for the last window in the list; all the others get false.
        foreach (var controller in _windows) controller.ShowBrowser(ReferenceEquals(controller, last));
    }

    internal void HideAll() {
        _pendingOpens.Cancel();
        foreach (var controller in _windows) controller.HideBrowser(true);
    }

    internal void CloseAll() {
        _pendingOpens.Cancel();
        // Iterates a copy because the PermanentlyClosed handler removes controllers from _windows.
        foreach (var controller in _windows.ToArray()) controller.ClosePermanently();
    }

    internal void ApplyToolbarAutoHide(bool enabled) {
        foreach (var controller in _windows) controller.ApplyToolbarAutoHide(enabled);
    }

    internal void ApplyResumePlaybackSetting(bool enabled) {
        foreach (var controller in _windows) controller.ApplyResumePlaybackSetting(enabled);
    }

    internal void ApplyBossShortcut(string shortcut) {
        foreach (var controller in _windows) controller.ApplyBossShortcut(shortcut);
    }

    internal void ApplyTaskbarAppearance(string style) {
        foreach (var controller in _windows) {
            TaskbarAppearance.Apply(controller, style);
            controller.ApplyWindowOpacity(true);
        }
    }

    internal void CloseAllForExit() {
        // Stop, unlike Cancel in HideAll and CloseAll, also sets the Stopped flag that IsExiting
        // reports.
        _pendingOpens.Stop();
        foreach (var controller in _windows.ToArray()) controller.ClosePermanently();
        _windows.Clear();
    }

    internal void NotifyChanged() => Changed?.Invoke(this, EventArgs.Empty);

    internal bool IsExiting => _pendingOpens.Stopped;

    private BrowserWindowController? Find(string id) => _windows.FirstOrDefault(x => x.Id == id);

    private static void RunOnUi(Action action) {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // Runs inline when there is no WPF application or when the caller is already on the UI
        // thread; otherwise the action is queued and this method returns before it runs.
        if (dispatcher == null || dispatcher.CheckAccess()) {
            action();
        } else {
            dispatcher.BeginInvoke(action);
        }
    }
}
