using System.Threading;
using FloatingBrowser.Windows.App;

namespace FloatingBrowser.Windows;

internal static class Program
{
    private const string MutexName = @"Local\com.allanor.floatingbrowser.windows-native";

    [System.STAThread]
    public static void Main()
    {
        // Ensure a single native application owns the floating windows.
        using var mutex = new Mutex(true, MutexName, out var createdNew);
        // A second launch finds the mutex already held, so it only asks the running instance to
        // show its workbench and exits without building a WPF application.
        if (!createdNew)
        {
            NativeMethods.BroadcastShowWorkbench();
            return;
        }

        var application = new FloatingBrowserApplication();
        application.InitializeComponent();
        application.Run();
    }
}
