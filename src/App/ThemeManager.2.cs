using System.Windows;
using System.Windows.Media;

namespace FloatingBrowser.Windows.App;

internal static class ThemeManager
{
    internal static readonly FontFamily UiFont = new("Microsoft YaHei UI");
    internal static bool IsDark { get; private set; } = true;

    internal static Brush Background => Brush("AppBackground");
    internal static Brush Surface => Brush("AppSurface");
    internal static Brush SurfaceRaised => Brush("AppSurfaceRaised");
    internal static Brush Border => Brush("AppBorder");
    internal static Brush Text => Brush("AppText");
    internal static Brush Muted => Brush("AppMuted");
    internal static Brush Accent => Brush("AppAccent");
    internal static Brush AccentText => Brush("AppAccentText");
    internal static Brush Danger => Brush("AppDanger");

    internal static void Apply(string preference)
    {
        // "System" follows the Windows apps theme, where AppsUseLightTheme 0 means dark; high
        // contrast or a missing value gives light.
        var dark = string.Equals(preference, "Dark", StringComparison.OrdinalIgnoreCase)
            || (string.Equals(preference, "System", StringComparison.OrdinalIgnoreCase)
                && !SystemParameters.HighContrast
                && Microsoft.Win32.Registry.GetValue(
                    @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize",
                    "AppsUseLightTheme", 0) is int lightMode
                    && lightMode == 0);
        IsDark = dark;
        // Before an Application exists the brushes go into a throwaway dictionary, so only IsDark
        // takes effect.
        var resources = CurrentResources();
        Set(resources, "AppBackground", dark ? "#081812" : "#F5F7F4");
        Set(resources, "AppSurface", dark ? "#10231B" : "#FFFFFF");
        Set(resources, "AppSurfaceRaised", dark ? "#1B3027" : "#EAF0EC");
        Set(resources, "AppBorder", dark ? "#3F6254" : "#B8CCC2");
        Set(resources, "AppText", dark ? "#F3F7F5" : "#17211C");
        Set(resources, "AppMuted", dark ? "#A1B0A9" : "#607068");
        // Accent, accent text and danger colours stay the same in both themes.
        Set(resources, "AppAccent", "#6EE0B6");
        Set(resources, "AppAccentText", "#072219");
        Set(resources, "AppDanger", "#FF6F76");
    }

    private static ResourceDictionary CurrentResources()
        => System.Windows.Application.Current == null
            ? new ResourceDictionary()
            : System.Windows.Application.Current.Resources;
    private static void Set(ResourceDictionary resources, string name, string hex) => resources[name] = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
    /// <summary>
    /// Missing resources fall back to a transparent brush instead of throwing.
    /// </summary>
    private static Brush Brush(string name) => System.Windows.Application.Current?.Resources[name] as Brush ?? System.Windows.Media.Brushes.Transparent;
}
