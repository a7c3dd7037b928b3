using System.Drawing.Drawing2D;

namespace DesktopRain;

/// <summary>
/// Paints the tray menu and its submenus in a MenuTheme: the strip, the hover, the glyphs, the
/// levers, the values and the ticks. The header card and the weather bar paint themselves and only
/// read <see cref="Theme"/> from here.
/// </summary>
internal sealed class MenuRenderer(MenuTheme theme) : ToolStripRenderer
{
    const TextFormatFlags ValueFlags = TextFormatFlags.Right | TextFormatFlags.VerticalCenter |
                                       TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding;

    /// <summary>Swapped by the menu on every opening, so the next paint follows the system.</summary>
    public MenuTheme Theme { get; set; } = theme;

    /// <summary>
    /// Pixel sizes are written for 96 DPI and scaled by the owner's DPI, as the header and the
    /// weather bar do.
    /// </summary>
    static float Scale(ToolStripItem item) => (item.Owner?.DeviceDpi ?? 96) / 96f;

    /// <summary>
    /// Hover is drawn only on rows that can act, and stays on a row while its submenu is open.
    /// </summary>
    static bool Highlighted(ToolStripItem item) => item.Enabled && (item.Selected || item.Pressed);

    /// <summary>The colour for a row's text, glyph, tick or arrow, given what it is normally.</summary>
    Color Ink(ToolStripItem item, Color normal)
    {
        if (!item.Enabled) return Theme.DisabledText;
        // An opaque hover (the high-contrast palette's highlight) hides the strip beneath it, so
        // the row switches to the ink made for the accent, as Windows does for a highlighted row.
        return Highlighted(item) && Theme.Hover.A == 255 ? Theme.OnAccent : normal;
    }

    protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
    {
        var graphics = e.Graphics;
        var bounds = new Rectangle(Point.Empty, e.ToolStrip.Size);
        // The brush rectangle is one pixel taller on each side so the gradient's end colour does
        // not wrap onto the top row.
        var brushRect = new Rectangle(0, -1, bounds.Width, bounds.Height + 2);
        using (var fill = new LinearGradientBrush(brushRect, Theme.Background, Theme.BackgroundBottom, LinearGradientMode.Vertical))
            graphics.FillRectangle(fill, bounds);

        // A soft light spreads down from the top edge. High contrast's glow is transparent, so
        // nothing is drawn there.
        if (Theme.Glow.A == 0) return;
        float s = e.ToolStrip.DeviceDpi / 96f;
        using var shape = new GraphicsPath();
        shape.AddEllipse(new RectangleF(-bounds.Width * 0.25f, -90 * s, bounds.Width * 1.5f, 180 * s));
        using var glow = new PathGradientBrush(shape)
        {
            CenterColor    = Theme.Glow,
            SurroundColors = [Color.FromArgb(0, Theme.Glow)],
        };
        graphics.FillPath(glow, shape);
    }

    protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
    {
        // Where Windows rounds the popup it also draws the border, in the colour MenuChrome hands
        // it; elsewhere the square edge is drawn here.
        if (MenuChrome.RoundedCorners) return;
        using var pen = new Pen(Theme.Border);
        e.Graphics.DrawRectangle(pen, 0, 0, e.ToolStrip.Width - 1, e.ToolStrip.Height - 1);
    }

    protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
    {
        var item = e.Item;
        if (!Highlighted(item)) return;
        float s = Scale(item);
        var graphics = e.Graphics;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // The hover is a rounded card inset 4 pixels from the sides, so rows read as separate
        // pills rather than a full-width bar.
        var card = new RectangleF(4 * s, 1 * s, item.Width - 8 * s, item.Height - 2 * s);
        GlassPaint.Fill(graphics, Theme.Hover, card, 5 * s);
        GlassPaint.Outline(graphics, Theme.HoverEdge, card, 5 * s, Math.Max(1f, s));
    }

