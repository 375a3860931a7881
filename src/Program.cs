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
        using var mutex = new Mutex(initiallyOwned: true, MutexName, out var createdNew);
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
