/*
 * Converts a user opacity into a value clamped to 0.1..1.0 and into the byte alpha used for
 * layered windows. Document mode always resolves to opaque.
 */
using System;
using FloatingBrowser.Windows.Data;

namespace FloatingBrowser.Windows.Browser
{
    internal static class WindowOpacityPolicy
    {
        internal const double MinOpacity = 0.1;
        internal const double MaxOpacity = 1.0;
        internal const byte MinAlpha = 26;
        internal const byte OpaqueAlpha = 255;

        internal static double Normalize(double opacity)
        {
            // NaN and infinities fall back to fully opaque rather than to either bound.
            if (double.IsNaN(opacity) || double.IsInfinity(opacity)) return 1.0;
            if (opacity <= MinOpacity) return MinOpacity;
            if (opacity >= MaxOpacity) return MaxOpacity;
            return opacity;
        }

        internal static byte ToAlphaByte(double opacity)
        {
            // Example: 0.5 * 255 = 127.5 rounds away from zero to 128, and the floor 0.1 gives
            // 25.5, which becomes 26 and equals MinAlpha, so the byte clamps only guard the edges.
            var scaled = (int)Math.Round(Normalize(opacity) * OpaqueAlpha, MidpointRounding.AwayFromZero);
            if (scaled < MinAlpha) return MinAlpha;
            if (scaled > OpaqueAlpha) return OpaqueAlpha;
            return (byte)scaled;
        }

        internal static bool RequiresLayeredStyle(byte alpha) => alpha < OpaqueAlpha;

        internal static double ResolveWindowOpacity(BrowserWindowMode mode, double sliderPercent)
        {
            if (mode == BrowserWindowMode.Document) return MaxOpacity;
            return Normalize(sliderPercent / 100d);
        }
    }
}