    protected override void OnRenderItemImage(ToolStripItemImageRenderEventArgs e)
    {
        // A glyph item carries only a blank image to open the picture column; its glyph is drawn
        // in that image's place.
        if (e.Item is not GlyphMenuItem item)
        {
            base.OnRenderItemImage(e);
            return;
        }
        MenuIcons.Draw(e.Graphics, item.Glyph, Level(e.ImageRectangle, item), Ink(item, Theme.Text));
    }

    protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e)
    {
        // The tick of a chosen row takes the picture column, square, in the accent colour.
        var r = e.ImageRectangle;
        int side = Math.Min(r.Width, r.Height);
        var square = new Rectangle(r.X + (r.Width - side) / 2, r.Y, side, side);
        MenuIcons.DrawCheck(e.Graphics, Level(square, e.Item), Ink(e.Item, Theme.Accent));
    }

    /// <summary>
    /// The same rectangle centred on the row's height. Mono pins the picture, the tick and the
    /// arrow to the row's top; centring them here keeps them level with the text on either
    /// framework.
    /// </summary>
    static RectangleF Level(Rectangle r, ToolStripItem item) => new(r.X, (item.Height - r.Height) / 2f, r.Width, r.Height);

    protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
    {
        var item = e.Item;
        TextRenderer.DrawText(e.Graphics, e.Text, e.TextFont, e.TextRectangle, Ink(item, Theme.Text), e.TextFormat);
        // A lever's shortcut slot, its run of blanks, passes through here too; only the item's own
        // text brings the lever or the value along, so each is drawn once.
        if (e.Text != item.Text) return;

        float s = Scale(item);
        // Levers and values end on one column, 20 pixels in from the right, which leaves room for
        // a submenu's arrow.
        int right = item.ContentRectangle.Right - (int)(20 * s);
        if (item is SwitchMenuItem lever)
            DrawLever(e.Graphics, lever, right, s);
        else if (item is GlyphMenuItem { Value.Length: > 0 } choice)
            TextRenderer.DrawText(e.Graphics, choice.Value, e.TextFont, new Rectangle(0, 0, right, item.Height),
                                  Ink(item, Theme.SecondaryText), ValueFlags);
    }

    /// <summary>
    /// A small pill whose right edge sits at <c>right</c>: accent-filled with the knob to the
    /// right when on, outlined with a smaller knob to the left when off.
    /// </summary>
    void DrawLever(Graphics graphics, SwitchMenuItem lever, int right, float s)
    {
        // At 30 by 16 scaled pixels the pill fits the 36 pixels the menu reserves at the least.
        float w = 30 * s, h = 16 * s, radius = h / 2;
        var track = new RectangleF(right - w, (lever.Height - h) / 2f, w, h);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        if (lever.IsOn)
            GlassPaint.Fill(graphics, Theme.Accent, track, radius);
        else
            GlassPaint.Outline(graphics, Theme.SwitchOutline, track, radius, Math.Max(1f, s));

        // The knob's centre sits half the pill's height in from the end it rests at, so it lies
        // inside the rounded end.
        float knob = (lever.IsOn ? 10 : 8) * s;
        float cx = lever.IsOn ? track.Right - radius : track.X + radius;
        using var brush = new SolidBrush(lever.IsOn ? Theme.OnAccent : Theme.SwitchOutline);
        graphics.FillEllipse(brush, cx - knob / 2, track.Y + (h - knob) / 2, knob, knob);
    }

    protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
    {
        float s = Scale(e.Item);
        int y = e.Item.Height / 2;
        // The rule stops 12 pixels short of each side, in line with the hover cards' insets plus
        // a little air.
        using var pen = new Pen(Theme.Separator, Math.Max(1f, s));
        e.Graphics.DrawLine(pen, 12 * s, y, e.Item.Width - 12 * s, y);
    }

    protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e)
    {
        // The frameworks hand over a system colour (Mono plain black), which would vanish on the
        // dark palette, and Mono pins the arrow near the row's top.
        e.ArrowColor = Ink(e.Item, Theme.SecondaryText);
        e.ArrowRectangle = Rectangle.Round(Level(e.ArrowRectangle, e.Item));
        base.OnRenderArrow(e);
    }
}
