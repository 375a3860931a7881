/*
 * Hit-tests a point against a toolbar area using half-open ranges: 0 is included, while width and
 * height are excluded.
 */
namespace FloatingBrowser.Windows.Browser
{
    internal static class ToolbarHoverPolicy
    {
        internal const double CollapsedHeight = 24;

        internal static bool Contains(double x, double y, double width, double height)
        {
            return x >= 0 && x < width && y >= 0 && y < height;
        }
    }
}
