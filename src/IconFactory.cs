using System.Drawing.Drawing2D;

namespace DesktopRain;

/// <summary>
/// Draws the tray icon: a little water drop, blue while running, grey while paused.
/// </summary>
static class IconFactory
{
    public static Icon CreateIcon(bool paused)
    {
        // This follows the system's small icon size, which grows with display scaling.
        var size = SystemInformation.SmallIconSize.Width;
        using var bitmap = DrawDrop(size, paused);
        var handle = bitmap.GetHicon();
        try
        {
            using var borrowed = Icon.FromHandle(handle);
            return (Icon)borrowed.Clone(); // the clone owns its copy, so the handle can be released
        }
        finally
        {
            // GetHicon makes an unmanaged icon handle that nothing else frees, so it's destroyed
            // here once the clone holds its own copy.
            Native.DestroyIcon(handle);
        }
    }

    public static Bitmap DrawDrop(int size, bool paused)
    {
        var bitmap = new Bitmap(size, size, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using var g = Graphics.FromImage(bitmap);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(Color.Transparent);

        float s = size, cx = s / 2f;
        float r = s * 0.34f;          // round body radius
        float bottom = s * 0.63f;     // where the round body meets the point
        float top = s * 0.04f;        // tip of the drop

        using var path = new GraphicsPath();
        // The right flank runs from the tip down to where the body starts. At size 16 that is r
        // 5.44, bottom 10.08 and top 0.64.
        path.AddBezier(cx, top, cx + r * 0.2f, top + s * 0.2f, cx + r, bottom - r * 0.8f, cx + r, bottom);
        // GDI+ sweeps this arc clockwise from the right edge, under the bottom and on to the left
        // edge. Its box spans bottom - r to bottom + r, so at size 16 it reaches y 15.52, just
        // inside the bitmap.
        path.AddArc(cx - r, bottom - r, 2 * r, 2 * r, 0, 180);
        // The left flank mirrors the right one and ends back at the tip, so the figure closes
        // without a gap.
        path.AddBezier(cx - r, bottom, cx - r, bottom - r * 0.8f, cx - r * 0.2f, top + s * 0.2f, cx, top);
        path.CloseFigure();

        var light = paused ? Color.FromArgb(205, 210, 216) : Color.FromArgb(150, 214, 255);
        var dark = paused ? Color.FromArgb(120, 126, 134) : Color.FromArgb(30, 112, 220);

        // An angle of 90 runs the gradient from top to bottom, so the drop is light at the tip and
        // dark at the base.
        using (var fill = new LinearGradientBrush(new RectangleF(0, top, s, s - top), light, dark, 90f))
            g.FillPath(fill, path);

        using (var outline = new Pen(paused ? Color.FromArgb(90, 95, 102) : Color.FromArgb(18, 78, 170),
                   Math.Max(1f, s / 28f)))
            g.DrawPath(outline, path);

        using (var shine = new SolidBrush(Color.FromArgb(paused ? 110 : 170, 255, 255, 255)))
            g.FillEllipse(shine, cx - r * 0.62f, bottom - r * 0.45f, r * 0.38f, r * 0.62f);  // little highlight

        return bitmap;
    }
}
