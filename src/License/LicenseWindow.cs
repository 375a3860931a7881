/*
 * Shows the trial and activation status and lets the user activate this machine with a key or
 * deactivate it. ShowWindow keeps one instance in a static field. The window redraws through
 * Refresh on load, on each status event from the license manager and after each activate or
 * deactivate call. SetBusy disables both buttons around those asynchronous calls. Closing the
 * window unsubscribes from the event and clears the static field, so the next ShowWindow builds a
 * fresh window.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using FloatingBrowser.Windows.App;
using FloatingBrowser.Windows.Data;

namespace FloatingBrowser.Windows.License;

internal sealed class LicenseWindow : Window
{
    /// <summary>
    /// The open instance, set by ShowWindow and cleared in the Closed handler.
    /// </summary>
    private static LicenseWindow? _current;
    private readonly TextBlock _message = UiFactory.Text("正在读取授权…", 18, FontWeights.SemiBold, ThemeManager.Accent);
    private readonly TextBlock _detail = UiFactory.Text("", 12, foreground: ThemeManager.Muted);
    private readonly TextBox _key = UiFactory.TextBox("粘贴 License Key");
    private readonly Button _activate;
    private readonly Button _deactivate;

    internal static void ShowWindow()
    {
        // A closed window cannot be shown again, so a new one is built when there is none or the
        // old one is no longer loaded.
        if (_current is null || !_current.IsLoaded) _current = new LicenseWindow();
        if (!_current.IsVisible) _current.Show();
        _current.Activate();
    }

    private LicenseWindow()
    {
        Title = "许可证";
        Width = 760;
        Height = 480;
        MinWidth = 650;
        MinHeight = 420;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = ThemeManager.Background;
        Foreground = ThemeManager.Text;
        FontFamily = ThemeManager.UiFont;
        TaskbarAppearance.Apply(this, AppDataStore.Shared.Snapshot.Settings.TaskbarIconStyle);

        _activate = UiFactory.Button("激活本机", ActivateLicense, primary: true);
        _activate.MinWidth = 120;
        _deactivate = UiFactory.Button("停用本设备", Deactivate);
        _deactivate.MinWidth = 120;

        Content = Build();
        Loaded += (_, _) => Refresh(LicenseManager.Shared.Current);
        // Unsubscribing keeps the shared license manager's event from holding the closed window,
        // and clearing the field makes ShowWindow build a new one next time.
        Closed += (_, _) =>
        {
            LicenseManager.Shared.StatusChanged -= OnStatus;
            _current = null;
        };
        LicenseManager.Shared.StatusChanged += OnStatus;
    }

    private UIElement Build()
    {
        var root = new StackPanel { Margin = new Thickness(36) };
        root.Children.Add(UiFactory.Text("试用与激活", 30, FontWeights.Bold));
        var lead = UiFactory.Text("无需注册账号；授权与设备凭证保存在 Windows 当前用户的安全存储。", 13, foreground: ThemeManager.Muted);
        lead.Margin = new Thickness(0, 6, 0, 24);
        root.Children.Add(lead);

        var statusPanel = new StackPanel();
        statusPanel.Children.Add(UiFactory.Text("当前状态", 12, FontWeights.SemiBold, ThemeManager.Muted));
        _message.Margin = new Thickness(0, 10, 0, 4);
        statusPanel.Children.Add(_message);
        statusPanel.Children.Add(_detail);
        root.Children.Add(UiFactory.Card(statusPanel));

        // The first column takes the remaining width for the key box, and the two button columns
        // size to their content.
        var grid = new Grid { ColumnDefinitions = { new ColumnDefinition(), new ColumnDefinition { Width = GridLength.Auto }, new ColumnDefinition { Width = GridLength.Auto } } };
        _key.MinHeight = 46;
        _key.Margin = new Thickness(0, 0, 10, 0);
        grid.Children.Add(_key);
        Grid.SetColumn(_activate, 1);
        grid.Children.Add(_activate);
        _deactivate.Margin = new Thickness(10, 0, 0, 0);
        Grid.SetColumn(_deactivate, 2);
        grid.Children.Add(_deactivate);
        var keyCard = UiFactory.Card(grid);
        keyCard.Margin = new Thickness(0, 18, 0, 0);
        root.Children.Add(keyCard);

        var link = UiFactory.Button("前往官网购买或查看帮助 →", Website.OpenPricing);
        link.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
        link.Margin = new Thickness(0, 16, 0, 0);
        root.Children.Add(link);
        return root;
    }

    /// <summary>
    /// Errors are shown in a message box instead of escaping the async void method. The key box is
    /// cleared only after a successful activation, so a rejected key stays editable.
    /// </summary>
    private async void ActivateLicense()
    {
        try
        {
            SetBusy(true);
            Refresh(await LicenseManager.Shared.ActivateAsync(_key.Text));
            _key.Clear();
        }
        catch (Exception error) { MessageBox.Show(error.Message, "激活失败", MessageBoxButton.OK, MessageBoxImage.Warning); }
        finally { SetBusy(false); }
    }

    private async void Deactivate()
    {
        // Only an explicit Yes continues. Choosing No or closing the dialog cancels.
        if (MessageBox.Show("停用后才能把同一 Key 绑定到其他设备。确定停用本设备？", "确认停用", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        try
        {
            SetBusy(true);
            Refresh(await LicenseManager.Shared.DeactivateAsync());
        }
        catch (Exception error) { MessageBox.Show(error.Message, "停用失败", MessageBoxButton.OK, MessageBoxImage.Warning); }
        finally { SetBusy(false); }
    }

    /// <summary>
    /// Status events are marshalled onto the window's dispatcher, so the controls are touched only
    /// on their own thread.
    /// </summary>
    private void OnStatus(object? sender, LicenseStatus status) => Dispatcher.BeginInvoke(() => Refresh(status));

    private void Refresh(LicenseStatus status)
    {
        _message.Text = status.Message;
        // The detail is empty when there is no plan. Otherwise it shows the plan name, then the
        // key's last four characters and the expiry date when present, with the expiry converted
        // from Unix seconds to a local date.
        _detail.Text = status.Plan is null ? "" : "授权类型：" + Plan(status.Plan) + (status.KeyLast4 is null ? "" : "  ·  Key 尾号 " + status.KeyLast4) + (status.ExpiresAt is { } time ? "  ·  到期时间 " + DateTimeOffset.FromUnixTimeSeconds(time).LocalDateTime.ToString("yyyy-MM-dd") : "");
        // Deactivation is offered only when the status carries a plan.
        _deactivate.Visibility = status.Plan is null ? Visibility.Collapsed : Visibility.Visible;
    }

    private void SetBusy(bool value)
    {
        _activate.IsEnabled = !value;
        _deactivate.IsEnabled = !value;
        // Leaving the busy state keeps whatever text Refresh already set.
        _message.Text = value ? "正在联网处理…" : _message.Text;
    }

    /// <summary>
    /// Unknown plan codes are shown as they are.
    /// </summary>
    private static string Plan(string plan) => plan switch { "30d" => "月授权", "1y" => "年授权", "lifetime" => "永久授权", _ => plan };
}
