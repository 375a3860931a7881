using System.Windows;
using System.Windows.Media;

namespace FloatingBrowser.Windows.App;

internal static class TaskbarAppearance
{
    internal const string Brand = "Brand";
    internal const string Pin = "Pin";
    internal const string Hidden = "Hidden";

    internal static bool IsSupported(string? value) =>
        value == Brand || value == Pin || value == Hidden;

    internal static void Apply(Window window, string? value)
    {
        // Unknown or null values fall back to Brand, which shows the window in the taskbar with no
        // custom icon.
        var appearance = IsSupported(value) ? value! : Brand;
        window.ShowInTaskbar = appearance != Hidden;
        window.Icon = appearance == Pin ? PinImage() : null;
    }

    private static ImageSource PinImage()
    {
        var drawing = new GeometryDrawing {
            Brush = ThemeManager.Accent,
            Geometry = Geometry.Parse("M9,3 L15,3 L14,9 L18,13 L13,13 L12,21 L11,13 L6,13 L10,9 Z")
        };
        // Frozen so the image can be shared and used from other threads.
        drawing.Freeze();
        var image = new DrawingImage(drawing);
        image.Freeze();
        return image;
    }
}
