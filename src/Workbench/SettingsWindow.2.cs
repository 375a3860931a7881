using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using FloatingBrowser.Windows.App;
using FloatingBrowser.Windows.Browser;
using FloatingBrowser.Windows.Data;
using FloatingBrowser.Windows.Hotkeys;

namespace FloatingBrowser.Windows.Workbench;

/// <summary>
/// Settings dialog that loads from the store snapshot, and persists and applies every change only
/// when Save succeeds.
/// </summary>
internal sealed class SettingsWindow : Window
{
    internal static void ShowWindow()
    {
        var window = new SettingsWindow();
        window.Show();
        window.Activate();
    }

    private readonly ComboBox _theme = new();
    private readonly ComboBox _engine = new();
    private readonly ComboBox _taskbarIcon = new();
    /// <summary>
    /// Slider works in percent while settings hold a fraction, so 0.85 shows as 85 and is stored
    /// back as 0.85; snapping keeps it on multiples of 5 from 10 to 100.
    /// </summary>
    private readonly Slider _opacity = new() { Minimum = 10, Maximum = 100, TickFrequency = 5, IsSnapToTickEnabled = true };
    private readonly TextBox _boss = ShortcutField();
    private readonly TextBox _previous = ShortcutField();
    private readonly TextBox _next = ShortcutField();
    private readonly CheckBox _autoHideToolbar = new() { Content = "自动隐藏浮窗控制栏（默认关闭）" };
    private readonly CheckBox _resumePlayback = new() { Content = "浮窗恢复后继续播放隐藏前的媒体（默认关闭）" };

    private SettingsWindow()
    {
        Title = "设置 — 悬浮浏览器";
        Width = 760; Height = 700;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = ThemeManager.Background;
        Foreground = ThemeManager.Text;
        FontFamily = ThemeManager.UiFont;
        var settings = AppDataStore.Shared.Snapshot.Settings;
        _theme.ItemsSource = new[] { "跟随系统", "浅色", "深色" };
        // Any stored theme other than Light or Dark, including unknown values, maps to the first
        // entry, which saves back as System.
        _theme.SelectedIndex = settings.ThemePreference == "Light" ? 1 : settings.ThemePreference == "Dark" ? 2 : 0;
        _engine.ItemsSource = new[] { "Bing", "Google", "DuckDuckGo" };
        _engine.SelectedItem = settings.SearchEngine;
        _taskbarIcon.ItemsSource = new[] { "品牌眼睛", "图钉", "隐藏" };
        // Unknown taskbar styles fall back to the first entry, which saves as Brand.
        _taskbarIcon.SelectedIndex = settings.TaskbarIconStyle == "Pin" ? 1 : settings.TaskbarIconStyle == "Hidden" ? 2 : 0;
        _opacity.Value = settings.DefaultOpacity * 100;
        _boss.Text = settings.BossShortcut;
        _previous.Text = settings.PreviousWindowShortcut;
        _next.Text = settings.NextWindowShortcut;
        _autoHideToolbar.IsChecked = settings.AutoHideToolbar;
        _resumePlayback.IsChecked = settings.ResumePlaybackOnRestore;
        TaskbarAppearance.Apply(this, settings.TaskbarIconStyle);
        Content = Build();
        AttachRecorder(_boss);
        AttachRecorder(_previous);
        AttachRecorder(_next);
    }

