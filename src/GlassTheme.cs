/*
 * Defines the set of colours used to paint a translucent glass-style interface, with one fixed
 * dark palette, one fixed light palette, and a third palette built from the current system
 * colours. FromSystem picks the palette: it uses the system-colour palette when high contrast is
 * on, and otherwise chooses light or dark by comparing MenuTheme.FromSystem() with
 * MenuTheme.Light.
 */
#nullable disable

using System;
using System.Drawing;
using System.Windows.Forms;

namespace DesktopRain;

/// <summary>
/// Every member is a positional parameter, so the fixed palettes and HighContrast must pass their
/// values in exactly this order. Glows may be empty, as it is in HighContrast.
/// </summary>
internal sealed record GlassTheme(
    bool Dark,
    Color SkyTop,
    Color SkyBottom,
    Color[] Glows,
    Color Streak,
    Color Card,
    Color Sheen,
    Color EdgeTop,
    Color EdgeBottom,
    Color Shadow,
    Color Hairline,
    Color Tint,
    Color Text,
    Color SecondaryText,
    Color DisabledText,
    Color Warning,
    Color Good,
    Color Accent,
    Color AccentHot,
    Color OnAccent,
    Color Control,
    Color ControlHover,
    Color ControlPressed,
    Color ControlEdge,
    Color Field,
    Color FieldEdge,
    Color Rail,
    Color Knob)
{
    /// <summary>
    /// Four-argument FromArgb values take alpha first and act as translucent overlays, mostly white
    /// at low alpha over the dark sky. Three-argument values are fully opaque.
    /// </summary>
    public static readonly GlassTheme DarkGlass = new(
        true,
        Color.FromArgb(19, 31, 52), Color.FromArgb(9, 14, 25),
        [Color.FromArgb(120, 58, 138, 235), Color.FromArgb(80, 28, 176, 196), Color.FromArgb(76, 128, 92, 232)],
        Color.FromArgb(16, 200, 225, 255),
        Color.FromArgb(18, 255, 255, 255), Color.FromArgb(24, 255, 255, 255),
        Color.FromArgb(78, 255, 255, 255), Color.FromArgb(14, 255, 255, 255),
        Color.FromArgb(70, 0, 0, 0), Color.FromArgb(24, 255, 255, 255),
        Color.FromArgb(34, 98, 182, 255),
        Color.FromArgb(238, 244, 252), Color.FromArgb(160, 175, 196), Color.FromArgb(98, 110, 128),
        Color.FromArgb(246, 186, 96), Color.FromArgb(112, 216, 152),
        Color.FromArgb(98, 182, 255), Color.FromArgb(140, 204, 255), Color.FromArgb(6, 22, 40),
        Color.FromArgb(22, 255, 255, 255), Color.FromArgb(38, 255, 255, 255), Color.FromArgb(14, 255, 255, 255),
        Color.FromArgb(42, 255, 255, 255), Color.FromArgb(22, 32, 50),
        Color.FromArgb(50, 255, 255, 255), Color.FromArgb(64, 255, 255, 255),
        Color.FromArgb(232, 240, 250));

    /// <summary>
    /// Edge, shadow, hairline and rail overlays use a low-alpha dark blue rather than black, and
    /// cards use mostly opaque white.
    /// </summary>
    public static readonly GlassTheme LightGlass = new(
        false,
        Color.FromArgb(212, 230, 251), Color.FromArgb(241, 246, 253),
        [Color.FromArgb(110, 112, 176, 255), Color.FromArgb(92, 120, 222, 206), Color.FromArgb(82, 186, 160, 255)],
        Color.FromArgb(22, 40, 90, 150),
        Color.FromArgb(140, 255, 255, 255), Color.FromArgb(150, 255, 255, 255),
        Color.FromArgb(255, 255, 255, 255), Color.FromArgb(30, 20, 50, 90),
        Color.FromArgb(34, 30, 60, 110), Color.FromArgb(22, 20, 50, 90),
        Color.FromArgb(30, 14, 102, 212),
        Color.FromArgb(20, 28, 40), Color.FromArgb(82, 96, 116), Color.FromArgb(156, 166, 180),
        Color.FromArgb(170, 92, 0), Color.FromArgb(18, 132, 76),
        Color.FromArgb(14, 102, 212), Color.FromArgb(30, 122, 234), Color.FromArgb(255, 255, 255),
        Color.FromArgb(170, 255, 255, 255), Color.FromArgb(245, 255, 255, 255), Color.FromArgb(200, 232, 240, 250),
        Color.FromArgb(44, 20, 50, 90), Color.FromArgb(255, 255, 255),
        Color.FromArgb(56, 20, 50, 90), Color.FromArgb(56, 20, 50, 90),
        Color.FromArgb(255, 255, 255));

    /// <summary>
    /// Builds a new instance on each call, so it reflects the system colours at that moment. The
    /// empty Glows and the transparent Streak, Sheen, Shadow and Tint turn off the decorative
    /// layers. Dark is true when the window colour's brightness is below 0.5; for example, a black
    /// window has brightness 0 and gives true.
    /// </summary>
    public static GlassTheme HighContrast()
    {
        Color window = SystemColors.Window;
        Color windowText = SystemColors.WindowText;
        Color highlight = SystemColors.Highlight;
        return new GlassTheme(
            window.GetBrightness() < 0.5f,
            window, window, Array.Empty<Color>(), Color.Transparent, window, Color.Transparent,
            windowText, windowText, Color.Transparent,
            SystemColors.GrayText, Color.Transparent,
            windowText, windowText, SystemColors.GrayText,
            windowText, windowText,
            highlight, highlight, SystemColors.HighlightText,
            window, SystemColors.Control, SystemColors.Control,
            windowText, window, windowText,
            SystemColors.GrayText,
            window);
    }

    public static GlassTheme FromSystem()
    {
        // Checked first so high contrast overrides the light or dark choice.
        if (SystemInformation.HighContrast)
            return HighContrast();
        // Any MenuTheme value other than Light gives the dark palette.
        return MenuTheme.FromSystem() == MenuTheme.Light ? LightGlass : DarkGlass;
    }
}
