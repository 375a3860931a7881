/*
 * Applies one of three taskbar presentations to a window, treating unknown values as Brand. Hidden
 * removes the taskbar button, Pin draws a vector icon in the accent brush, and the other values
 * clear the window icon.
 */
using System.Windows;
using System.Windows.Media;

namespace FloatingBrowser.Windows.App
{
    internal static class TaskbarAppearance
    {
        internal const string Brand = "Brand";
        internal const string Pin = "Pin";
        internal const string Hidden = "Hidden";

        internal static bool IsSupported(string? value) => value == Brand || value == Pin || value == Hidden;

        internal static void Apply(Window window, string? value)
        {
            var normalized = IsSupported(value) ? value! : Brand;
            window.ShowInTaskbar = normalized != Hidden;
            window.Icon = normalized == Pin ? PinImage() : null;
        }

        private static ImageSource PinImage()
        {
            var drawing = new GeometryDrawing
            {
                Brush = ThemeManager.Accent,
                Geometry = Geometry.Parse("M9,3 L15,3 L14,9 L18,13 L13,13 L12,21 L11,13 L6,13 L10,9 Z")
            };
            // Freezing makes the drawing immutable and holds the accent brush from the time of the
            // call, so a later theme change does not recolor an icon that is already set.
            drawing.Freeze();
            var image = new DrawingImage(drawing);
            image.Freeze();
            return image;
        }
    }
}
