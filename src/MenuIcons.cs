/*
 * Draws small line icons and a check mark with GDI+ into a caller-given rectangle. Each drawing
 * method saves the graphics state, turns on anti-aliasing and maps a 16-by-16 design grid onto the
 * bounds by translating and then scaling. It then draws with a round-capped pen and a solid brush
 * of one color and restores the state, so the caller's transform and smoothing are untouched
 * afterwards. Draw chooses the shapes per glyph in a switch, and the cloud-based glyphs share the
 * outline built by AddCloud. All coordinates below are grid units, not pixels.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Text;

namespace DesktopRain;

internal static class MenuIcons
{
    /// <summary>
    /// The scale is width/16 and height/16, so non-square bounds stretch the icon, and the pen
    /// width scales as well: a 24-pixel box gives a factor of 1.5 and a line about 1.9 pixels wide.
    /// A glyph that no case matches draws nothing.
    /// </summary>
    public static void Draw(Graphics g, MenuGlyph glyph, RectangleF bounds, Color color)
    {
        // None returns before Save, so no state is left open for Restore.
        if (glyph == MenuGlyph.None) return;
        // Without Save and the Restore at the end, the translate and scale below would pile onto
        // whatever the caller draws next.
        GraphicsState state = g.Save();
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TranslateTransform(bounds.X, bounds.Y);
        // Because the scale is prepended after the translate, points are scaled first and then
        // shifted. For bounds (10, 20, 32, 32), grid point (8, 8) becomes (16, 16) and then (26,
        // 40), the middle of the box.
        g.ScaleTransform(bounds.Width / 16f, bounds.Height / 16f);
        using Pen pen = new(color, 1.25f)
        {
            StartCap = LineCap.Round,
            EndCap = LineCap.Round,
            LineJoin = LineJoin.Round
        };
        using SolidBrush fill = new(color);
        using GraphicsPath path = new();

        // The single path is empty on entry and only one case runs, so figures from different
        // glyphs never mix in it.
        switch (glyph)
        {
            case MenuGlyph.Pause:
                // The bars span x 4 to 6.75 and 9.25 to 12, symmetric about x = 8.
                g.FillRoundedRectangle(fill, new RectangleF(4f, 3f, 2.75f, 10f), new SizeF(1.2f, 1.2f));
                g.FillRoundedRectangle(fill, new RectangleF(9.25f, 3f, 2.75f, 10f), new SizeF(1.2f, 1.2f));
                break;
            case MenuGlyph.Play:
                // The triangle is filled and then stroked, so the round pen joins soften its
                // corners and widen it by half the pen width.
                path.AddPolygon([new PointF(5f, 3f), new PointF(13f, 8f), new PointF(5f, 13f)]);
                g.FillPath(fill, path);
                g.DrawPath(pen, path);
                break;
            case MenuGlyph.Rain:
                // With dy 0 the cloud spans y 1.5 to 9, which leaves room for the streaks from
                // 11.25 to 14.
                AddCloud(path, 0f);
                g.DrawPath(pen, path);
                g.DrawLine(pen, 5.5f, 11.25f, 4.5f, 14f);
                g.DrawLine(pen, 8.75f, 11.25f, 7.75f, 14f);
                g.DrawLine(pen, 12f, 11.25f, 11f, 14f);
                break;
            case MenuGlyph.Snowflake:
                for (int i = 0; i < 6; i++)
                {
                    // Starting at -π/2 points the first arm straight up, since screen y grows
                    // downward; the arms are 60 degrees apart and reach radius 6.5.
                    float angle = i * MathF.PI / 3f - MathF.PI / 2f;
                    PointF tip = new(8f + 6.5f * MathF.Cos(angle), 8f + 6.5f * MathF.Sin(angle));
                    g.DrawLine(pen, 8f, 8f, tip.X, tip.Y);
                    // Side strokes start at radius 4.2 and run 2 units at ±0.7 radians from the
                    // arm, so they splay outward toward the tip.
                    PointF branch = new(8f + 4.2f * MathF.Cos(angle), 8f + 4.2f * MathF.Sin(angle));
                    foreach (float off in new[] { -0.7f, 0.7f })
                        g.DrawLine(pen, branch.X, branch.Y,
                            branch.X + 2f * MathF.Cos(angle + off),
                            branch.Y + 2f * MathF.Sin(angle + off));
                }
                break;
            case MenuGlyph.Sleet:
                AddCloud(path, 0f);
                g.DrawPath(pen, path);
                g.DrawLine(pen, 5.5f, 11.25f, 4.5f, 14f);
                // Sleet is Rain with the middle streak swapped for a dot.
                g.FillEllipse(fill, 7.6f, 11.6f, 2.2f, 2.2f);
                g.DrawLine(pen, 12f, 11.25f, 11f, 14f);
                break;
            case MenuGlyph.Sun:
                // The disc has radius 3 around (8, 8); the rays run from radius 4.6 to 6.6,
                // leaving a 1.6 gap.
                g.DrawEllipse(pen, 5f, 5f, 6f, 6f);
                for (int i = 0; i < 8; i++)
                {
                    float angle = i * MathF.PI / 4f;
                    g.DrawLine(pen,
                        8f + 4.6f * MathF.Cos(angle), 8f + 4.6f * MathF.Sin(angle),
                        8f + 6.6f * MathF.Cos(angle), 8f + 6.6f * MathF.Sin(angle));
                }
                break;
            case MenuGlyph.Fog:
                g.DrawLine(pen, 2f, 4.5f, 12.5f, 4.5f);
                g.DrawLine(pen, 3.5f, 8f, 14f, 8f);
                g.DrawLine(pen, 2f, 11.5f, 12.5f, 11.5f);
                break;
            case MenuGlyph.Leaf:
                path.AddBezier(3.5f, 12.5f, 2.5f, 6f, 7f, 2f, 14f, 2f);
                path.AddBezier(14f, 2f, 14f, 9f, 10f, 13.5f, 3.5f, 12.5f);
                path.CloseFigure();
                g.DrawPath(pen, path);
                g.DrawLine(pen, 1.5f, 14.5f, 10f, 6f);
                break;
            case MenuGlyph.Puddle:
                g.DrawEllipse(pen, 1.75f, 9f, 12.5f, 4.5f);
                g.DrawEllipse(pen, 5.5f, 10.4f, 5f, 1.7f);
                g.DrawLine(pen, 8f, 2.5f, 8f, 6.5f);
                break;
            case MenuGlyph.Drip:
                g.DrawLine(pen, 1.5f, 3f, 14.5f, 3f);
                // The bezier runs from the tip (8, 5) down the right side, the arc turns clockwise
                // through the bottom of the circle centred at (8, 10.5), and the second bezier
                // climbs back to the tip.
                path.AddBezier(8f, 5f, 8.8f, 7f, 10.75f, 8.5f, 10.75f, 10.5f);
                path.AddArc(5.25f, 7.75f, 5.5f, 5.5f, 0f, 180f);
                path.AddBezier(5.25f, 10.5f, 5.25f, 8.5f, 7.2f, 7f, 8f, 5f);
                path.CloseFigure();
                g.DrawPath(pen, path);
                break;
            case MenuGlyph.Glass:
                g.DrawRoundedRectangle(pen, new RectangleF(1.75f, 1.75f, 12.5f, 12.5f), new SizeF(2f, 2f));
                g.DrawEllipse(pen, 4.5f, 4.5f, 3f, 3.6f);
                g.DrawEllipse(pen, 9f, 8f, 2.2f, 2.6f);
                g.FillEllipse(fill, 5.4f, 10.6f, 1.4f, 1.4f);
                break;
            case MenuGlyph.Umbrella:
                // The arc is the upper half of an ellipse centred at (8, 7.5), and the line closes
                // the canopy along y = 7.5.
                path.AddArc(1.5f, 2.5f, 13f, 10f, 180f, 180f);
                path.AddLine(14.5f, 7.5f, 1.5f, 7.5f);
                path.CloseFigure();
                g.DrawPath(pen, path);
                g.DrawLine(pen, 8f, 7.5f, 8f, 12.5f);
                // The negative sweep runs from 180 back to 0 through the bottom, so the hook
                // starts at the shaft end (8, 12.5).
                g.DrawArc(pen, 8f, 11f, 3f, 3f, 180f, -180f);
                break;
            case MenuGlyph.Gear:
                for (int i = 0; i < 8; i++)
                {
                    float angle = i * MathF.PI / 4f;
                    g.DrawLine(pen,
                        8f + 4.4f * MathF.Cos(angle), 8f + 4.4f * MathF.Sin(angle),
                        8f + 6.4f * MathF.Cos(angle), 8f + 6.4f * MathF.Sin(angle));
                }
                // The ring has radius 4.4, exactly where the teeth start, and the hole has radius
                // 1.9.
                g.DrawEllipse(pen, 3.6f, 3.6f, 8.8f, 8.8f);
                g.DrawEllipse(pen, 6.1f, 6.1f, 3.8f, 3.8f);
                break;
            case MenuGlyph.Roof:
                g.DrawLines(pen, [new PointF(1.5f, 9f), new PointF(8f, 3.5f), new PointF(14.5f, 9f)]);
                g.DrawLines(pen, [new PointF(3.5f, 8f), new PointF(3.5f, 14f),
                    new PointF(12.5f, 14f), new PointF(12.5f, 8f)]);
                g.DrawLine(pen, 4.5f, 0.8f, 4f, 2.8f);
                g.DrawLine(pen, 11.5f, 0.8f, 11f, 2.8f);
                break;
            case MenuGlyph.Hailstones:
                g.DrawEllipse(pen, 2.5f, 3f, 3.6f, 3.6f);
                g.DrawEllipse(pen, 9.5f, 1.75f, 4.2f, 4.2f);
                g.DrawEllipse(pen, 5.5f, 9.5f, 4.8f, 4.8f);
                break;
            case MenuGlyph.Drift:
                // The curves meet at (9, 9.75), and CloseFigure adds the straight base along y =
                // 13.5.
                path.AddBezier(1.5f, 13.5f, 3.5f, 8.5f, 7f, 9f, 9f, 9.75f);
                path.AddBezier(9f, 9.75f, 11.5f, 10.5f, 13.5f, 9.5f, 14.5f, 13.5f);
                path.CloseFigure();
                g.DrawPath(pen, path);
                g.FillEllipse(fill, 4f, 2.5f, 1.8f, 1.8f);
                g.FillEllipse(fill, 10.5f, 4.5f, 1.8f, 1.8f);
                g.FillEllipse(fill, 7f, 5.5f, 1.4f, 1.4f);
                break;
            case MenuGlyph.Level:
                // All three bars end at y 13.5 and grow to heights 4, 7.5 and 11.
                g.DrawRoundedRectangle(pen, new RectangleF(2f, 9.5f, 2.75f, 4f), new SizeF(0.8f, 0.8f));
                g.DrawRoundedRectangle(pen, new RectangleF(6.6f, 6f, 2.75f, 7.5f), new SizeF(0.8f, 0.8f));
                g.DrawRoundedRectangle(pen, new RectangleF(11.25f, 2.5f, 2.75f, 11f), new SizeF(0.8f, 0.8f));
                break;
            case MenuGlyph.Cloud:
                // On its own the cloud is shifted 2.5 down, from y 1.5 to 9 to y 4 to 11.5, which
                // centres it.
                AddCloud(path, 2.5f);
                g.DrawPath(pen, path);
                break;
            case MenuGlyph.Storm:
                AddCloud(path, 0f);
                g.DrawPath(pen, path);
                g.DrawLines(pen, [new PointF(9f, 9.5f), new PointF(7f, 12.25f),
                    new PointF(9.25f, 12.25f), new PointF(7.5f, 15f)]);
                break;
            case MenuGlyph.Wind:
                // Each StartFigure keeps a stroke separate, so DrawPath does not join the three
                // lines.
                path.StartFigure();
                path.AddLine(1.5f, 5.5f, 10f, 5.5f);
                // The arc starts at (10, 5.5), where the line ends, and turns 270 degrees
                // counterclockwise into a curl above it; the bottom arc starts at (8.5, 11.5) and
                // curls downward.
                path.AddArc(8.5f, 2.5f, 3f, 3f, 90f, -270f);
                path.StartFigure();
                path.AddLine(1.5f, 8.5f, 13.5f, 8.5f);
                path.StartFigure();
                path.AddLine(1.5f, 11.5f, 8.5f, 11.5f);
                path.AddArc(7f, 11.5f, 3f, 3f, 270f, 270f);
                g.DrawPath(pen, path);
                break;
            case MenuGlyph.Eye:
                path.AddBezier(1.5f, 8f, 4f, 3.5f, 12f, 3.5f, 14.5f, 8f);
                path.AddBezier(14.5f, 8f, 12f, 12.5f, 4f, 12.5f, 1.5f, 8f);
                path.CloseFigure();
                g.DrawPath(pen, path);
                g.FillEllipse(fill, 5.9f, 5.9f, 4.2f, 4.2f);
                break;
            case MenuGlyph.Window:
                g.DrawRoundedRectangle(pen, new RectangleF(1.5f, 2.5f, 13f, 11f), new SizeF(2f, 2f));
                g.DrawLine(pen, 1.5f, 5.5f, 14.5f, 5.5f);
                g.DrawLine(pen, 6.5f, 7.75f, 5.5f, 11f);
                g.DrawLine(pen, 10.5f, 7.75f, 9.5f, 11f);
                break;
            case MenuGlyph.Splash:
                // The drop is the Drip outline moved up 3.5.
                path.AddBezier(8f, 1.5f, 8.8f, 3.5f, 10.75f, 5f, 10.75f, 7f);
                path.AddArc(5.25f, 4.25f, 5.5f, 5.5f, 0f, 180f);
                path.AddBezier(5.25f, 7f, 5.25f, 5f, 7.2f, 3.5f, 8f, 1.5f);
                path.CloseFigure();
                g.DrawPath(pen, path);
                g.DrawLine(pen, 2f, 14f, 14f, 14f);
                g.DrawLine(pen, 4.5f, 12f, 3f, 10.5f);
                g.DrawLine(pen, 11.5f, 12f, 13f, 10.5f);
                break;
            case MenuGlyph.Bolt:
                g.DrawPolygon(pen, [new PointF(9.5f, 1.5f), new PointF(3.5f, 9f), new PointF(7.75f, 9f),
                    new PointF(6.5f, 14.5f), new PointF(12.5f, 7f), new PointF(8.25f, 7f)]);
                break;
            case MenuGlyph.Wave:
                path.AddBezier(1.5f, 8f, 3.5f, 2.5f, 6f, 2.5f, 8f, 8f);
                path.AddBezier(8f, 8f, 10f, 13.5f, 12.5f, 13.5f, 14.5f, 8f);
                g.DrawPath(pen, path);
                break;
            case MenuGlyph.Speaker:
                // Both arcs are centred at (8.5, 8), with radii 3 and 5.75, and each spans 100
                // degrees facing right.
                g.DrawPolygon(pen, [new PointF(1.75f, 6f), new PointF(4.75f, 6f), new PointF(8.25f, 3f),
                    new PointF(8.25f, 13f), new PointF(4.75f, 10f), new PointF(1.75f, 10f)]);
                g.DrawArc(pen, 5.5f, 5f, 6f, 6f, -50f, 100f);
                g.DrawArc(pen, 2.75f, 2.25f, 11.5f, 11.5f, -50f, 100f);
                break;
            case MenuGlyph.Volume:
                g.DrawLine(pen, 1.5f, 8f, 14.5f, 8f);
                g.FillEllipse(fill, 7.5f, 5.5f, 5f, 5f);
                break;
            case MenuGlyph.Fullscreen:
                g.DrawLines(pen, [new PointF(2f, 6f), new PointF(2f, 2f), new PointF(6f, 2f)]);
                g.DrawLines(pen, [new PointF(10f, 2f), new PointF(14f, 2f), new PointF(14f, 6f)]);
                g.DrawLines(pen, [new PointF(14f, 10f), new PointF(14f, 14f), new PointF(10f, 14f)]);
                g.DrawLines(pen, [new PointF(6f, 14f), new PointF(2f, 14f), new PointF(2f, 10f)]);
                break;
            case MenuGlyph.Power:
                // The arc covers -55 to 235 degrees, leaving a 70-degree gap at the top for the
                // vertical bar.
                g.DrawArc(pen, 2.5f, 3f, 11f, 11f, -55f, 290f);
                g.DrawLine(pen, 8f, 1.5f, 8f, 7.5f);
                break;
            case MenuGlyph.Key:
                g.DrawEllipse(pen, 1.75f, 4.5f, 6.5f, 6.5f);
                g.DrawLine(pen, 8.25f, 7.75f, 14.5f, 7.75f);
                g.DrawLine(pen, 12.25f, 7.75f, 12.25f, 10.25f);
                g.DrawLine(pen, 14.5f, 7.75f, 14.5f, 9.75f);
                break;
            case MenuGlyph.Pin:
                // The arc on the circle centred at (8, 6.5) with radius 5 runs from 135 degrees to
                // 405, which is 45, and ends at (11.54, 10.04). The line continues to the point at
                // (8, 14.5), and CloseFigure returns to the arc start at (4.46, 10.04).
                path.AddArc(3f, 1.5f, 10f, 10f, 135f, 270f);
                path.AddLine(11.54f, 10.04f, 8f, 14.5f);
                path.CloseFigure();
                g.DrawPath(pen, path);
                g.DrawEllipse(pen, 6.4f, 4.9f, 3.2f, 3.2f);
                break;
            case MenuGlyph.Info:
                g.DrawEllipse(pen, 1.75f, 1.75f, 12.5f, 12.5f);
                g.DrawLine(pen, 8f, 7.25f, 8f, 11.25f);
                g.FillEllipse(fill, 7.15f, 4.1f, 1.7f, 1.7f);
                break;
            case MenuGlyph.Display:
                g.DrawRoundedRectangle(pen, new RectangleF(1.5f, 2f, 13f, 9f), new SizeF(1.6f, 1.6f));
                g.DrawLine(pen, 8f, 11f, 8f, 13.75f);
                g.DrawLine(pen, 5f, 14f, 11f, 14f);
                break;
            case MenuGlyph.Rainbow:
                // Both arcs are upper halves centred at (8, 10.5); the short legs continue only
                // the outer arc's ends.
                g.DrawArc(pen, 1.5f, 4f, 13f, 13f, 180f, 180f);
                g.DrawArc(pen, 4f, 6.5f, 8f, 8f, 180f, 180f);
                g.DrawLine(pen, 1.5f, 10.5f, 1.5f, 12.5f);
                g.DrawLine(pen, 14.5f, 10.5f, 14.5f, 12.5f);
                break;
            case MenuGlyph.Moon:
                // The angles put both ends on the crossings of two circles. The outer arc ends at
                // 262.8 degrees near (7.22, 1.8), where the inner arc starts at 212.6 degrees. The
                // inner arc ends at 60.7 degrees near (14.14, 9.14), where the outer arc started
                // at 10.5 degrees.
                path.AddArc(1.75f, 1.75f, 12.5f, 12.5f, 10.5f, 252.3f);
                // The inner circle's box starts above the grid, but only the part of the arc that
                // is drawn stays inside.
                path.AddArc(6.4f, -0.6f, 10.4f, 10.4f, 212.6f, -151.9f);
                path.CloseFigure();
                g.DrawPath(pen, path);
                break;
            case MenuGlyph.Battery:
                g.DrawRoundedRectangle(pen, new RectangleF(1.5f, 4.5f, 11.5f, 7f), new SizeF(1.5f, 1.5f));
                g.DrawLine(pen, 14.75f, 6.75f, 14.75f, 9.25f);
                g.FillRoundedRectangle(fill, new RectangleF(3.5f, 6.5f, 4.5f, 3f), new SizeF(0.6f, 0.6f));
                break;
            case MenuGlyph.Exit:
                g.DrawLines(pen, [new PointF(9.5f, 2.5f), new PointF(3f, 2.5f), new PointF(3f, 13.5f), new PointF(9.5f, 13.5f)]);
                g.DrawLine(pen, 6.5f, 8f, 14f, 8f);
                g.DrawLines(pen, [new PointF(11f, 5f), new PointF(14f, 8f), new PointF(11f, 11f)]);
                break;
        }
        g.Restore(state);
    }

    /// <summary>
    /// AddCloud adds the left, top and right bumps in order; the path joins consecutive arcs with
    /// straight segments. The left arc starts at (4.5, 9 + dy) and the right arc ends at (12, 9 +
    /// dy), so CloseFigure draws a flat base at y 9 + dy. dy moves the whole outline.
    /// </summary>
    private static void AddCloud(GraphicsPath path, float dy)
    {
        path.AddArc(2f, 4f + dy, 5f, 5f, 90f, 160f);
        path.AddArc(5f, 1.5f + dy, 7f, 7f, 200f, 140f);
        path.AddArc(9.75f, 4.5f + dy, 4.5f, 4.5f, 280f, 170f);
        path.CloseFigure();
    }

    /// <summary>
    /// DrawCheck uses the same grid mapping and state handling as Draw, with a thicker 1.6 pen.
    /// </summary>
    public static void DrawCheck(Graphics g, RectangleF bounds, Color color)
    {
        GraphicsState state = g.Save();
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TranslateTransform(bounds.X, bounds.Y);
        g.ScaleTransform(bounds.Width / 16f, bounds.Height / 16f);
        using Pen pen = new(color, 1.6f)
        {
            StartCap = LineCap.Round,
            EndCap = LineCap.Round,
            LineJoin = LineJoin.Round
        };
        // A short stroke runs down to (6.5, 11.25), then a longer one rises to the upper right.
        g.DrawLines(pen, [new PointF(3.5f, 8.25f), new PointF(6.5f, 11.25f), new PointF(12.5f, 4.75f)]);
        g.Restore(state);
    }
}
