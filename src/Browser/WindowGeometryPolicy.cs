/*
 * Picks the display that overlaps a window the most, scaling the window bounds by their DPI
 * factors before intersecting them with each display rectangle.
 */
using System;
using FloatingBrowser.Windows.Data;

namespace FloatingBrowser.Windows.Browser
{
    internal static class WindowGeometryPolicy
    {
        internal static int FindDisplay(WindowBounds bounds, WindowBounds[] displays)
        {
            var best = -1;
            var bestOverlap = 0d;
            for (var index = 0; index < displays.Length; index++)
            {
                var display = displays[index];
                var left = Math.Max(bounds.Left * bounds.DpiScaleX, display.Left);
                var top = Math.Max(bounds.Top * bounds.DpiScaleY, display.Top);
                var right = Math.Min((bounds.Left + bounds.Width) * bounds.DpiScaleX, display.Left + display.Width);
                var bottom = Math.Min((bounds.Top + bounds.Height) * bounds.DpiScaleY, display.Top + display.Height);
                // Example: a window at 0,0 of size 100x100 at scale 1.5 spans 0..150, and a
                // display at 100,0 of size 200x200 overlaps it by 50x150 = 7500. On a tie the
                // earlier index is kept, and -1 is returned when nothing overlaps.
                var overlap = Math.Max(0, right - left) * Math.Max(0, bottom - top);
                if (overlap > bestOverlap)
                {
                    best = index;
                    bestOverlap = overlap;
                }
            }
            return best;
        }
    }
}
