using System.Runtime.InteropServices;

namespace FloatingBrowser.Windows.App;

internal static class NativeMethods
{
    internal const int WmEnterSizeMove = 0x0231;
    internal const int WmExitSizeMove = 0x0232;
    internal const int WmHotKey = 0x0312;
    internal const int WmCopyData = 0x004A;
    internal const int SwRestore = 9;
    internal const int DwmwaTransitionsForceDisabled = 3;
    internal const int DwmwaCloak = 13;
    /// <summary>
    /// Must equal the workbench window's title exactly, since BroadcastShowWorkbench finds it by
    /// caption.
    /// </summary>
    private const string WorkbenchCaption = "悬浮浏览器工作台";

    [DllImport("dwmapi.dll")]
    internal static extern int DwmFlush();
    [DllImport("dwmapi.dll")]
    internal static extern int DwmSetWindowAttribute(IntPtr hWnd, int attribute, ref int value, int valueSize);
    [DllImport("user32.dll", SetLastError = true)]
    internal static extern bool RegisterHotKey(IntPtr hWnd, int id, uint modifiers, uint virtualKey);
    [DllImport("user32.dll", SetLastError = true)]
    internal static extern bool UnregisterHotKey(IntPtr hWnd, int id);
    [DllImport("user32.dll")] internal static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] internal static extern bool SetForegroundWindow(IntPtr hWnd);
    [DllImport("user32.dll")] internal static extern bool ShowWindow(IntPtr hWnd, int command);
    [DllImport("user32.dll")] internal static extern bool GetCursorPos(out NativePoint point);
    [DllImport("user32.dll")] internal static extern bool GetWindowRect(IntPtr hWnd, out NativeRect rectangle);
    [StructLayout(LayoutKind.Sequential)]
    internal struct NativePoint { internal int X; internal int Y; }
    [StructLayout(LayoutKind.Sequential)]
    internal struct NativeRect { internal int Left; internal int Top; internal int Right; internal int Bottom; }
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr FindWindow(string? className, string windowName);

    /// <summary>
    /// Restores and foregrounds an existing workbench window found by title; does nothing when none
    /// exists.
    /// </summary>
    internal static void BroadcastShowWorkbench()
    {
        var window = FindWindow(null, WorkbenchCaption);
        if (window == IntPtr.Zero) return;
        ShowWindow(window, SwRestore);
        SetForegroundWindow(window);
    }
}
