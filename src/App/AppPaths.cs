/*
 * Collects the per-user file locations: current data, the license store, the trusted clock,
 * WebView2 data and the log all sit under one local application-data folder. Two legacy entries
 * point into roaming application data instead.
 */
using System;
using System.IO;

namespace FloatingBrowser.Windows.App
{
    internal static class AppPaths
    {
        private const string ProductDirectory = "com.allanor.floatingbrowser";

        /// <summary>
        /// The Replace turns any '/' in the folder name into the platform separator, so a name with
        /// slashes becomes nested folders.
        /// </summary>
        internal static readonly string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), ProductDirectory.Replace('/', Path.DirectorySeparatorChar));
        internal static readonly string AppData = Path.Combine(Root, "app-data-v3.json");
        internal static readonly string LegacyAppData = Path.Combine(Root, "app-data.json");
        internal static readonly string RoamingLegacyAppData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ProductDirectory.Replace('/', Path.DirectorySeparatorChar), "app-data.json");
        internal static readonly string WebViewData = Path.Combine(Root, "WebView2");
        internal const string CredentialNamespace = "com.allanor.floatingbrowser";
        internal static readonly string SecureLicenseStore = Path.Combine(Root, "secure-license-store-v1.bin");
        internal static readonly string TrustedClock = Path.Combine(Root, "trusted-clock-v1.json");
        internal static readonly string LegacyTrustedClock = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ProductDirectory.Replace('/', Path.DirectorySeparatorChar), "trusted-clock-v1.json");
        internal static readonly string Log = Path.Combine(Root, "floating-browser.log");

        /// <summary>
        /// CreateDirectory does nothing when the folder already exists, which is why it can run
        /// before every log append.
        /// </summary>
        internal static void EnsureRoot() => Directory.CreateDirectory(Root);
    }
}
