/*
 * Starts the application only if no other instance holds the named mutex; a later launch calls
 * NativeMethods.BroadcastShowWorkbench and exits without starting its own application.
 */
using System;
using System.Threading;
using FloatingBrowser.Windows.App;

namespace FloatingBrowser.Windows;

internal static class Program
{
    private const string MutexName = @"Local\com.allanor.floatingbrowser.windows-native";

    [STAThread]
    public static void Main()
    {
        // Ensure a single native application owns the floating windows.
        using var mutex = new Mutex(initiallyOwned: true, MutexName, out var createdNew);
        // A second launch finds the mutex already held, so it only asks the running instance to
        // show its workbench and exits without building a WPF application.
        if (!createdNew)
        {
            NativeMethods.BroadcastShowWorkbench();
            return;
        }

        var app = new FloatingBrowserApplication();
        app.InitializeComponent();
        app.Run();
    }
}
