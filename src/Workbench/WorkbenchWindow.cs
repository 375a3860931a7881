/*
 * The main window: an address box that opens a floating window, the open windows with their
 * commands, the bookmarks with their favicons, the recent history, and the way to settings and
 * the licence. Closing it only hides it, since the app lives on in the tray; CloseForExit really
 * closes it. Panels are rebuilt only when WorkbenchViewData says what they show has changed.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using FloatingBrowser.Windows.App;
using FloatingBrowser.Windows.Browser;
using FloatingBrowser.Windows.Data;
using FloatingBrowser.Windows.License;
using TextBox = System.Windows.Controls.TextBox;

namespace FloatingBrowser.Windows.Workbench;

/// <summary>
/// A window that is never truly closed until exit, holding three panels that are filled again only
/// when the data they show has changed. The private constructor leaves Shared as the only instance.
/// </summary>
internal sealed class WorkbenchWindow : Window
{
    internal static WorkbenchWindow Shared { get; } = new();

    /// <summary>
    /// Favicon cache that turns downloaded bytes into images through Decode. CloseForExit disposes
    /// it.
    /// </summary>
    private readonly BookmarkIconCache<ImageSource> _icons = new(Decode);
    /// <summary>
    /// These three panels are built once and moved into new cards on every theme rebuild, so
    /// Refresh always fills the same instances.
    /// </summary>
    private readonly StackPanel _windows = new();
    private readonly StackPanel _bookmarks = new();
    private readonly StackPanel _history = new();
    /// <summary>
    /// Also reused across rebuilds, so text being typed survives a theme change.
    /// </summary>
    private readonly TextBox _address = UiFactory.TextBox("输入网址或搜索内容，回车打开悬浮窗口");
    /// <summary>
    /// The lists last drawn. Refresh compares them with the current data and skips a panel whose
    /// content is the same.
    /// </summary>
    private IReadOnlyList<BrowserWindowInfo> _shownWindows = [];
    private List<Bookmark> _shownBookmarks = [];
    private List<HistoryEntry> _shownHistory = [];
    /// <summary>
    /// Set only by CloseForExit. Until then OnClosing turns every close into a hide.
    /// </summary>
    private bool _exiting;

    private WorkbenchWindow()
    {
        Title = "悬浮浏览器工作台";
        Width = 860;
        Height = 680;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        TaskbarAppearance.Apply(this, AppDataStore.Shared.Snapshot.Settings.TaskbarIconStyle);
        // Only Enter acts: the text is resolved against the current settings, a floating window
        // opens, and the box is emptied for the next entry.
        _address.KeyDown += (_, e) =>
        {
            if (e.Key != System.Windows.Input.Key.Enter) return;
            BrowserWindowManager.Shared.Create(AddressResolver.Resolve(_address.Text, AppDataStore.Shared.Snapshot.Settings));
            _address.Clear();
        };
        // BeginInvoke queues the refresh on this window's dispatcher, so a change raised on any
        // thread touches the panels only there.
        BrowserWindowManager.Shared.Changed += (_, _) => Dispatcher.BeginInvoke(new Action(() => Refresh(false)));
        AppDataStore.Shared.Changed += (_, _) => Dispatcher.BeginInvoke(new Action(() => Refresh(false)));
        // Builds the content and runs a forced Refresh, so the panels are filled before the first
        // Show.
        RebuildForTheme();
    }

    /// <summary>
    /// Show alone leaves a minimized window minimized, so the state is restored before Activate
    /// brings it forward.
    /// </summary>
    internal void ShowAndActivate()
    {
        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    internal void CloseForExit()
    {
        // Must come before Close, or OnClosing would cancel the close and only hide the window.
        _exiting = true;
        _icons.Dispose();
        Close();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // base.OnClosing still runs in both cases, so Closing handlers see the cancelled event as
        // well.
        if (!_exiting) { e.Cancel = true; Hide(); }
        base.OnClosing(e);
    }

    internal void ApplyTaskbarAppearance(string style) => TaskbarAppearance.Apply(this, style);

    /// <summary>Builds the whole content again with the brushes of the theme now applied.</summary>
    internal void RebuildForTheme()
    {
        Background = ThemeManager.Background;
        Foreground = ThemeManager.Text;
        FontFamily = ThemeManager.UiFont;
        var root = new StackPanel { Margin = new Thickness(30) };
        root.Children.Add(UiFactory.Text("悬浮浏览器", 28, FontWeights.Bold));
        _address.Margin = new Thickness(0, 16, 0, 16);
        _address.MinHeight = 42;
        // A WPF element may have only one parent. Adding the box to the new root while the old
        // root still holds it would throw, hence the detach.
        Detach(_address);
        root.Children.Add(_address);
        var links = UiFactory.Row(
            UiFactory.Button("新建悬浮窗口", () => BrowserWindowManager.Shared.Create(AddressResolver.Home(AppDataStore.Shared.Snapshot.Settings)), primary: true),
            UiFactory.Button("设置", SettingsWindow.ShowWindow),
            UiFactory.Button("许可证", LicenseWindow.ShowWindow));
        // Gives the three buttons a gap on their right side.
        foreach (UIElement child in links.Children) if (child is FrameworkElement element) element.Margin = new Thickness(0, 0, 10, 0);
        root.Children.Add(links);
        foreach (var (title, panel) in new[] { ("悬浮窗口", _windows), ("书签", _bookmarks), ("最近访问", _history) })
        {
            var section = new StackPanel();
            section.Children.Add(UiFactory.Text(title, 16, FontWeights.SemiBold));
            // Same reason as for the address box: the panel must leave its old card before joining
            // the new one.
            Detach(panel);
            section.Children.Add(panel);
            var card = UiFactory.Card(section, padding: 16);
            card.Margin = new Thickness(0, 16, 0, 0);
            root.Children.Add(card);
        }
        Content = new ScrollViewer { Content = root, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // Forced, because the lines built earlier carry the brushes of the previous theme even
        // when the data has not changed.
        Refresh(true);
    }

    /// <summary>
    /// Does nothing when the element has no parent or its parent is not a Panel.
    /// </summary>
    private static void Detach(FrameworkElement element) => (element.Parent as Panel)?.Children.Remove(element);

    /// <summary>
    /// Each section is compared on its own, and force skips all three comparisons.
    /// </summary>
    private void Refresh(bool force)
    {
        var windows = BrowserWindowManager.Shared.Windows;
        if (force || !WorkbenchViewData.SameWindows(_shownWindows, windows))
        {
            _shownWindows = windows;
            _windows.Children.Clear();
            if (windows.Count == 0) _windows.Children.Add(UiFactory.Text("暂无悬浮窗口", 13, foreground: ThemeManager.Muted));
            foreach (var window in windows)
            {
                // The buttons act by this id. Their labels follow IsVisible and Mode as read at
                // this refresh, and a Document window offers the switch to "网页模式".
                var id = window.Id;
                _windows.Children.Add(Line((window.IsVisible ? "● " : "○ ") + window.Title, null,
                    UiFactory.Button(window.IsVisible ? "隐藏" : "显示", () => { if (window.IsVisible) BrowserWindowManager.Shared.HideWindow(id); else BrowserWindowManager.Shared.ShowWindow(id); }),
                    UiFactory.Button(window.Mode == BrowserWindowMode.Document ? "网页模式" : "文稿模式", () => BrowserWindowManager.Shared.ToggleMode(id)),
                    UiFactory.Button("关闭", () => BrowserWindowManager.Shared.CloseWindow(id))));
            }
        }

        // Read once, so the bookmark and history sections come from the same snapshot.
        var data = AppDataStore.Shared.Snapshot;
        if (force || !WorkbenchViewData.SameBookmarks(_shownBookmarks, data.Bookmarks))
        {
            _shownBookmarks = data.Bookmarks;
            // The cache gets the current bookmark list before icons are requested for it.
            _icons.KeepBookmarks(data.Bookmarks);
            _bookmarks.Children.Clear();
            if (data.Bookmarks.Count == 0) _bookmarks.Children.Add(UiFactory.Text("在悬浮窗口的控制栏点 ☆ 添加书签", 13, foreground: ThemeManager.Muted));
            foreach (var bookmark in data.Bookmarks)
            {
                var icon = new Image { Width = 16, Height = 16, Margin = new Thickness(0, 0, 8, 0) };
                // Not awaited: the line appears at once with an empty image that fills in when the
                // icon arrives.
                _ = LoadIconAsync(icon, bookmark.FaviconUrl);
                var id = bookmark.Id;
                _bookmarks.Children.Add(Line(bookmark.Title, icon,
                    UiFactory.Button("打开", () => Open(bookmark.Url)),
                    UiFactory.Button("删除", () => AppDataStore.Shared.RemoveBookmark(id))));
            }
        }

        // The whole history list is compared, but at most HistoryLimit entries are drawn. An empty
        // history shows no placeholder text, unlike the other two sections.
        if (force || !WorkbenchViewData.SameHistory(_shownHistory, data.History))
        {
            _shownHistory = data.History;
            _history.Children.Clear();
            foreach (var entry in data.History.Take(WorkbenchViewData.HistoryLimit))
                _history.Children.Add(Line(string.IsNullOrWhiteSpace(entry.Title) ? entry.Url : entry.Title, null, UiFactory.Button("打开", () => Open(entry.Url))));
        }
    }

    private static void Open(string url)
    {
        // Any text that is not an absolute address accepted by IsWeb is ignored without a message.
        if (Uri.TryCreate(url, UriKind.Absolute, out var address) && AddressResolver.IsWeb(address)) BrowserWindowManager.Shared.Create(address);
    }

    private async Task LoadIconAsync(Image image, string address)
    {
        var icon = await _icons.GetAsync(address);
        // A null result leaves the image empty. InvokeAsync puts the assignment on the window's
        // thread, whichever thread the await resumed on.
        if (icon != null) await Dispatcher.InvokeAsync(() => image.Source = icon);
    }

    private static ImageSource Decode(byte[] bytes)
    {
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad reads the whole stream during EndInit, so the image does not depend on the stream
        // afterwards. Freeze then makes it read-only and usable from any thread.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = new MemoryStream(bytes);
        image.EndInit();
        image.Freeze();
        return image;
    }

    private static UIElement Line(string text, UIElement? icon, params Button[] buttons)
    {
        var line = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
        // DockPanel places the first right-docked child at the far right. Reversing keeps the
        // given order: for buttons (A, B, C), C is added first and sits rightmost, so they read A
        // B C.
        foreach (var button in buttons.Reverse())
        {
            button.Margin = new Thickness(6, 0, 0, 0);
            DockPanel.SetDock(button, Dock.Right);
            line.Children.Add(button);
        }
        if (icon != null) line.Children.Add(icon);
        var label = UiFactory.Text(text, 13);
        label.VerticalAlignment = VerticalAlignment.Center;
        label.TextTrimming = TextTrimming.CharacterEllipsis;
        label.TextWrapping = TextWrapping.NoWrap;
        // As the last child, the label fills the space left between the icon and the buttons, and
        // it is cut with an ellipsis instead of wrapping.
        line.Children.Add(label);
        return line;
    }
}
