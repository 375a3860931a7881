/*
 * Hosts a local HTML page styled like a word-processor window in WebView2 and lays a browser page
 * element over it, positioned and clipped as the HTML page directs. InitializeAsync runs once: it
 * locks the WebView2 down, answers every request from embedded resources, navigates to the single
 * allowed address and checks that the page's script object exists. Native code drives the page by
 * running scripts through ExecuteShellScriptAsync. The page answers with JSON web messages. Layout
 * messages are checked against _visibility, stored, and applied on one render-priority dispatch.
 * Other message kinds are raised as events on the dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using FloatingBrowser.Windows.App;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace FloatingBrowser.Windows.Browser;

internal sealed class DocumentSurface : Grid, IDisposable {
    /// <summary>
    /// The host uses the reserved .invalid domain, so it never resolves; every request is
    /// intercepted by the filter in InitializeCoreAsync and answered from embedded resources or
    /// with a 404.
    /// </summary>
    private const string Origin = "https://floating-browser-document.invalid/";
    private const string Address = Origin + "index.html";
    private const string ContentPolicy =
        "default-src 'none'; script-src 'self' 'unsafe-inline'; style-src 'self' 'unsafe-inline'; " +
        "img-src 'self' data:; frame-ancestors 'none'; base-uri 'none'; form-action 'none'";
    /// <summary>
    /// Also serves as an allow-list: only these four file names are served, and each is loaded from
    /// the embedded resource "DocumentShell." plus that name.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> ContentTypes = new Dictionary<string, string> {
        ["index.html"] = "text/html; charset=utf-8",
        ["word-shell.css"] = "text/css; charset=utf-8",
        ["word-ribbon-icons.svg"] = "image/svg+xml",
        ["word-font-group.png"] = "image/png",
    };
    private readonly WebView2CompositionControl _shell = new() { AllowExternalDrop = false };
    private readonly Canvas _overlay = new() { ClipToBounds = true };
    private readonly RectangleGeometry _pageClip = new();
    /// <summary>
    /// Used both to turn values into script literals and, through MaxJsonLength, to cap the size of
    /// incoming messages before they are parsed.
    /// </summary>
    private readonly JavaScriptSerializer _serializer = new() { MaxJsonLength = 4096, RecursionLimit = 8 };
    private readonly DocumentVisibilityState _visibility = new();
    private Task? _initialization;
    private FrameworkElement? _page;
    /// <summary>
    /// The most recent accepted open layout message; null means there is no layout to apply, so
    /// ScheduleLayout does nothing.
    /// </summary>
    private IReadOnlyDictionary<string, object?>? _latestLayout;
    private string _shortcut = "";
    private Rect _pointerBounds = Rect.Empty;
    private bool _layoutQueued;
    private (bool Back, bool Forward, bool Maximized)? _controls;
    private bool _loaded;
    private bool _disposed;
    /// <summary>
    /// Holds only the most recent SetWebOpen script issued before the page finished loading; it is
    /// replayed once loading succeeds.
    /// </summary>
    private string? _pendingVisibilityCommand;

    internal event Action? ExitRequested;
    internal event Action? DragRequested;
    internal event Action<string>? WindowActionRequested;
    internal event Action<string, Point>? BrowserActionRequested;
    internal event Action<bool>? PageOpenChanged;
    internal bool PageOpen { get; private set; } = true;
    internal bool AutoHide { get; private set; } = true;
    internal bool SettingsOpen { get; private set; }
    internal bool HasPointerBounds => !_pointerBounds.IsEmpty;

    internal DocumentSurface() {
        ClipToBounds = true;
        Children.Add(_shell);
        Children.Add(_overlay);
        SizeChanged += (_, _) => ScheduleLayout();
    }

    internal void AttachPage(FrameworkElement page) {
        // Detaching also clears _latestLayout, so the new page stays hidden until a fresh layout
        // message arrives.
        DetachPage();
        _page = page;
        _page.Clip = _pageClip;
        SetPageHidden();
        _overlay.Children.Add(page);
    }

    internal void DetachPage() {
        _overlay.Children.Clear();
        _page?.ClearValue(ClipProperty);
        _page = null;
        HidePage();
    }

    internal Task InitializeAsync(
        CoreWebView2Environment environment,
        string shortcut) {
        // The task is kept, so later calls return it and their shortcut argument is ignored.
        if (_initialization != null) return _initialization;
        _shortcut = shortcut;
        return _initialization = InitializeCoreAsync(environment);
    }

    private async Task InitializeCoreAsync(CoreWebView2Environment environment) {
        var options = environment.CreateCoreWebView2ControllerOptions();
        // A named profile keeps this shell's browser data separate from other profiles in the same
        // environment.
        options.ProfileName = "DocumentShell";
        await _shell.EnsureCoreWebView2Async(environment, options);
        // Dispose may run while any await in this method is pending, so each resumption checks
        // _disposed before touching the WebView.
        if (_disposed) return;
        var core = _shell.CoreWebView2;
        core.Settings.AreDevToolsEnabled = false;
        core.Settings.AreDefaultContextMenusEnabled = false;
        core.Settings.AreBrowserAcceleratorKeysEnabled = false;
        core.Settings.AreHostObjectsAllowed = false;
        core.Settings.IsStatusBarEnabled = false;
        core.Settings.IsZoomControlEnabled = false;
        core.Settings.IsWebMessageEnabled = true;
        // Blocks every top-level navigation except the shell address, as well as all frame
        // navigation, new windows and downloads.
        core.NavigationStarting += (_, args) => args.Cancel = args.Uri != Address;
        core.FrameNavigationStarting += (_, args) => args.Cancel = true;
        core.NewWindowRequested += (_, args) => args.Handled = true;
        core.DownloadStarting += (_, args) => args.Cancel = true;
        // Grants only user-initiated clipboard reads from the shell origin; every other permission
        // request is denied.
        core.PermissionRequested += (_, args) => args.State =
            (args.Uri == Origin.TrimEnd('/') || args.Uri == Origin || args.Uri == Address) &&
            args.IsUserInitiated && args.PermissionKind == CoreWebView2PermissionKind.ClipboardRead
                ? CoreWebView2PermissionState.Allow : CoreWebView2PermissionState.Deny;
        core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All,
            CoreWebView2WebResourceRequestSourceKinds.All);
        core.WebResourceRequested += (_, args) => {
            var uri = args.Request.Uri;
            if (args.Request.Method == "GET" && uri.StartsWith(Origin, StringComparison.Ordinal) &&
                ContentTypes.TryGetValue(uri.Substring(Origin.Length), out var type)) {
                var stream = typeof(DocumentSurface).Assembly.GetManifestResourceStream("DocumentShell." +
                    uri.Substring(Origin.Length));
                if (stream != null) {
                    args.Response = environment.CreateWebResourceResponse(stream, 200, "OK",
                        "Content-Type: " + type + "\r\nContent-Security-Policy: " + ContentPolicy +
                        "\r\nX-Content-Type-Options: nosniff\r\nCache-Control: no-store");
                    return;
                }
            }
            args.Response = environment.CreateWebResourceResponse(Stream.Null, 404, "Not Found", "");
        };
        core.WebMessageReceived += ReceiveMessage;
        var navigation =
            new TaskCompletionSource<CoreWebView2NavigationCompletedEventArgs>(
                TaskCreationOptions.RunContinuationsAsynchronously);
        core.NavigationCompleted += (_, args) => {
            // Only completions at the shell address finish the wait; other navigations are
            // cancelled earlier anyway.
            if (core.Source == Address) navigation.TrySetResult(args);
        };
        // Serializing the shortcut to JSON gives a quoted and escaped JavaScript string literal.
        await core.AddScriptToExecuteOnDocumentCreatedAsync("if (location.href === '" + Address +
            "') {window.__floatingDocumentNative = true; window.__floatingDocumentWindows = true; " +
            "window.__floatingDocumentShortcut = " + _serializer.Serialize(_shortcut) + "; }");
        if (_disposed) return;
        core.Navigate(Address);
        // Waits at most 12 seconds for the shell address to finish loading before giving up.
        if (await Task.WhenAny(navigation.Task, Task.Delay(TimeSpan.FromSeconds(12))) != navigation.Task)
            throw new TimeoutException("文稿界面加载超时。");
        var result = await navigation.Task;
        if (_disposed) return;
        if (!result.IsSuccess) throw new InvalidOperationException("文稿界面加载失败：" + result.WebErrorStatus);
        // ExecuteScriptAsync returns the result as JSON, so a successful check is the text "true".
        if (await _shell.ExecuteScriptAsync("Boolean(window.floatingDocumentNative)") != "true")
            throw new InvalidOperationException("文稿界面未完成初始化。");
        _loaded = true;
        if (_pendingVisibilityCommand != null)
            await ExecuteShellScriptAsync(_pendingVisibilityCommand);
        await UpdateShortcutLabelAsync();
    }

    internal void RequestLayout() =>
        _ = ExecuteShellScriptAsync("window.floatingDocumentNative?.requestLayout()");

    internal void SetShortcut(string shortcut) {
        if (_shortcut == shortcut) return;
        _shortcut = shortcut;
        _ = UpdateShortcutLabelAsync();
    }

    private Task UpdateShortcutLabelAsync() =>
        ExecuteShellScriptAsync("document.getElementById('shortcut-label').textContent = " +
            _serializer.Serialize(_shortcut));

    internal void Collapse(NativeMethods.NativePoint? cursor) {
        if (_visibility.RequestedOpen) SetWebOpen(false, cursor);
    }

    internal void TogglePage(NativeMethods.NativePoint? cursor) => SetWebOpen(!_visibility.RequestedOpen, cursor);
    internal void SetAutoHide(bool enabled) {
        AutoHide = enabled;
        _ = ExecuteShellScriptAsync("window.floatingDocumentNative?.setAutoHide(" +
            _serializer.Serialize(enabled) + ")");
    }

    internal void UpdateControls(bool back, bool forward, bool maximized) {
        var next = (back, forward, maximized);
        // Skips calls before the page loads and repeats of the last values; because _controls is
        // not updated while skipping, the first call after loading is still sent.
        if (!_loaded || _disposed || _controls == next) return;
        _controls = next;
        _ = ExecuteShellScriptAsync(
            "window.floatingDocumentNative?.updateWindowsControls(" +
            _serializer.Serialize(back) + "," +
            _serializer.Serialize(forward) + "," +
            _serializer.Serialize(maximized) + ")");
    }

    private void SetWebOpen(bool open, NativeMethods.NativePoint? cursor) {
        var visibility = _visibility.Request(open);
        var point = "null,null";
        // The cursor is passed only when it can be converted to local coordinates, which needs the
        // control to be visible and connected to a presentation source; otherwise the script gets
        // null,null.
        if (cursor is { } screenPoint && IsVisible &&
            PresentationSource.FromVisual(this) != null) {
            var local = PointFromScreen(new Point(screenPoint.X, screenPoint.Y));
            point = FormattableString.Invariant($"{local.X},{local.Y}");
        }
        var script = "window.floatingDocumentNative?.setWebOpen(" + _serializer.Serialize(open) +
            "," + point + "," + visibility.ToString(CultureInfo.InvariantCulture) + ")";
        // Closing hides the overlay at once instead of waiting for the page's layout message;
        // opening waits for that message.
        if (!open) {
            HidePage();
            SetPageOpen(false);
        }
        if (_loaded) _ = ExecuteShellScriptAsync(script);
        else _pendingVisibilityCommand = script;
    }

    private async Task ExecuteShellScriptAsync(string script) {
        // Silently does nothing before the page has loaded and after disposal; script failures are
        // logged only while the surface is still alive.
        if (!_loaded || _disposed) return;
        try {
            await _shell.ExecuteScriptAsync(script);
        } catch (Exception exception) {
            if (!_disposed) AppLogger.Error("文稿界面命令失败", exception);
        }
    }

    internal bool ContainsScreenPoint(NativeMethods.NativePoint cursor) {
        if (!HasPointerBounds || !IsVisible || PresentationSource.FromVisual(this) == null) return false;
        // _pointerBounds is in this control's coordinates, so the screen point is converted first.
        return _pointerBounds.Contains(PointFromScreen(new Point(cursor.X, cursor.Y)));
    }

    private void ReceiveMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs args) {
        // Ignores messages from any page other than the shell address.
        if (_disposed || args.Source != Address) return;
        var json = args.WebMessageAsJson;
        // Oversized messages are dropped before parsing.
        if (json.Length > _serializer.MaxJsonLength) return;
        Dictionary<string, object?>? message;
        try {
            // JavaScriptSerializer turns a JSON object into a Dictionary; arrays and plain values
            // fail the cast, and malformed or overly deep input throws the exceptions caught
            // below.
            message = _serializer.DeserializeObject(json) as Dictionary<string, object?>;
        } catch (ArgumentException) {
            return;
        } catch (InvalidOperationException) {
            return;
        }
        if (message == null || !message.TryGetValue("kind", out var kind)) return;
        switch (kind as string) {
            case "layout": ReceiveLayout(message); break;
            // Events are raised later through the dispatcher, and only while the surface is
            // visible, so that handlers do not run inside the WebView2 message callback.
            case "exit": if (IsVisible) Dispatcher.BeginInvoke(() => ExitRequested?.Invoke()); break;
            case "drag": if (IsVisible) Dispatcher.BeginInvoke(() => DragRequested?.Invoke()); break;
            case "windowAction":
                if (IsVisible && message.TryGetValue("action", out var action)
                    && action is string windowAction) Dispatcher.BeginInvoke(() =>
                        WindowActionRequested?.Invoke(windowAction));
                break;
            case "browserAction":
                if (IsVisible && message.TryGetValue("action", out var browserActionValue) &&
                    browserActionValue is string browserAction &&
                    TryReadNumber(message, "x", out var actionX) && TryReadNumber(message, "y", out var actionY))
                    Dispatcher.BeginInvoke(() => BrowserActionRequested?.Invoke(browserAction,
                        new Point(actionX, actionY)));
                break;
        }
    }

    private void ReceiveLayout(IReadOnlyDictionary<string, object?> message) {
        // All four flags must be present as booleans; otherwise the whole message is ignored.
        if (!ReadBoolean(message, "open", out var open) || !ReadBoolean(message, "visible", out var pageVisible) ||
            !ReadBoolean(message, "autoHide", out var autoHide) ||
            !ReadBoolean(message, "settingsOpen", out var settingsOpen)) return;
        int? acknowledgement = message.TryGetValue("visibilityAck", out var value) && value is int number
            ? number : null;
        // AcceptLayout decides whether the layout is applied, taking the open flag and the
        // optional visibilityAck number, and returns false to reject the message.
        if (!_visibility.AcceptLayout(open, acknowledgement)) return;
        AutoHide = autoHide;
        SettingsOpen = settingsOpen;
        SetPageOpen(open);
        if (!open) {
            HidePage();
            return;
        }
        // Only open layouts are stored, so a resize after a close cannot bring the page back.
        _latestLayout = message;
        ScheduleLayout();
    }

    private void ScheduleLayout() {
        // Coalesces bursts of layouts and resizes into one render-priority call, and that call
        // reads whichever layout is newest when it runs.
        if (_disposed || _layoutQueued || _page == null || _latestLayout == null) return;
        _layoutQueued = true;
        Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(ApplyLatestLayout));
    }

    private void ApplyLatestLayout() {
        _layoutQueued = false;
        var layout = _latestLayout;
        if (_disposed || _page == null || layout == null) return;
        // The indexer cannot throw here, because ReceiveLayout only stores messages whose
        // "visible" value is a boolean.
        if (layout["visible"] is bool pageVisible && !pageVisible) {
            SetPageHidden();
            return;
        }
        if (!TryReadRectangle(layout, "x", "y", "width", "height", out var pageRegion) ||
            !TryReadRectangle(layout, "clipX", "clipY", "clipWidth", "clipHeight", out var clip) ||
            !TryReadNumber(layout, "opacity", out var opacity) || opacity < 0.1 || opacity > 1) {
            HidePage();
            return;
        }
        var viewport = new Rect(0, 0, ActualWidth, ActualHeight);
        // Example: page (10,20,300,400), clip (0,0,200,100) and a 250 by 200 viewport give
        // (10,20,190,80) after both intersections, and a local clip of (0,0,190,80).
        clip.Intersect(pageRegion);
        clip.Intersect(viewport);
        if (clip.IsEmpty || clip.Width < 1 || clip.Height < 1) {
            SetPageHidden();
            return;
        }
        // Pointer bounds are optional; without them the page reports no pointer region.
        _pointerBounds = TryReadRectangle(layout, "pointerX", "pointerY", "pointerWidth", "pointerHeight",
            out var pointerRegion) ? Rect.Intersect(pointerRegion, viewport) : Rect.Empty;
        // Each property is written only when it differs, so repeated identical layouts do not
        // reset it.
        if (Canvas.GetLeft(_page) != pageRegion.X) Canvas.SetLeft(_page, pageRegion.X);
        if (Canvas.GetTop(_page) != pageRegion.Y) Canvas.SetTop(_page, pageRegion.Y);
        if (_page.Width != pageRegion.Width) _page.Width = pageRegion.Width;
        if (_page.Height != pageRegion.Height) _page.Height = pageRegion.Height;
        var localClip = new Rect(
            clip.X - pageRegion.X, clip.Y - pageRegion.Y, clip.Width, clip.Height);
        if (_pageClip.Rect != localClip) _pageClip.Rect = localClip;
        if (_page.Opacity != opacity) _page.Opacity = opacity;
        if (_page.Visibility != Visibility.Visible) _page.Visibility = Visibility.Visible;
    }

    private void SetPageOpen(bool open) {
        if (PageOpen == open) return;
        PageOpen = open;
        PageOpenChanged?.Invoke(open);
    }

    private void HidePage() {
        // Unlike SetPageHidden, also discards the stored layout, so a later resize cannot show the
        // page again.
        _latestLayout = null;
        SetPageHidden();
    }

    private void SetPageHidden() {
        _pointerBounds = Rect.Empty;
        if (_page != null && _page.Visibility != Visibility.Hidden) _page.Visibility = Visibility.Hidden;
    }

    private static bool TryReadRectangle(IReadOnlyDictionary<string, object?> message, string xKey, string yKey,
        string widthKey, string heightKey, out Rect rectangle) {
        rectangle = Rect.Empty;
        if (!TryReadNumber(message, xKey, out var x) || !TryReadNumber(message, yKey, out var y) ||
            !TryReadNumber(message, widthKey, out var width) || !TryReadNumber(message, heightKey, out var height) ||
            width < 1 || height < 1) return false;
        rectangle = new Rect(x, y, width, height);
        return true;
    }

    private static bool ReadBoolean(IReadOnlyDictionary<string, object?> message, string key, out bool result) {
        result = false;
        if (!message.TryGetValue(key, out var value) || value is not bool flag) return false;
        result = flag;
        return true;
    }

    private static bool TryReadNumber(IReadOnlyDictionary<string, object?> message, string key, out double result) {
        result = 0;
        // JavaScriptSerializer may return a JSON number as int, long, double or decimal, so all
        // four are accepted.
        if (!message.TryGetValue(key, out var value) || value is not (int or long or double or decimal)) return false;
        result = Convert.ToDouble(value);
        // Values larger than 32768 in magnitude are rejected, though result still holds the
        // converted value.
        return Math.Abs(result) <= 32_768;
    }

    public void Dispose() {
        // Set first so that pending initialization steps, messages and scripts see the surface as
        // disposed.
        _disposed = true;
        DetachPage();
        _shell.Dispose();
    }
}
