namespace FloatingBrowser.Windows.App;

internal static class AppPaths
{
    /// <summary>
    /// Shared with the credential namespace; changing it moves every stored file to a new folder.
    /// </summary>
    private const string ProductDirectory = "com.allanor.floatingbrowser";
    internal const string CredentialNamespace = "com.allanor.floatingbrowser";
    /// <summary>
    /// Per-user local folder holding settings, WebView2 profile, licence store, clock file and log.
    /// </summary>
    internal static readonly string Root = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        ProductDirectory.Replace('/', Path.DirectorySeparatorChar));
    internal static readonly string AppData = Path.Combine(Root, "app-data-v3.json");
    internal static readonly string LegacyAppData = Path.Combine(Root, "app-data.json");
    /// <summary>
    /// Older files lived under the roaming folder, kept here so they can still be found.
    /// </summary>
    internal static readonly string RoamingLegacyAppData = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        ProductDirectory.Replace('/', Path.DirectorySeparatorChar),
        "app-data.json");
    internal static readonly string WebViewData = Path.Combine(Root, "WebView2");
    internal static readonly string SecureLicenseStore = Path.Combine(Root, "secure-license-store-v1.bin");
    internal static readonly string TrustedClock = Path.Combine(Root, "trusted-clock-v1.json");
    internal static readonly string LegacyTrustedClock = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        ProductDirectory.Replace('/', Path.DirectorySeparatorChar),
        "trusted-clock-v1.json");
    internal static readonly string Log = Path.Combine(Root, "floating-browser.log");
    internal static void EnsureRoot() => Directory.CreateDirectory(Root);
}
