/*
 * Builds a settings window entirely in code. The window loads the current settings snapshot into
 * its controls, lets the user record three global shortcuts by pressing keys, and writes
 * everything back on save. Save validates the shortcut text, stores all settings through
 * AppDataStore.Shared.UpdateSettings, and then registers the hotkeys. If registration reports an
 * error, only the three shortcuts are rolled back and re-registered; the other stored values stay
 * saved but are not applied to open windows, the workbench or the theme. Maintenance buttons act
 * at once, independent of Save.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using FloatingBrowser.Windows.App;
using FloatingBrowser.Windows.Browser;
using FloatingBrowser.Windows.Data;
using FloatingBrowser.Windows.Hotkeys;
using Key = System.Windows.Input.Key;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MenuItem = System.Windows.Controls.MenuItem;
using StackPanel = System.Windows.Controls.StackPanel;
using TextBox = System.Windows.Controls.TextBox;

namespace FloatingBrowser.Windows.Workbench;

/// <summary>
/// Native settings. Keep this deliberately small: behavior belongs in managers, not a second application shell.
/// </summary>
internal sealed class SettingsWindow : Window
{
    /// <summary>
    /// Each call creates and shows a new window, so its controls start from the settings stored at
    /// that moment.
    /// </summary>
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
    /// Opacity is edited as a percentage from 10 to 100 in steps of 5, while settings store a
    /// fraction; for example, a stored 0.83 snaps to 85 and saves back as 0.85.
    /// </summary>
    private readonly Slider _opacity = new() { Minimum = 10, Maximum = 100, TickFrequency = 5, IsSnapToTickEnabled = true };
    /// <summary>
    /// The shortcut boxes are read-only, so typing cannot edit them; only the recorder attached in
    /// the constructor changes their text.
    /// </summary>
    private readonly TextBox _boss = ShortcutField();
    private readonly TextBox _previous = ShortcutField();
    private readonly TextBox _next = ShortcutField();
    private readonly CheckBox _autoHideToolbar = new() { Content = "自动隐藏浮窗控制栏（默认关闭）" };
    private readonly CheckBox _resumePlayback = new() { Content = "浮窗恢复后继续播放隐藏前的媒体（默认关闭）" };

    private SettingsWindow()
    {
        Title = "设置 — 悬浮浏览器";
        Width = 760;
        Height = 700;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = ThemeManager.Background;
        Foreground = ThemeManager.Text;
        FontFamily = ThemeManager.UiFont;

        var settings = AppDataStore.Shared.Snapshot.Settings;
        _theme.ItemsSource = new[] { "跟随系统", "浅色", "深色" };
        // Light maps to position 1 and Dark to position 2; any other value, including System,
        // selects position 0.
        _theme.SelectedIndex = settings.ThemePreference == "Light" ? 1 : settings.ThemePreference == "Dark" ? 2 : 0;
        _engine.ItemsSource = new[] { "Bing", "Google", "DuckDuckGo" };
        // SelectedItem matches by string, so an engine name not in the list leaves nothing
        // selected, and Save then stores Bing.
        _engine.SelectedItem = settings.SearchEngine;
        _taskbarIcon.ItemsSource = new[] { "品牌眼睛", "图钉", "隐藏" };
        // Pin maps to 1 and Hidden to 2; any other value shows the first entry, which Save writes
        // back as Brand.
        _taskbarIcon.SelectedIndex = settings.TaskbarIconStyle == "Pin" ? 1 : settings.TaskbarIconStyle == "Hidden" ? 2 : 0;
        _opacity.Value = settings.DefaultOpacity * 100;
        _boss.Text = settings.BossShortcut;
        _previous.Text = settings.PreviousWindowShortcut;
        _next.Text = settings.NextWindowShortcut;
        _autoHideToolbar.IsChecked = settings.AutoHideToolbar;
        _resumePlayback.IsChecked = settings.ResumePlaybackOnRestore;
        TaskbarAppearance.Apply(this, settings.TaskbarIconStyle);
        // The layout is built after the fields are filled, and the recorders are attached to the
        // same field instances that are placed in it.
        Content = Build();
        AttachRecorder(_boss);
        AttachRecorder(_previous);
        AttachRecorder(_next);
    }

    private UIElement Build()
    {
        var root = new StackPanel { Margin = new Thickness(34) };
        root.Children.Add(UiFactory.Text("设置", 30, FontWeights.Bold));
        var intro = UiFactory.Text("调整浏览、外观和老板键。更改只保存在本机。", 13, foreground: ThemeManager.Muted);
        intro.Margin = new Thickness(0, 6, 0, 24);
        root.Children.Add(intro);

        var appearance = new StackPanel();
        AddRow(appearance, "主题", _theme);
        AddRow(appearance, "搜索引擎", _engine);
        AddRow(appearance, "默认透明度", _opacity);
        AddRow(appearance, "任务栏图标", _taskbarIcon);
        var taskbarHint = UiFactory.Text("选择隐藏后通知区域图标仍会保留，可从那里重新打开工作台。", 11, foreground: ThemeManager.Muted);
        taskbarHint.Margin = new Thickness(0, 6, 0, 0);
        appearance.Children.Add(taskbarHint);
        root.Children.Add(UiFactory.Card(appearance, padding: 18));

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
        var shortcutHint = UiFactory.Text("点击快捷键输入框后直接按组合键；Esc 取消。切换浮窗时当前窗口会隐藏。", 11, foreground: ThemeManager.Muted);
        shortcutHint.Margin = new Thickness(0, 10, 0, 0);
        shortcuts.Children.Add(shortcutHint);
        var shortcutCard = UiFactory.Card(shortcuts, padding: 18);
        shortcutCard.Margin = new Thickness(0, 18, 0, 18);
        root.Children.Add(shortcutCard);

        // These actions do not go through Save and take effect as soon as they are clicked.
        var maintenance = UiFactory.Row(
            UiFactory.Button("清空最近访问", () => { AppDataStore.Shared.ClearHistory(); MessageBox.Show("最近访问已清空。", "悬浮浏览器"); }),
            UiFactory.Button("清除站点数据", ClearSiteData),
            UiFactory.Button("官方网站", Website.Open));
        // The row's children are plain UIElements, so each one is cast to FrameworkElement to set
        // the spacing after each button.
        foreach (UIElement child in maintenance.Children)
        {
            if (child is FrameworkElement element) element.Margin = new Thickness(0, 0, 10, 0);
        }
        root.Children.Add(UiFactory.Card(maintenance, padding: 18));

        var save = UiFactory.Button("保存设置", Save, primary: true);
        save.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
        save.Margin = new Thickness(0, 20, 0, 0);
        save.MinWidth = 140;
        root.Children.Add(save);
        // The ScrollViewer keeps the lower cards and the save button reachable when the window is
        // shorter than its content.
        return new ScrollViewer { Content = root, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    private static void AddRow(Panel panel, string label, Control control)
    {
        var grid = new Grid { Margin = new Thickness(0, 6, 0, 6) };
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        // Labels take the remaining width, and every control sits in a fixed 380-unit column.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(380) });
        grid.Children.Add(UiFactory.Text(label, 14, FontWeights.SemiBold));
        control.MinHeight = 38;
        control.FontFamily = ThemeManager.UiFont;
        control.FontSize = 14;
        Grid.SetColumn(control, 1);
        grid.Children.Add(control);
        panel.Children.Add(grid);
    }

    private static TextBox ShortcutField()
    {
        return new TextBox
        {
            IsReadOnly = true,
            Padding = new Thickness(10),
            Background = ThemeManager.SurfaceRaised,
            Foreground = ThemeManager.Text,
            BorderBrush = ThemeManager.Border
        };
    }

    private static void AttachRecorder(TextBox field)
    {
        field.PreviewKeyDown += (_, e) =>
        {
            // Every key press is swallowed, so the box text changes only through the parser result
            // or not at all.
            e.Handled = true;
            // Escape leaves the box by moving focus to the next control and keeps the previous
            // text.
            if (e.Key == Key.Escape) { field.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next)); return; }
            // While Alt is held, WPF reports Key.System and puts the real key in SystemKey, so
            // reading SystemKey lets Alt combinations be recorded.
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            // If the parser rejects a combination, the old text stays and the parser's message is
            // shown as the tooltip.
            try { field.Text = ShortcutParser.FromKeyEvent(key, Keyboard.Modifiers); }
            catch (FormatException error) { field.ToolTip = error.Message; }
        };
    }

    private void Save()
    {
        // This mirrors the constructor's mapping: 1 becomes Light, 2 becomes Dark, and anything
        // else, including -1 for no selection, becomes System.
        var selectedTheme = _theme.SelectedIndex == 1 ? "Light" : _theme.SelectedIndex == 2 ? "Dark" : "System";
        var selectedTaskbarIcon = _taskbarIcon.SelectedIndex == 1 ? "Pin" : _taskbarIcon.SelectedIndex == 2 ? "Hidden" : "Brand";

        // This value is read before UpdateSettings, and its shortcut fields are what the rollback
        // below restores.
        var old = AppDataStore.Shared.Snapshot.Settings;
        try
        {
            // Parse is called only so that an invalid string throws FormatException; its result is
            // not kept.
            ShortcutParser.Parse(_boss.Text);
            ShortcutParser.Parse(_previous.Text);
            ShortcutParser.Parse(_next.Text);
            // Duplicates are compared as text once all three have parsed; for example, the same
            // combination in the boss and next boxes fails here before anything is stored.
            if (_boss.Text == _previous.Text || _boss.Text == _next.Text || _previous.Text == _next.Text) throw new FormatException("三个快捷键不能重复");
            AppDataStore.Shared.UpdateSettings(settings =>
            {
                settings.ThemePreference = selectedTheme;
                settings.SearchEngine = _engine.SelectedItem?.ToString() ?? "Bing";
                settings.DefaultOpacity = _opacity.Value / 100;
                settings.BossShortcut = _boss.Text;
                settings.PreviousWindowShortcut = _previous.Text;
                settings.NextWindowShortcut = _next.Text;
                settings.AutoHideToolbar = _autoHideToolbar.IsChecked == true;
                settings.TaskbarIconStyle = selectedTaskbarIcon;
                settings.ResumePlaybackOnRestore = _resumePlayback.IsChecked == true;
            });
            // Registration reads the settings back from the store after the update, so the hotkeys
            // come from the stored values.
            var registrationError = GlobalHotKeyManager.Shared.RegisterFromSettings(AppDataStore.Shared.Snapshot.Settings);
            if (registrationError != null)
            {
                // Registration failed: restore the previous shortcuts and hotkeys.
                AppDataStore.Shared.UpdateSettings(settings => { settings.BossShortcut = old.BossShortcut; settings.PreviousWindowShortcut = old.PreviousWindowShortcut; settings.NextWindowShortcut = old.NextWindowShortcut; });
                GlobalHotKeyManager.Shared.RegisterFromSettings(old);
                // Throwing jumps to the catch below, so the window stays open and none of the
                // steps that follow are applied.
                throw new InvalidOperationException(registrationError + "，已保留原快捷键。");
            }

            BrowserWindowManager.Shared.ApplyToolbarAutoHide(_autoHideToolbar.IsChecked == true);
            BrowserWindowManager.Shared.ApplyResumePlaybackSetting(_resumePlayback.IsChecked == true);
            // The boss shortcut is pushed to the windows only when its text differs from the
            // previous value.
            if (_boss.Text != old.BossShortcut) BrowserWindowManager.Shared.ApplyBossShortcut(_boss.Text);
            BrowserWindowManager.Shared.ApplyTaskbarAppearance(selectedTaskbarIcon);
            WorkbenchWindow.Shared.ApplyTaskbarAppearance(selectedTaskbarIcon);
            // ThemeManager.Apply runs before RebuildForTheme, so the workbench rebuild happens
            // after the new theme is applied.
            ThemeManager.Apply(selectedTheme);
            WorkbenchWindow.Shared.RebuildForTheme();

            MessageBox.Show("设置已保存。", "悬浮浏览器", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            Close();
        }
        catch (Exception error)
        {
            // A failure from validation, storage or registration shows its message here and leaves
            // the window open for correction.
            MessageBox.Show(error.Message, "无法保存设置", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// This runs as an async button callback, so the delays between attempts do not block the UI
    /// thread.
    /// </summary>
    private async void ClearSiteData()
    {
        // WebView2 may not release every cache file the instant it closes. Close windows first,
        // then retry a file conflict briefly.
        if (MessageBox.Show("清除站点数据会退出网页登录状态，并关闭当前全部悬浮窗口。是否继续？", "确认清除", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        // The floating windows are closed once, before the first clearing attempt, not before each
        // attempt.
        BrowserWindowManager.Shared.CloseAll();
        Exception? last = null;
        // There are up to three attempts: the first runs at once and each later one waits 250 ms,
        // so the third starts at least half a second after the first.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            try
            {
                if (attempt > 0) await System.Threading.Tasks.Task.Delay(250);
                AppDataStore.Shared.ClearSiteDataOnly();
                MessageBox.Show("站点数据已清除。", "悬浮浏览器");
                return;
            }
            catch (Exception error)
            {
                last = error;
            }
        }
        // This is reached only after all three attempts have thrown, and it shows the last
        // exception's message.
        MessageBox.Show("清除失败：" + last?.Message, "悬浮浏览器", MessageBoxButton.OK, MessageBoxImage.Error);
    }
}
