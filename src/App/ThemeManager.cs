/*
 * Resolves a theme preference to dark or light and writes a fixed set of brushes into the
 * application resources, which the getters read back by key. Only Apply changes them, so brushes
 * read before a theme change keep the old colors.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace FloatingBrowser.Windows.App
{
    internal static class ThemeManager
    {
        internal static readonly FontFamily UiFont = new FontFamily("Microsoft YaHei UI");
        /// <summary>
        /// Starts as true, so IsDark reads dark until Apply runs.
        /// </summary>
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
            // Dark when the preference is Dark in any letter case, or when it is System with high
            // contrast off and AppsUseLightTheme reads 0. A missing key, a non-integer value,
            // Light or any other preference gives light. An absent value under an existing key
            // returns the default 0 and so gives dark.
            var dark = string.Equals(preference, "Dark", StringComparison.OrdinalIgnoreCase)
                || (string.Equals(preference, "System", StringComparison.OrdinalIgnoreCase)
                    && !SystemParameters.HighContrast
                    && (Microsoft.Win32.Registry.GetValue(
                        @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize",
                        "AppsUseLightTheme",
                        0) is int light && light == 0));
            IsDark = dark;
            var resources = CurrentResources();

            Set(resources, "AppBackground", dark ? "#081812" : "#F5F7F4");
            Set(resources, "AppSurface", dark ? "#10231B" : "#FFFFFF");
            Set(resources, "AppSurfaceRaised", dark ? "#1B3027" : "#EAF0EC");
            Set(resources, "AppBorder", dark ? "#3F6254" : "#B8CCC2");
            Set(resources, "AppText", dark ? "#F3F7F5" : "#17211C");
            Set(resources, "AppMuted", dark ? "#A1B0A9" : "#607068");
            Set(resources, "AppAccent", "#6EE0B6");
            Set(resources, "AppAccentText", "#072219");
            Set(resources, "AppDanger", "#FF6F76");
        }

        /// <summary>
        /// Without a running Application the brushes go into a throwaway dictionary, so Apply sets
        /// IsDark but leaves no colors.
        /// </summary>
        private static ResourceDictionary CurrentResources() => Application.Current == null
            ? new ResourceDictionary()
            : Application.Current.Resources;

        private static void Set(ResourceDictionary resources, string name, string hex)
        {
            resources[name] = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        }

        /// <summary>
        /// A missing key or a non-brush value yields a transparent brush instead of null, so
        /// callers can assign the result directly.
        /// </summary>
        private static Brush Brush(string name) => Application.Current?.Resources[name] as Brush ?? System.Windows.Media.Brushes.Transparent;
    }
}
