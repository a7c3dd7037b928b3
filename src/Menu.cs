using System.Drawing.Drawing2D;
using System.Reflection;
using Microsoft.Win32;

namespace DesktopRain;

/// <summary>
/// The menu's whole palette. The code asks for its colors by name, and a theme hands back what they
/// mean in that light.
/// </summary>
sealed record MenuTheme(
    Color Background, Color BackgroundBottom, Color Glow,
    Color Hover, Color HoverEdge, Color Card, Color CardEdge,
    Color Text, Color SecondaryText, Color DisabledText,
    Color Separator, Color Border,
    Color Accent, Color OnAccent, Color SwitchOutline)
{
    public static readonly MenuTheme Dark = new(
        Background       : Color.FromArgb( 38,  43,  56),
        BackgroundBottom : Color.FromArgb( 27,  30,  40),
        Glow             : Color.FromArgb( 70,  70, 150, 255),
        Hover            : Color.FromArgb( 30, 255, 255, 255),
        HoverEdge        : Color.FromArgb( 34, 255, 255, 255),
        Card             : Color.FromArgb( 40,  98, 182, 255),
        CardEdge         : Color.FromArgb( 60, 255, 255, 255),
        Text             : Color.FromArgb(255, 255, 255, 255),
        SecondaryText    : Color.FromArgb(172, 182, 198),
        DisabledText     : Color.FromArgb(108, 116, 130),
        Separator        : Color.FromArgb( 26, 255, 255, 255),
        Border           : Color.FromArgb( 78,  86, 102),
        Accent           : Color.FromArgb( 98, 182, 255),
        OnAccent         : Color.FromArgb(  6,  22,  40),
        SwitchOutline    : Color.FromArgb(172, 182, 198));

    public static readonly MenuTheme Light = new(
        Background       : Color.FromArgb(252, 253, 255),
        BackgroundBottom : Color.FromArgb(236, 243, 252),
        Glow             : Color.FromArgb( 60,  60, 150, 255),
        Hover            : Color.FromArgb( 22,  14, 102, 212),
        HoverEdge        : Color.FromArgb( 36,  14, 102, 212),
        Card             : Color.FromArgb( 34,  14, 102, 212),
        CardEdge         : Color.FromArgb(255, 255, 255, 255),
        Text             : Color.FromArgb( 22,  28,  38),
        SecondaryText    : Color.FromArgb( 88, 100, 118),
        DisabledText     : Color.FromArgb(160, 166, 178),
        Separator        : Color.FromArgb( 26,  20,  50,  90),
        Border           : Color.FromArgb(204, 212, 224),
        Accent           : Color.FromArgb( 14, 102, 212),
        OnAccent         : Color.FromArgb(255, 255, 255),
        SwitchOutline    : Color.FromArgb(100, 112, 130));

    /// <summary>
    /// Built fresh on each call so it picks up the system colours in force at that moment.
    /// </summary>
    public static MenuTheme HighContrast() => new(
        Background       : SystemColors.Menu,
        BackgroundBottom : SystemColors.Menu,
        Glow             : Color.Transparent,
        Hover            : SystemColors.Highlight,
        HoverEdge        : SystemColors.Highlight,
        Card             : Color.Transparent,
        CardEdge         : SystemColors.MenuText,
        Text             : SystemColors.MenuText,
        SecondaryText    : SystemColors.MenuText,
        DisabledText     : SystemColors.GrayText,
        Separator        : SystemColors.GrayText,
        Border           : SystemColors.MenuText,
        Accent           : SystemColors.Highlight,
        OnAccent         : SystemColors.HighlightText,
        SwitchOutline    : SystemColors.MenuText);

    /// <summary>High contrast when it is on, otherwise the system's light-theme flag.</summary>
    public static MenuTheme FromSystem()
    {
        if (SystemInformation.HighContrast) return HighContrast();
        using var key = Registry.CurrentUser.OpenSubKey(
            @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
        // A missing key, a missing value or a non-integer value all fall through to the dark
        // palette.
        return key?.GetValue("SystemUsesLightTheme") is int light && light != 0 ? Light : Dark;
    }
}

/// <summary>
/// A ToolStripMenuItem that carries a glyph to be drawn in its picture column.
/// </summary>
class GlyphMenuItem : ToolStripMenuItem
{
    /// <summary>
    /// One shared blank image is passed to the base item so the item lays out an image column for
    /// the glyph.
    /// </summary>
    static readonly Bitmap Blank = new(16, 16);

    [System.ComponentModel.DesignerSerializationVisibility(
        System.ComponentModel.DesignerSerializationVisibility.Hidden)]
    public string Value { get; set; } = "";

    public GlyphMenuItem(string text, MenuGlyph glyph) : base(text, Blank)
    {
        Glyph = glyph;
    }

    [System.ComponentModel.DesignerSerializationVisibility(
        System.ComponentModel.DesignerSerializationVisibility.Hidden)]
    public MenuGlyph Glyph { get; set; }
}

/// <summary>
/// A menu item with an on/off state.
/// </summary>
sealed class SwitchMenuItem : GlyphMenuItem
{
    public SwitchMenuItem(string text, MenuGlyph glyph) : base(text, glyph) { }

    [System.ComponentModel.DesignerSerializationVisibility(
        System.ComponentModel.DesignerSerializationVisibility.Hidden)]
    public bool IsOn { get; set; }

    // Mono's item hides its popup on every mouse release, past the Closing that keeps the menu
    // open for a lever; the click has been handled before this.
    protected override void OnMouseUp(MouseEventArgs e)
    {
        if (Type.GetType("Mono.Runtime") is null) base.OnMouseUp(e);
        else KeptOpen.TakeKeyboard(Owner);
    }
}

/// <summary>
/// The Mono adaptation shared by the lever and the weather bar, whose clicks keep the menu open.
/// </summary>
static class KeptOpen
{
    // Mono lets go of the keyboard on an item click (ToolStrip.OnItemClicked, then the Dismiss that
    // raises Closing) even when Closing cancels the close, and without the keyboard neither Escape
    // nor a click elsewhere reaches the menu left open. Mono has no public way to take it back, so
    // the internal call its own Show makes is used; a Mono without that method changes nothing.
    static readonly MethodInfo? SetActiveToolStrip = typeof(ToolStripManager).GetMethod(
        "SetActiveToolStrip", BindingFlags.Static | BindingFlags.NonPublic);

    /// <summary>Hands the keyboard back to a menu that a click left open.</summary>
    public static void TakeKeyboard(ToolStrip? menu)
    {
        if (menu is { Visible: true }) SetActiveToolStrip?.Invoke(null, new object[] { menu, false });
    }
}

/// <summary>
/// The menu's title: the drop and the app's name, with the state it is in under them, on a card.
/// </summary>
sealed class MenuHeader : ToolStripMenuItem
{
    const string Title = "Desktop Rain";
    const TextFormatFlags Flags = TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding;

    // Rebuilt when the size or the pause state changes.
    Bitmap? _drop;
    bool _dropPaused;

    [System.ComponentModel.DesignerSerializationVisibility(
        System.ComponentModel.DesignerSerializationVisibility.Hidden)]
    public string Status { get; set; } = "";

    [System.ComponentModel.DesignerSerializationVisibility(
        System.ComponentModel.DesignerSerializationVisibility.Hidden)]
    public bool Paused { get; set; }

    /// <summary>
    /// Never selectable, so keyboard navigation skips the bar and the menu does not close or
    /// highlight it as one item.
    /// </summary>
    public override bool CanSelect => false;

    /// <summary>
    /// Pixel sizes are written for 96 DPI and scaled by the owner's DPI; with no owner yet they
    /// stay unscaled.
    /// </summary>
    float Scale => (Owner?.DeviceDpi ?? 96) / 96f;
    Font TitleFont() => new("Segoe UI Semibold", Font.Size * 1.2f, Font.Unit);

    public override Size GetPreferredSize(Size constrainingSize)
    {
        float s = Scale;
        using var titleFont = TitleFont();
        var title  = TextRenderer.MeasureText(Title,  titleFont, Size.Empty, TextFormatFlags.NoPadding).Width;
        var status = TextRenderer.MeasureText(Status, Font,      Size.Empty, TextFormatFlags.NoPadding).Width;
        // Leaves 68 scaled pixels for the drop and the gap before the text, plus 32 after; at 150%
        // DPI that is 102 + text + 48.
        int width  = (int)(68 * s) + Math.Max(title, status) + (int)(32 * s);

        var preferred = base.GetPreferredSize(constrainingSize);
        // The height is fixed at 66 scaled pixels whatever the font, so a larger font can overflow
        // the card rather than grow the row.
        return new Size(Math.Max(width, preferred.Width), (int)(66 * s));
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        // Falls back to the dark palette when the owner is not using a MenuRenderer.
        var theme = (Owner?.Renderer as MenuRenderer)?.Theme ?? MenuTheme.Dark;
        float s = Scale;
        var graphics = e.Graphics;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;

        var card = new RectangleF(6 * s, 4 * s, Width - 12 * s, Height - 8 * s);
        using (var shape = GlassPaint.Round(card, 10 * s))
        {
            // The card fades diagonally to a quarter of its own alpha; a transparent high-contrast
            // card stays transparent.
            using (var fill = new LinearGradientBrush(card, theme.Card,
                       Color.FromArgb(theme.Card.A / 4, theme.Card), LinearGradientMode.ForwardDiagonal)) graphics.FillPath(fill, shape);
            // The edge brush rectangle is one pixel taller on each side so the gradient's end
            // colour does not wrap onto the path's top and bottom rows.
            var edgeRect = new RectangleF(card.X, card.Y - 1, card.Width, card.Height + 2);
            using (var edge = new LinearGradientBrush(edgeRect, theme.CardEdge,
                       Color.FromArgb(theme.CardEdge.A / 6, theme.CardEdge), 90))
            using (var pen = new Pen(edge, Math.Max(1f, s))) graphics.DrawPath(pen, shape);
        }

        int drop = (int)(34 * s);
        // The cached drop is redrawn only when the scaled size or the pause state differs from the
        // one it was drawn for, so a DPI change or a pause toggle gets a fresh bitmap.
        if (_drop is null || _drop.Width != drop || _dropPaused != Paused)
        {
            // The old bitmap is disposed before being replaced, since each one holds a GDI handle.
            _drop?.Dispose();
            _drop = IconFactory.DrawDrop(drop, Paused);
            _dropPaused = Paused;
        }
        int x = (int)(18 * s);
        graphics.DrawImage(_drop, x, (Height - drop) / 2, drop, drop);

        using var titleFont = TitleFont();
        int titleH  = TextRenderer.MeasureText(Title,  titleFont, Size.Empty, Flags).Height;
        // The status height is measured on a fixed sample with an ascender and a descender, so it
        // does not change with the status text, even when that is empty.
        int statusH = TextRenderer.MeasureText("Ag",   Font,      Size.Empty, Flags).Height;
        int gap = (int)(2 * s);
        // Centres the title, the gap and the status line as one block; at 100% with heights 21 and
        // 15 in a 66 pixel row, top is (66 - 21 - 2 - 15) / 2 = 14.
        int top = (Height - titleH - gap - statusH) / 2;

        int left  = x + drop + (int)(12 * s);
        // The width of the text rectangles: what remains after the left offset and a 14 pixel
        // right margin, with the overflow cut by the ellipsis flag.
        int textWidth = Width - left - (int)(14 * s);
        TextRenderer.DrawText(graphics, Title,  titleFont, new Rectangle(left, top,             textWidth, titleH),  theme.Text,          Flags);
        TextRenderer.DrawText(graphics, Status, Font,      new Rectangle(left, top + titleH + gap, textWidth, statusH), theme.SecondaryText, Flags);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _drop?.Dispose();
        base.Dispose(disposing);
    }
}

/// <summary>
/// The precipitation types as bars you step through. The current one is accent-filled.
/// </summary>
sealed class WeatherBar : ToolStripMenuItem
{
    static readonly (Weather Value, MenuGlyph Glyph, string Label)[] Choices =
    {
        (Weather.Rain,  MenuGlyph.Rain,       "Rain"),
        (Weather.Snow,  MenuGlyph.Snowflake,  "Snow"),
        (Weather.Hail,  MenuGlyph.Hailstones, "Hail"),
        (Weather.Sleet, MenuGlyph.Sleet,      "Sleet"),
        (Weather.Clear, MenuGlyph.Sun,        "Clear"),
    };

    int _hover = -1;

    [System.ComponentModel.DesignerSerializationVisibility(
        System.ComponentModel.DesignerSerializationVisibility.Hidden)]
    public Weather Current { get; set; }

    public event Action<Weather>? Picked;

    public override bool CanSelect => false;
    float Scale => (Owner?.DeviceDpi ?? 96) / 96f;

    public override Size GetPreferredSize(Size constrainingSize)
    {
        float s = Scale;
        // Asks for 56 pixels per chip plus 16, so five chips want 296 at 100%; the chips then fill
        // whatever width the menu actually gives.
        return new Size(Math.Max((int)(Choices.Length * 56 * s + 16 * s),
                                 base.GetPreferredSize(constrainingSize).Width), (int)(58 * s));
    }

    RectangleF Chip(int i)
    {
        float s = Scale;
        const float OuterMargin = 9, ChipGap = 4;
        // Splits the width into equal chips after two 9 pixel outer margins and 4 pixel gaps; at
        // 100% and 296 wide with five chips, w = (296 - 18 - 16) / 5 = 52.4.
        float w = (Width - 2 * OuterMargin * s - ChipGap * s * (Choices.Length - 1)) / Choices.Length;
        return new RectangleF(OuterMargin * s + i * (w + ChipGap * s), 3 * s, w, Height - 8 * s);
    }

    int IndexAt(Point p)
    {
        // Returns -1 when the point falls in a margin or gap, which both the hover and the click
        // code treat as no chip. Mono hands an item its mouse in the strip's coordinates.
        if (Type.GetType("Mono.Runtime") is not null) p.Offset(-Bounds.X, -Bounds.Y);
        for (int i = 0; i < Choices.Length; i++) if (Chip(i).Contains(p)) return i;
        return -1;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var theme = (Owner?.Renderer as MenuRenderer)?.Theme ?? MenuTheme.Dark;
        float s = Scale;
        var graphics = e.Graphics;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        float radius = 9 * s;

        using var labelFont = new Font(Font.FontFamily, Font.Size * 0.9f, Font.Unit);
        for (int i = 0; i < Choices.Length; i++)
        {
            var r = Chip(i);
            bool current = Choices[i].Value == Current;

            if (current)
            {
                GlassPaint.Fill(graphics, theme.Accent, r, radius);
                using var shape = GlassPaint.Round(r, radius);
                // As with the header edge, the sheen's brush rectangle is padded by a pixel so the
                // fade starts and ends outside the chip.
                var sheen = new RectangleF(r.X, r.Y - 1, r.Width, r.Height + 2);
                using var glint = new LinearGradientBrush(sheen, Color.FromArgb(70, 255, 255, 255),
                                                          Color.FromArgb(0, 255, 255, 255), 90);
                graphics.FillPath(glint, shape);
            }
            else
            {
                // Chips that are neither current nor hovered use the hover colour at half its
                // alpha so they still read as buttons.
                GlassPaint.Fill(graphics, i == _hover ? theme.Hover
                                                      : Color.FromArgb(theme.Hover.A / 2, theme.Hover), r, radius);
                GlassPaint.Outline(graphics, theme.HoverEdge, r, radius, Math.Max(1f, s));
            }

            var ink = current ? theme.OnAccent : theme.Text;
            float icon = 18 * s;
            MenuIcons.Draw(graphics, Choices[i].Glyph,
                           new RectangleF(r.X + (r.Width - icon) / 2, r.Y + 6 * s, icon, icon), ink);

            // The label takes the space under the icon, from 6 + 18 + 2 scaled pixels down to 3
            // pixels above the chip's bottom.
            var labelRect = Rectangle.Round(new RectangleF(r.X, r.Y + 6 * s + icon + 2 * s,
                                                      r.Width, r.Bottom - (r.Y + 6 * s + icon + 2 * s) - 3 * s));
            TextRenderer.DrawText(graphics, Choices[i].Label, labelFont, labelRect,
                current ? theme.OnAccent : theme.SecondaryText,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter |
                TextFormatFlags.NoPadding | TextFormatFlags.SingleLine);
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        int i = IndexAt(e.Location);
        // Only repaints and changes the tooltip when the pointer moves to another chip, not on
        // every mouse move.
        if (i != _hover)
        {
            _hover = i;
            ToolTipText = i >= 0 ? Choices[i].Label : "";
            Invalidate();
        }
        base.OnMouseMove(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        _hover = -1;
        Invalidate();
        base.OnMouseLeave(e);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        int i = IndexAt(e.Location);
        // Only a left release over a chip picks it; Current is set and the bar repainted before
        // Picked fires, so handlers see the new value.
        if (e.Button == MouseButtons.Left && i >= 0)
        {
            Current = Choices[i].Value;
            Invalidate();
            Picked?.Invoke(Current);
        }
        if (Type.GetType("Mono.Runtime") is null) base.OnMouseUp(e);   // Mono's would hide the menu
        else KeptOpen.TakeKeyboard(Owner);
    }
}
