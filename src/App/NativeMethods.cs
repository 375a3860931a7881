/*
 * Declares the Win32 and DWM calls, together with the message, style and flag constants, used for
 * opacity, positioning, redraw, hotkeys and cursor and window-rectangle queries. One helper picks
 * the pointer-sized window-long entry point for the process bitness, and another brings an
 * existing workbench window to the front by its caption.
 */
using System;
using System.Runtime.InteropServices;

namespace FloatingBrowser.Windows.App
{
    internal static class NativeMethods
    {
        /// <summary>
        /// These are the documented Win32 values; the SWP, RDW and DWMWA groups are flags or
        /// attribute ids passed to SetWindowPos, RedrawWindow and DwmSetWindowAttribute.
        /// </summary>
        internal const int WmEnterSizeMove = 0x0231;
        internal const int WmExitSizeMove = 0x0232;
        internal const int WmHotKey = 0x0312;
        internal const int WmCopyData = 0x004A;
        internal const int SwRestore = 9;
        internal const int GwlExStyle = -20;
        internal const long WsExLayered = 0x00080000L;
        internal const uint WsPopup = 0x80000000;
        internal const uint LwaAlpha = 0x2;
        internal const uint SwpNoSize = 0x0001;
        internal const uint SwpNoMove = 0x0002;
        internal const uint SwpNoZOrder = 0x0004;
        internal const uint SwpNoActivate = 0x0010;
        internal const uint SwpFrameChanged = 0x0020;
        internal const uint RdwInvalidate = 0x0001;
        internal const uint RdwErase = 0x0004;
        internal const uint RdwAllChildren = 0x0080;
        internal const uint RdwFrame = 0x0400;
        internal const int DwmwaTransitionsForceDisabled = 3;
        internal const int DwmwaCloak = 13;
        /// <summary>
        /// BroadcastShowWorkbench finds the workbench only when a top-level window title equals
        /// this string exactly.
        /// </summary>
        private const string WorkbenchCaption = "悬浮浏览器工作台";

        /// <summary>
        /// Sequential layout keeps the field order identical to the native POINT and RECT that
        /// GetCursorPos and GetWindowRect fill.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct NativePoint
        {
            internal int X;
            internal int Y;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct NativeRect
        {
            internal int Left;
            internal int Top;
            internal int Right;
            internal int Bottom;
        }

        [DllImport("dwmapi.dll")]
        internal static extern int DwmSetWindowAttribute(IntPtr hWnd, int attribute, ref int value, int valueSize);

        [DllImport("dwmapi.dll")]
        internal static extern int DwmFlush();

        [DllImport("kernel32.dll")]
        internal static extern void SetLastError(uint errorCode);

        /// <summary>
        /// The Ptr entry points are exported only by 64-bit user32, so 32-bit processes must call
        /// the plain Long variants.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true, EntryPoint = "GetWindowLongPtrW")]
        private static extern IntPtr GetWindowLongPtr64(IntPtr hWnd, int index);

        [DllImport("user32.dll", SetLastError = true, EntryPoint = "GetWindowLongW")]
        private static extern IntPtr GetWindowLong32(IntPtr hWnd, int index);

        [DllImport("user32.dll", SetLastError = true, EntryPoint = "SetWindowLongPtrW")]
        private static extern IntPtr SetWindowLongPtr64(IntPtr hWnd, int index, IntPtr newLong);

        [DllImport("user32.dll", SetLastError = true, EntryPoint = "SetWindowLongW")]
        private static extern IntPtr SetWindowLong32(IntPtr hWnd, int index, IntPtr newLong);

        /// <summary>
        /// With LWA_ALPHA in the flags, crKey is ignored and bAlpha sets the whole window's
        /// opacity, which requires WS_EX_LAYERED on the window.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        internal static extern bool SetLayeredWindowAttributes(IntPtr hWnd, uint crKey, byte bAlpha, uint dwFlags);

        [DllImport("user32.dll", SetLastError = true)]
        internal static extern bool SetWindowPos(
            IntPtr hWnd,
            IntPtr hWndInsertAfter,
            int x,
            int y,
            int cx,
            int cy,
            uint flags);

        [DllImport("user32.dll", SetLastError = true)]
        internal static extern bool RedrawWindow(IntPtr hWnd, IntPtr lprcUpdate, IntPtr hrgnUpdate, uint flags);

        /// <summary>
        /// IntPtr.Size selects the entry point at run time, and both results are widened to long so
        /// callers handle one type.
        /// </summary>
        internal static long GetWindowLongPtr(IntPtr hWnd, int index)
        {
            if (IntPtr.Size == 8)
            {
                return GetWindowLongPtr64(hWnd, index).ToInt64();
            }
            return GetWindowLong32(hWnd, index).ToInt64();
        }

        internal static long SetWindowLongPtr(IntPtr hWnd, int index, long newLong)
        {
            if (IntPtr.Size == 8)
            {
                return SetWindowLongPtr64(hWnd, index, new IntPtr(newLong)).ToInt64();
            }
            // On 32-bit the value is narrowed to int, which is enough for style values because
            // they are 32-bit.
            return SetWindowLong32(hWnd, index, new IntPtr((int)newLong)).ToInt64();
        }

        /// <summary>
        /// Registration returns false when the combination is already taken, for example by another
        /// process, and the reason is in the last error.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        internal static extern bool RegisterHotKey(IntPtr hWnd, int id, uint modifiers, uint virtualKey);

        [DllImport("user32.dll", SetLastError = true)]
        internal static extern bool UnregisterHotKey(IntPtr hWnd, int id);

        [DllImport("user32.dll")]
        internal static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        internal static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        internal static extern bool ShowWindow(IntPtr hWnd, int command);

        [DllImport("user32.dll")]
        internal static extern bool GetCursorPos(out NativePoint point);

        [DllImport("user32.dll")]
        internal static extern bool GetWindowRect(IntPtr hWnd, out NativeRect rectangle);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr FindWindow(string? className, string windowName);

        /// <summary>
        /// Restoring comes first so a minimized workbench is visible before the foreground request,
        /// and the results of both calls are not checked.
        /// </summary>
        internal static void BroadcastShowWorkbench()
        {
            var workbench = FindWindow(null, WorkbenchCaption);
            if (workbench == IntPtr.Zero) return;
            ShowWindow(workbench, SwRestore);
            SetForegroundWindow(workbench);
        }
    }
}
