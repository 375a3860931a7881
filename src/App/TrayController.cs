/*
 * Shows a notification-area icon. Double-clicking it opens the shared workbench. Its right-click
 * menu is rebuilt from the browser window manager's list whenever that manager raises Changed. The
 * menu lists at most WindowLimit windows, each marked with a filled or hollow dot for visible or
 * hidden, and also offers bulk show, hide and close commands, settings, license, website and exit.
 * Clicks arrive from WinForms and are run on the WPF application dispatcher.
 */
using System.Windows;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using FloatingBrowser.Windows.Browser;
using FloatingBrowser.Windows.Data;
using FloatingBrowser.Windows.License;
using FloatingBrowser.Windows.Workbench;
using Color = System.Drawing.Color;

namespace FloatingBrowser.Windows.App;

internal sealed class TrayController : IDisposable
{
    private readonly NotifyIcon _icon;

    internal TrayController()
    {
        _icon = new NotifyIcon { Text = "悬浮浏览器", Icon = System.Drawing.Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location)!, Visible = true };
        _icon.DoubleClick += (_, _) => System.Windows.Application.Current.Dispatcher.Invoke(WorkbenchWindow.Shared.ShowAndActivate);
        // BeginInvoke queues the rebuild without blocking the thread that raised Changed, and
        // every change produces a whole new menu rather than patching items.
        BrowserWindowManager.Shared.Changed += (_, _) => System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(RebuildMenu));
        // Builds the menu once up front so the icon has one before any Changed event fires.
        RebuildMenu();
    }

    private void RebuildMenu()
    {
        var menu = new ContextMenuStrip();
        Add(menu, "打开工作台", WorkbenchWindow.Shared.ShowAndActivate, true);
        Add(menu, "新建悬浮窗口", () => BrowserWindowManager.Shared.Create(AddressResolver.Home(AppDataStore.Shared.Snapshot.Settings)), false);
        menu.Items.Add(new ToolStripSeparator());

        var windows = BrowserWindowManager.Shared.Windows.Take(BrowserWindowManager.WindowLimit).ToList();
        if (windows.Count == 0) menu.Items.Add(new ToolStripMenuItem("暂无悬浮窗口") { Enabled = false });
        foreach (var window in windows)
        {
            var captured = window;
            // With limit 28, a 30-character title keeps its first 27 characters plus an ellipsis.
            var title = (window.IsVisible ? "● " : "○ ") + Trim(window.Title, 28);
            Add(menu, title, () => BrowserWindowManager.Shared.ShowWindow(captured.Id), false);
        }
        menu.Items.Add(new ToolStripSeparator());
        Add(menu, "显示全部", BrowserWindowManager.Shared.ShowAll, false);
        Add(menu, "隐藏全部", BrowserWindowManager.Shared.HideAll, false);
        Add(menu, "关闭全部", BrowserWindowManager.Shared.CloseAll, false);
        menu.Items.Add(new ToolStripSeparator());
        Add(menu, "设置", SettingsWindow.ShowWindow, false);
        Add(menu, "许可证", LicenseWindow.ShowWindow, false);
        Add(menu, "官方网站", Website.Open, false);
        menu.Items.Add(new ToolStripSeparator());
        Add(menu, "退出", () =>
        {
            // Windows are closed through their exit paths before Shutdown.
            BrowserWindowManager.Shared.CloseAllForExit();
            WorkbenchWindow.Shared.CloseForExit();
            System.Windows.Application.Current.Shutdown();
        }, false);

        // The new menu is attached before the old one is disposed, so the icon is never left
        // without a menu.
        var old = _icon.ContextMenuStrip;
        _icon.ContextMenuStrip = menu;
        old?.Dispose();
    }

    private static void Add(ContextMenuStrip menu, string title, Action action, bool bold = false)
    {
        var item = new ToolStripMenuItem(title);
        if (bold) item.Font = new Font(item.Font, System.Drawing.FontStyle.Bold);
        // Invoke runs the action synchronously on the WPF dispatcher thread.
        item.Click += (_, _) => System.Windows.Application.Current.Dispatcher.Invoke(action);
        menu.Items.Add(item);
    }

    private static string Trim(string value, int limit) => value.Length <= limit ? value : value.Substring(0, limit - 1) + "…";
    public void Dispose() { _icon.Visible = false; _icon.ContextMenuStrip?.Dispose(); _icon.Dispose(); }
}
