using System.Runtime.InteropServices;

namespace DesktopRain;

/// <summary>
/// The popup's window frame: rounded corners and a border in the theme's colour where Windows
/// offers them (Windows 11), and nothing anywhere else, where the renderer's square edge stands.
/// </summary>
internal static class MenuChrome
{
    // Windows 11's window attributes for the corner shape and the border colour.
    const int DWMWA_WINDOW_CORNER_PREFERENCE = 33, DWMWA_BORDER_COLOR = 34;
    // The small rounding Windows 11 gives its own menus.
    const int DWMWCP_ROUNDSMALL = 3;

    [DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

    /// <summary>
    /// Whether Windows rounds windows and colours their border when asked: build 22000, the first
    /// of Windows 11, and later. Read once, since the system cannot change under a running
    /// program.
    /// </summary>
    public static bool RoundedCorners { get; } =
        Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version.Build >= 22000;

    /// <summary>
    /// Asks Windows to round the popup and edge it in the theme's border colour. Called on handle
    /// creation and on each opening, so a theme read at opening reaches the frame too.
    /// </summary>
    public static void Apply(ToolStripDropDown menu, MenuTheme theme)
    {
        // Before the handle exists there is no window to dress; HandleCreated calls back once
        // there is.
        if (!RoundedCorners || !menu.IsHandleCreated) return;
        int corner = DWMWCP_ROUNDSMALL;
        DwmSetWindowAttribute(menu.Handle, DWMWA_WINDOW_CORNER_PREFERENCE, ref corner, 4);
        int border = ColorTranslator.ToWin32(theme.Border);
        DwmSetWindowAttribute(menu.Handle, DWMWA_BORDER_COLOR, ref border, 4);
    }
}
