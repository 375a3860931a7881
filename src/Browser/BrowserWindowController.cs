/*
 * One floating browser window. The page is a WebView2 composition control on the shared
 * environment (data under AppPaths.WebViewData); in window mode it sits under a small toolbar,
 * and in document mode it is handed to a DocumentSurface, which lays it over the document page.
 * Showing waits for a composed frame while the window is cloaked, hiding pauses media, and the
 * toolbar or the document page hides itself when the pointer leaves, as the settings say.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using FloatingBrowser.Windows.App;
using FloatingBrowser.Windows.Data;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace FloatingBrowser.Windows.Browser;

internal sealed class BrowserWindowController : Window
{
    private static Task<CoreWebView2Environment>? _environment;
    private static int _opened;
    private const double ToolbarHeight = 40;
    private const string PauseMedia = "document.querySelectorAll('video,audio').forEach(m => { if (!m.paused) { m.dataset.floatingPaused = '1'; m.pause(); } })";
    private const string ResumeMedia = "document.querySelectorAll('video,audio').forEach(m => { if (m.dataset.floatingPaused) { delete m.dataset.floatingPaused; m.play().catch(() => {}); } })";

    private readonly WebView2CompositionControl _page = new() { AllowExternalDrop = false };
    private readonly Border _host = new();
    private readonly DockPanel _toolbar = new() { Height = ToolbarHeight, LastChildFill = true };
    private readonly TextBox _address = new() { VerticalContentAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 6, 4, 6) };
    private readonly HoverVisibilityState _hover = new();
    private readonly MediaPlaybackState _media = new();
    private readonly WindowRevealState _reveal = new();
    private readonly CompositionFrameWait _frameWait = new(() => NativeMethods.DwmFlush());
    private readonly LayeredWindowOpacityController _opacity = new(NativeMethods.WsExLayered, new NativeLayeredWindowOps());
    private readonly DispatcherTimer _pointer = new() { Interval = TimeSpan.FromMilliseconds(200) };
    private DocumentSurface? _document;
    private BrowserWindowMode _mode;
    private bool _autoHideToolbar;
    private bool _closing;

    internal string Id { get; } = Guid.NewGuid().ToString("N");
    internal bool IsBrowserVisible { get; private set; }
    internal event EventHandler? BrowserStateChanged;
    internal event EventHandler? PermanentlyClosed;

    internal BrowserWindowInfo Info => new()
    {
        Id = Id,
        Title = Title,
        Url = _page.Source?.ToString() ?? "",
        IsVisible = IsBrowserVisible,
        IsTopmost = Topmost,
        AutoHide = _autoHideToolbar,
        Mode = _mode
    };

    internal BrowserWindowController(Uri address, BrowserWindowMode mode)
    {
        var settings = AppDataStore.Shared.Snapshot.Settings;
        Title = "网页";
        Width = 520;
        Height = 380;
        MinWidth = 260;
        MinHeight = 160;
        Topmost = true;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.CanResizeWithGrip;
        WindowStartupLocation = WindowStartupLocation.Manual;
        var offset = 32 * (_opened++ % 5);
        Left = SystemParameters.WorkArea.Right - Width - 40 - offset;
        Top = SystemParameters.WorkArea.Bottom - Height - 40 - offset;
        Background = ThemeManager.Background;
        FontFamily = ThemeManager.UiFont;
        TaskbarAppearance.Apply(this, settings.TaskbarIconStyle);
        _autoHideToolbar = settings.AutoHideToolbar;
        _hover.SetAutoRestoreEnabled(true);
        _media.SetEnabled(settings.ResumePlaybackOnRestore);
        _address.Text = address.ToString();
        _address.KeyDown += (_, e) => { if (e.Key == Key.Enter) Navigate(AddressResolver.Resolve(_address.Text, AppDataStore.Shared.Snapshot.Settings)); };
        BuildToolbar();
        var root = new DockPanel();
        DockPanel.SetDock(_toolbar, Dock.Top);
        root.Children.Add(_toolbar);
        root.Children.Add(_host);
        Content = root;
        _mode = mode == BrowserWindowMode.Document ? BrowserWindowMode.Window : mode;
        _host.Child = _page;
        SourceInitialized += (_, _) => OnSourceInitialized(mode);
        _pointer.Tick += (_, _) => TrackPointer();
        Closed += (_, _) => OnClosed();
        _ = InitializePageAsync(address);
    }

    private static Task<CoreWebView2Environment> Environment() =>
        _environment ??= CoreWebView2Environment.CreateAsync(null, AppPaths.WebViewData);

    private void BuildToolbar()
    {
        _toolbar.Background = ThemeManager.Surface;
        _toolbar.MouseLeftButtonDown += (_, e) => { if (e.OriginalSource is not TextBox) DragMoveSafely(); };
        foreach (var (text, action, right) in new (string, Action, bool)[]
        {
            ("‹", () => { if (_page.CanGoBack) _page.GoBack(); }, false),
            ("›", () => { if (_page.CanGoForward) _page.GoForward(); }, false),
            ("⟳", () => _page.Reload(), false),
            ("✕", ClosePermanently, true),
            ("—", () => HideBrowser(true), true),
            ("文", ToggleMode, true),
            ("☆", AddBookmark, true)
        })
        {
            var button = UiFactory.Button(text, action);
            button.Padding = new Thickness(8, 2, 8, 2);
            button.Margin = new Thickness(2, 6, 2, 6);
            DockPanel.SetDock(button, right ? Dock.Right : Dock.Left);
            _toolbar.Children.Add(button);
        }
        _toolbar.Children.Add(_address);
    }

    private async Task InitializePageAsync(Uri address)
    {
        try
        {
            await _page.EnsureCoreWebView2Async(await Environment());
            var core = _page.CoreWebView2;
            core.DocumentTitleChanged += (_, _) => { Title = string.IsNullOrWhiteSpace(core.DocumentTitle) ? "网页" : core.DocumentTitle; BrowserStateChanged?.Invoke(this, EventArgs.Empty); };
            core.SourceChanged += (_, _) => { _address.Text = core.Source; _media.Navigate(); UpdateDocumentControls(); BrowserStateChanged?.Invoke(this, EventArgs.Empty); };
            core.HistoryChanged += (_, _) => UpdateDocumentControls();
            core.NavigationCompleted += (_, args) =>
            {
                if (args.IsSuccess && Uri.TryCreate(core.Source, UriKind.Absolute, out var visited) && AddressResolver.IsWeb(visited))
                    AppDataStore.Shared.RecordVisit(core.DocumentTitle, core.Source);
            };
            // Pages that open a new window stay in this one.
            core.NewWindowRequested += (_, args) => { args.Handled = true; core.Navigate(args.Uri); };
            Navigate(address);
        }
        catch (Exception error) when (!_closing)
        {
            AppLogger.Error("网页初始化失败", error);
            MessageBox.Show("无法启动 WebView2：" + error.Message, "悬浮浏览器", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void Navigate(Uri address)
    {
        if (_page.CoreWebView2 is { } core) core.Navigate(address.ToString());
    }

    private void AddBookmark()
    {
        if (_page.CoreWebView2 is not { } core || !Uri.TryCreate(core.Source, UriKind.Absolute, out var page) || !AddressResolver.IsWeb(page)) return;
        AppDataStore.Shared.AddBookmark(Title, core.Source, core.FaviconUri ?? "");
    }

    private void OnSourceInitialized(BrowserWindowMode mode)
    {
        HwndSource.FromHwnd(new WindowInteropHelper(this).Handle)?.AddHook(WndProc);
        KeepOnDisplay();
        ApplyWindowOpacity(true);
        if (mode == BrowserWindowMode.Document) SetMode(mode);
        _pointer.Start();
    }

    /// <summary>A window that overlaps no display (one was unplugged) moves to the primary work area.</summary>
    private void KeepOnDisplay()
    {
        var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(this);
        var bounds = new WindowBounds { Left = Left, Top = Top, Width = Width, Height = Height, DpiScaleX = dpi.DpiScaleX, DpiScaleY = dpi.DpiScaleY };
        var displays = System.Windows.Forms.Screen.AllScreens.Select(screen => new WindowBounds { Left = screen.WorkingArea.Left, Top = screen.WorkingArea.Top, Width = screen.WorkingArea.Width, Height = screen.WorkingArea.Height }).ToArray();
        if (WindowGeometryPolicy.FindDisplay(bounds, displays) >= 0) return;
        Left = SystemParameters.WorkArea.Right - Width - 40;
        Top = SystemParameters.WorkArea.Bottom - Height - 40;
    }

    private IntPtr WndProc(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (message == NativeMethods.WmEnterSizeMove) _hover.BeginWindowInteraction();
        else if (message == NativeMethods.WmExitSizeMove) _hover.EndWindowInteraction();
        return IntPtr.Zero;
    }

    private void TrackPointer()
    {
        if (!IsBrowserVisible || !NativeMethods.GetCursorPos(out var cursor)) return;
        if (_mode == BrowserWindowMode.Document && _document is { } document)
        {
            if (document.AutoHide && document.PageOpen && !document.SettingsOpen && document.HasPointerBounds && !document.ContainsScreenPoint(cursor)) document.Collapse(cursor);
            return;
        }
        NativeMethods.GetWindowRect(new WindowInteropHelper(this).Handle, out var rect);
        var inside = cursor.X >= rect.Left && cursor.X < rect.Right && cursor.Y >= rect.Top && cursor.Y < rect.Bottom;
        _hover.ObservePointer(inside);
        var scale = System.Windows.Media.VisualTreeHelper.GetDpi(this).DpiScaleY;
        var zone = _toolbar.Visibility == Visibility.Visible ? ToolbarHeight : ToolbarHoverPolicy.CollapsedHeight;
        var overToolbar = ToolbarHoverPolicy.Contains(cursor.X - rect.Left, cursor.Y - rect.Top, rect.Right - rect.Left, zone * scale);
        if (_toolbar.Visibility == Visibility.Visible)
        {
            if (_autoHideToolbar && !overToolbar && _hover.CanAutoHide && !_address.IsKeyboardFocused)
            {
                _toolbar.Visibility = Visibility.Collapsed;
                _hover.MarkAutomaticHide();
            }
        }
        else if (!_autoHideToolbar || _hover.ShouldRestore(overToolbar))
        {
            _toolbar.Visibility = Visibility.Visible;
            _hover.CancelAutomaticRestore();
        }
    }

    internal async void ShowBrowser(bool makeActive)
    {
        if (_closing) return;
        var handle = new WindowInteropHelper(this).Handle;
        var revision = _reveal.Begin();
        // A window that is already on screen is not cloaked, so it never flashes away.
        var cloaked = !IsVisible && handle != IntPtr.Zero && Cloak(handle, true);
        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        if (makeActive) Activate();
        IsBrowserVisible = true;
        var media = _media.Show();
        BrowserStateChanged?.Invoke(this, EventArgs.Empty);
        if (cloaked)
        {
            await _frameWait.WaitAsync(TimeSpan.FromMilliseconds(200));
            if (_reveal.TryComplete(revision)) Cloak(handle, false);
        }
        else _reveal.TryComplete(revision);
        if (_media.CanResume(media, IsVisible, _page.CoreWebView2 != null)) _ = _page.ExecuteScriptAsync(ResumeMedia);
    }

    /// <summary>A manual hide (boss key, switching, the toolbar) cancels any automatic restore.</summary>
    internal async void HideBrowser(bool manual)
    {
        _reveal.Cancel();
        if (manual) _hover.CancelAutomaticRestore();
        IsBrowserVisible = false;
        var revision = _media.Hide();
        Hide();
        BrowserStateChanged?.Invoke(this, EventArgs.Empty);
        if (!_media.CanPause(revision) || _page.CoreWebView2 == null) return;
        try { await _page.ExecuteScriptAsync(PauseMedia); }
        catch (Exception error) { AppLogger.Error("暂停媒体失败", error); }
    }

    private static bool Cloak(IntPtr handle, bool cloak)
    {
        var value = cloak ? 1 : 0;
        return NativeMethods.DwmSetWindowAttribute(handle, NativeMethods.DwmwaCloak, ref value, sizeof(int)) == 0;
    }

    internal void TraceVisibility(string reason) =>
        AppLogger.Info($"BrowserVisibility reason={reason} id={Id} visible={IsBrowserVisible} state={WindowState} mode={_mode}");

    /// <summary>In document mode an open page first collapses into the document; otherwise the caller hides the window.</summary>
    internal bool TryToggleDocumentPage()
    {
        if (_mode != BrowserWindowMode.Document || _document is not { PageOpen: true } document) return false;
        document.Collapse(NativeMethods.GetCursorPos(out var cursor) ? cursor : null);
        return true;
    }

    internal void ClosePermanently()
    {
        if (_closing) return;
        _closing = true;
        Close();
    }

    private void OnClosed()
    {
        _closing = true;
        _pointer.Stop();
        _media.Close();
        _reveal.Cancel();
        _document?.Dispose();
        _page.Dispose();
        PermanentlyClosed?.Invoke(this, EventArgs.Empty);
    }

    internal void ToggleMode() => SetMode(_mode == BrowserWindowMode.Document ? BrowserWindowMode.Window : BrowserWindowMode.Document);

    internal async void SetMode(BrowserWindowMode mode)
    {
        if (_mode == mode || _closing) return;
        _mode = mode;
        _host.Child = null;
        if (mode == BrowserWindowMode.Document)
        {
            _document ??= CreateDocument();
            _toolbar.Visibility = Visibility.Collapsed;
            _document.AttachPage(_page);
            _host.Child = _document;
        }
        else
        {
            _document?.DetachPage();
            foreach (var property in new[] { WidthProperty, HeightProperty, OpacityProperty, VisibilityProperty }) _page.ClearValue(property);
            _toolbar.Visibility = Visibility.Visible;
            _host.Child = _page;
        }
        ApplyWindowOpacity(true);
        BrowserStateChanged?.Invoke(this, EventArgs.Empty);
        if (mode != BrowserWindowMode.Document) return;
        try
        {
            await _document.InitializeAsync(await Environment(), AppDataStore.Shared.Snapshot.Settings.BossShortcut);
            _document.SetAutoHide(_autoHideToolbar);
            UpdateDocumentControls();
            _document.RequestLayout();
        }
        catch (Exception error) when (!_closing)
        {
            AppLogger.Error("文稿界面初始化失败", error);
            SetMode(BrowserWindowMode.Window);
        }
    }

    private DocumentSurface CreateDocument()
    {
        var document = new DocumentSurface();
        document.ExitRequested += () => SetMode(BrowserWindowMode.Window);
        document.DragRequested += DragMoveSafely;
        document.WindowActionRequested += action =>
        {
            if (action == "minimize") WindowState = WindowState.Minimized;
            else if (action == "maximize") { WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized; UpdateDocumentControls(); }
            else if (action == "close") HideBrowser(true);
        };
        document.BrowserActionRequested += (action, _) =>
        {
            if (action == "back" && _page.CanGoBack) _page.GoBack();
            else if (action == "forward" && _page.CanGoForward) _page.GoForward();
            else if (action == "reload") _page.Reload();
            else if (action == "toggle") document.TogglePage(NativeMethods.GetCursorPos(out var cursor) ? cursor : null);
        };
        document.PageOpenChanged += _ => BrowserStateChanged?.Invoke(this, EventArgs.Empty);
        return document;
    }

    private void UpdateDocumentControls() => _document?.UpdateControls(_page.CanGoBack, _page.CanGoForward, WindowState == WindowState.Maximized);

    private void DragMoveSafely()
    {
        // DragMove throws unless the left button is down at that moment.
        if (Mouse.LeftButton == MouseButtonState.Pressed) DragMove();
    }

    internal void ApplyToolbarAutoHide(bool enabled)
    {
        _autoHideToolbar = enabled;
        _document?.SetAutoHide(enabled);
        BrowserStateChanged?.Invoke(this, EventArgs.Empty);
    }

    internal void ApplyResumePlaybackSetting(bool enabled) => _media.SetEnabled(enabled);

    internal void ApplyBossShortcut(string shortcut) => _document?.SetShortcut(shortcut);

    internal void ApplyWindowOpacity(bool force)
    {
        var opacity = WindowOpacityPolicy.ResolveWindowOpacity(_mode, AppDataStore.Shared.Snapshot.Settings.DefaultOpacity * 100);
        if (!_opacity.Apply(new WindowInteropHelper(this).Handle, opacity, out var reason, out var error, force))
            AppLogger.Error($"{reason}（错误 {error}）");
    }
}
