namespace DesktopRain;

/// <summary>
/// Named objects shared between the two apps. The control panel and the running copy only
/// find each other through the same names. Where we're installed is kept out of these names
/// on purpose: the running copy would otherwise be a different program to the control
/// panel after an update moved it, and the two would run side by side.
///
/// DESKTOP_RAIN_DATA splits all of this off into a setup of its own.
/// </summary>
static class AppEvents
{
    /// <summary>
    /// An unset or empty variable leaves the names bare. Otherwise the value is lowercased before
    /// hashing, so paths that differ only in case share one set of names. 12 hex characters keep 6
    /// of the hash's 32 bytes.
    /// </summary>
    static readonly string Tag =
        Environment.GetEnvironmentVariable("DESKTOP_RAIN_DATA") is { Length: > 0 } data
            ? "." + Convert.ToHexString(
                System.Security.Cryptography.SHA256.HashData(
                    System.Text.Encoding.UTF8.GetBytes(data.ToLowerInvariant())))[..12]
            : "";

    /// <summary>Signalled by the control panel and the screensaver trigger to bring the rain up.</summary>
    public static readonly string Show = "Local\\DesktopRain.Show" + Tag;

    /// <summary>Signalled to tell a running copy to open its window.</summary>
    public static readonly string Settings = "Local\\DesktopRain.Settings" + Tag;

    /// <summary>Signalled by the control panel to shut the running copy down.</summary>
    public static readonly string Exit = "Local\\DesktopRain.Exit" + Tag;

    /// <summary>Held by the running copy, so a second one knows it's already there.</summary>
    public static readonly string SingleInstance = "Local\\DesktopRain.SingleInstance" + Tag;
}