    private UIElement Build()
    {
        var panel = new StackPanel { Margin = new Thickness(34) };
        panel.Children.Add(UiFactory.Text("设置", 30, FontWeights.Bold));
        var intro = UiFactory.Text("调整浏览、外观和老板键。更改只保存在本机。", 13, color: ThemeManager.Muted);
        intro.Margin = new Thickness(0, 6, 0, 24);
        panel.Children.Add(intro);

        var general = new StackPanel();
        AddRow(general, "主题", _theme);
        AddRow(general, "搜索引擎", _engine);
        AddRow(general, "默认透明度", _opacity);
        AddRow(general, "任务栏图标", _taskbarIcon);
        var taskbarHint = UiFactory.Text("选择隐藏后通知区域图标仍会保留，可从那里重新打开工作台。", 11, color: ThemeManager.Muted);
        taskbarHint.Margin = new Thickness(0, 6, 0, 0);
        general.Children.Add(taskbarHint);
        panel.Children.Add(UiFactory.Card(general));

        var shortcuts = new StackPanel();
        AddRow(shortcuts, "全局老板键", _boss);
        AddRow(shortcuts, "上一个浮窗", _previous);
        AddRow(shortcuts, "下一个浮窗", _next);
        _autoHideToolbar.Margin = new Thickness(0, 14, 0, 0);
        _autoHideToolbar.Foreground = ThemeManager.Text;
        shortcuts.Children.Add(_autoHideToolbar);
        _resumePlayback.Margin = new Thickness(0, 12, 0, 0);
        _resumePlayback.Foreground = ThemeManager.Text;
        shortcuts.Children.Add(_resumePlayback);
        var shortcutHint = UiFactory.Text("点击快捷键输入框后直接按组合键；Esc 取消。切换浮窗时当前窗口会隐藏。", 11, color: ThemeManager.Muted);
        shortcutHint.Margin = new Thickness(0, 10, 0, 0);
        shortcuts.Children.Add(shortcutHint);
        var shortcutCard = UiFactory.Card(shortcuts);
        shortcutCard.Margin = new Thickness(0, 18, 0, 18);
        panel.Children.Add(shortcutCard);

        var data = UiFactory.Row(
            UiFactory.Button("清空最近访问", () => { AppDataStore.Shared.ClearHistory(); MessageBox.Show("最近访问已清空。", "悬浮浏览器"); }),
            UiFactory.Button("清除站点数据", ClearSiteData),
            UiFactory.Button("官方网站", Website.Open));
        foreach (var child in data.Children) if (child is FrameworkElement element) element.Margin = new Thickness(0, 0, 10, 0);
        panel.Children.Add(UiFactory.Card(data));

        var save = UiFactory.Button("保存设置", Save, primary: true);
        save.HorizontalAlignment = HorizontalAlignment.Right;
        save.Margin = new Thickness(0, 20, 0, 0);
        save.MinWidth = 140;
        panel.Children.Add(save);
        return new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    private static void AddRow(Panel panel, string label, Control control)
    {
        var grid = new Grid { Margin = new Thickness(0, 6, 0, 6) };
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(380) });
        grid.Children.Add(UiFactory.Text(label, 14, FontWeights.SemiBold));
        control.MinHeight = 38;
        control.FontFamily = ThemeManager.UiFont;
        control.FontSize = 14;
        Grid.SetColumn(control, 1);
        grid.Children.Add(control);
        panel.Children.Add(grid);
    }

    private static TextBox ShortcutField() => new()
    {
        IsReadOnly = true,
        Padding = new Thickness(10),
        Background = ThemeManager.SurfaceRaised,
        Foreground = ThemeManager.Text,
        BorderBrush = ThemeManager.Border
    };

    /// <summary>
    /// Every key press is swallowed so the read-only box only ever shows a recorded combination,
    /// never typed text.
    /// </summary>
    private static void AttachRecorder(TextBox field) => field.PreviewKeyDown += (_, e) =>
    {
        e.Handled = true;
        if (e.Key == Key.Escape)
        {
            // Escape leaves the field by moving focus on, keeping the previous combination.
            field.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            return;
        }
        // With Alt held WPF reports Key.System and puts the real key in SystemKey, so Alt
        // combinations need this unwrapping.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        try { field.Text = ShortcutParser.FromKeyEvent(key, Keyboard.Modifiers); }
        catch (FormatException exception) { field.ToolTip = exception.Message; }
    };

    /// <summary>
    /// Shortcuts are parsed and checked for duplicates before anything is stored, so a
    /// FormatException leaves settings untouched.
    /// </summary>
    private void Save()
    {
        var selectedTheme = _theme.SelectedIndex == 1 ? "Light" : _theme.SelectedIndex == 2 ? "Dark" : "System";
        var selectedTaskbarIcon = _taskbarIcon.SelectedIndex == 1 ? "Pin" : _taskbarIcon.SelectedIndex == 2 ? "Hidden" : "Brand";
        var old = AppDataStore.Shared.Snapshot.Settings;
        try
        {
            // Validate first and restore the previous shortcuts if registration fails.
            ShortcutParser.Parse(_boss.Text);
            ShortcutParser.Parse(_previous.Text);
            ShortcutParser.Parse(_next.Text);
            // Three identical strings are rejected; two shortcuts that differ only in text
            // formatting would pass this check.
            if (_boss.Text == _previous.Text || _boss.Text == _next.Text || _previous.Text == _next.Text) throw new FormatException("三个快捷键不能重复");
            AppDataStore.Shared.UpdateSettings(settings =>
            {
                settings.ThemePreference = selectedTheme;
                // With nothing selected the engine defaults to Bing.
                settings.SearchEngine = _engine.SelectedItem?.ToString() ?? "Bing";
                settings.DefaultOpacity = _opacity.Value / 100;
                settings.BossShortcut = _boss.Text;
                settings.PreviousWindowShortcut = _previous.Text;
                settings.NextWindowShortcut = _next.Text;
                settings.AutoHideToolbar = _autoHideToolbar.IsChecked == true;
                settings.TaskbarIconStyle = selectedTaskbarIcon;
                settings.ResumePlaybackOnRestore = _resumePlayback.IsChecked == true;
            });
            // Registration runs after the store is updated because it reads the fresh snapshot; a
            // non-null result is an error message.
            var registrationError = GlobalHotKeyManager.Shared.RegisterFromSettings(AppDataStore.Shared.Snapshot.Settings);
            if (registrationError != null)
            {
                // On registration failure only the three shortcuts are rolled back and
                // re-registered, while the other settings from this save stay stored and the
                // window stays open.
                AppDataStore.Shared.UpdateSettings(settings =>
                {
                    settings.BossShortcut = old.BossShortcut;
                    settings.PreviousWindowShortcut = old.PreviousWindowShortcut;
                    settings.NextWindowShortcut = old.NextWindowShortcut;
                });
                GlobalHotKeyManager.Shared.RegisterFromSettings(old);
                throw new InvalidOperationException(registrationError + "，已保留原快捷键。");
            }
            // Live windows are updated only after hotkeys register, so a rollback leaves them on
            // the old behaviour.
            BrowserWindowManager.Shared.ApplyToolbarAutoHide(_autoHideToolbar.IsChecked == true);
            BrowserWindowManager.Shared.ApplyResumePlaybackSetting(_resumePlayback.IsChecked == true);
            BrowserWindowManager.Shared.ApplyTaskbarAppearance(selectedTaskbarIcon);
            WorkbenchWindow.Shared.ApplyTaskbarAppearance(selectedTaskbarIcon);
            // The theme brushes are replaced before the workbench rebuilds, so the rebuild picks
            // up the new colours.
            ThemeManager.Apply(selectedTheme);
            WorkbenchWindow.Shared.RebuildForTheme();
            MessageBox.Show("设置已保存。", "悬浮浏览器", MessageBoxButton.OK, MessageBoxImage.Information);
            Close();
        }
        catch (Exception exception) { MessageBox.Show(exception.Message, "无法保存设置", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    private async void ClearSiteData()
    {
        if (MessageBox.Show("清除站点数据会退出网页登录状态，并关闭当前全部悬浮窗口。是否继续？", "确认清除", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        // Floating windows are closed first because their browser instances can hold the site data
        // files.
        BrowserWindowManager.Shared.CloseAll();
        // Retry a few times while the closed windows release their site data.
        Exception? failure = null;
        // Up to three attempts, with a 250 ms pause before the second and third, give closing
        // windows time to release the data; the last error is reported.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            try
            {
                if (attempt > 0) await System.Threading.Tasks.Task.Delay(250);
                AppDataStore.Shared.ClearSiteDataOnly();
                MessageBox.Show("站点数据已清除。", "悬浮浏览器");
                return;
            }
            catch (Exception exception) { failure = exception; }
        }
        MessageBox.Show("清除失败：" + failure?.Message, "悬浮浏览器", MessageBoxButton.OK, MessageBoxImage.Error);
    }
}
