/*
 * The native steps LayeredWindowOpacityController takes, behind an interface so its branches can
 * be followed without a window. NativeLayeredWindowOps is the one the program uses.
 */
using System;
using System.Runtime.InteropServices;
using FloatingBrowser.Windows.App;

namespace FloatingBrowser.Windows.Browser
{
    internal interface ILayeredWindowOps
    {
        long GetExStyle(IntPtr handle);
        void SetExStyle(IntPtr handle, long style, out int win32Error);
        bool SetAlpha(IntPtr handle, byte alpha, out int win32Error);
        void RefreshFrame(IntPtr handle);
    }

    internal sealed class NativeLayeredWindowOps : ILayeredWindowOps
    {
        public long GetExStyle(IntPtr handle) => NativeMethods.GetWindowLongPtr(handle, NativeMethods.GwlExStyle);

        public void SetExStyle(IntPtr handle, long style, out int win32Error)
        {
            // SetWindowLongPtr returns 0 both for an error and for a previous value of 0, so the
            // last error is cleared first.
            NativeMethods.SetLastError(0);
            NativeMethods.SetWindowLongPtr(handle, NativeMethods.GwlExStyle, style);
            win32Error = Marshal.GetLastWin32Error();
        }

        public bool SetAlpha(IntPtr handle, byte alpha, out int win32Error)
        {
            var ok = NativeMethods.SetLayeredWindowAttributes(handle, 0, alpha, NativeMethods.LwaAlpha);
            win32Error = ok ? 0 : Marshal.GetLastWin32Error();
            return ok;
        }

        /// <summary>A style change shows only after the frame is recalculated and repainted.</summary>
        public void RefreshFrame(IntPtr handle)
        {
            NativeMethods.SetWindowPos(handle, IntPtr.Zero, 0, 0, 0, 0, NativeMethods.SwpNoMove | NativeMethods.SwpNoSize | NativeMethods.SwpNoZOrder | NativeMethods.SwpNoActivate | NativeMethods.SwpFrameChanged);
            NativeMethods.RedrawWindow(handle, IntPtr.Zero, IntPtr.Zero, NativeMethods.RdwInvalidate | NativeMethods.RdwErase | NativeMethods.RdwFrame | NativeMethods.RdwAllChildren);
        }
    }
}
