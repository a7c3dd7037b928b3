namespace DesktopRain;

/// <summary>Finds the surface a glass control stands on, so the control can paint what is
/// behind it and look see-through.</summary>
internal static class GlassHost {
	/// <summary>Has the nearest <see cref="IGlassHost"/> above <paramref name="control"/> paint
	/// its backdrop into <paramref name="area"/> (in <paramref name="g"/>'s coordinates), where
	/// <paramref name="at"/> is the point of the control that area's top-left corner shows.</summary>
	public static void PaintBehind(Control control, Graphics g, Rectangle area, Point at) {
		// The point is carried up through each parent's coordinates until a host takes it; the
		// control itself is never asked, so a host can call this for its own backdrop.
		for (Control c = control; c.Parent is { } parent; c = parent) {
			at.Offset(c.Location);
			if (parent is IGlassHost host) {
				host.PaintBackdrop(g, area, at);
				return;
			}
		}
	}
}
