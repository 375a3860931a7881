/*
 * Sets up application-wide lifetime. Startup starts the responsiveness monitor, background license
 * evaluation, browser windows, the workbench, the tray and hotkeys in that order, and exit
 * disposes them. Unhandled dispatcher exceptions are logged, shown to the user and marked handled
 * so the app keeps running.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using FloatingBrowser.Windows.Browser;
using FloatingBrowser.Windows.Data;
using FloatingBrowser.Windows.Hotkeys;
using FloatingBrowser.Windows.Workbench;
using FloatingBrowser.Windows.License;

namespace FloatingBrowser.Windows.App
{
    internal sealed class FloatingBrowserApplication : Application
    {
        private TrayController? _tray;
        private GlobalHotKeyManager? _hotKeys;
        private UiResponsivenessMonitor? _responsiveness;

        public FloatingBrowserApplication()
        {
            // Closing every window, the workbench included, does not end the process; only an
            // explicit Shutdown call does.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
        }

        /// <summary>
        /// The saved theme is applied before startup, so windows created in OnStartup read the
        /// chosen brushes.
        /// </summary>
        public void InitializeComponent()
        {
            ThemeManager.Apply(AppDataStore.Shared.Snapshot.Settings.ThemePreference);
            Startup += OnStartup;
            Exit += OnExit;
            DispatcherUnhandledException += (_, args) =>
            {
                AppLogger.Error("未处理的界面异常", args.Exception);
                MessageBox.Show("应用发生异常，已记录到本地日志。\n" + args.Exception.Message, "悬浮浏览器", MessageBoxButton.OK, MessageBoxImage.Error);
                args.Handled = true;
            };
        }

        private void OnStartup(object sender, StartupEventArgs e)
        {
            AppLogger.Info($"ApplicationStart version={typeof(FloatingBrowserApplication).Assembly.GetName().Version} os={Environment.OSVersion.Version} x64={Environment.Is64BitProcess}");
            _responsiveness = new UiResponsivenessMonitor(Dispatcher);
            LicenseManager.Shared.BeginBackgroundEvaluation();
            BrowserWindowManager.Shared.Initialize();
            WorkbenchWindow.Shared.ShowAndActivate();
            _tray = new TrayController();
            _hotKeys = GlobalHotKeyManager.Shared;
            // A registration failure is only logged, so startup goes on without the failed
            // hotkeys.
            var error = _hotKeys.RegisterFromSettings(AppDataStore.Shared.Snapshot.Settings);
            if (!string.IsNullOrWhiteSpace(error))
            {
                AppLogger.Error("全局快捷键注册失败：" + error);
            }
        }

        private void OnExit(object sender, ExitEventArgs e)
        {
            _responsiveness?.Dispose();
            // Hotkeys are released before the windows so none fires while they are torn down.
            _hotKeys?.Dispose();
            BrowserWindowManager.Shared.CloseAllForExit();
            _tray?.Dispose();
        }
    }
}
