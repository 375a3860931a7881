using System.Windows;
using FloatingBrowser.Windows.Browser;
using FloatingBrowser.Windows.Data;
using FloatingBrowser.Windows.License;
using FloatingBrowser.Windows.Hotkeys;
using FloatingBrowser.Windows.Workbench;

namespace FloatingBrowser.Windows.App;

internal sealed class FloatingBrowserApplication : System.Windows.Application
{
    private TrayController? _tray;
    private GlobalHotKeyManager? _hotKeys;

    public FloatingBrowserApplication()
    {
        // Closing the last window must not end the process; the app lives on in the tray until an
        // explicit Shutdown.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
    }

    public void InitializeComponent()
    {
        ThemeManager.Apply(AppDataStore.Shared.Snapshot.Settings.ThemePreference);
        Startup += OnStartup;
        Exit += OnExit;
        DispatcherUnhandledException += (_, args) =>
        {
            AppLogger.Error("未处理的界面异常", args.Exception);
            System.Windows.MessageBox.Show("应用发生异常，已记录到本地日志。\n" + args.Exception.Message,
                "悬浮浏览器", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            args.Handled = true;
        };
    }

    private void OnStartup(object sender, StartupEventArgs e)
    {
        BrowserWindowManager.Shared.Initialize();
        WorkbenchWindow.Shared.ShowAndActivate();
        _tray = new TrayController();
        _hotKeys = GlobalHotKeyManager.Shared;
        var hotkeyError = _hotKeys.RegisterFromSettings(AppDataStore.Shared.Snapshot.Settings);
        if (!string.IsNullOrWhiteSpace(hotkeyError))
        {
            AppLogger.Error($"全局快捷键注册失败：{hotkeyError}");
        }
        LicenseManager.Shared.BeginBackgroundEvaluation();
    }

    private void OnExit(object sender, ExitEventArgs e)
    {
        // Hotkeys are released first so none fires while windows are being torn down.
        _hotKeys?.Dispose();
        BrowserWindowManager.Shared.CloseAllForExit();
        _tray?.Dispose();
    }
}
