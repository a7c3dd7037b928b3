namespace DesktopRain;

/// <summary>A plain see-through box that holds a few controls side by side on a row.</summary>
internal sealed class GlassGroup : Control {
	public GlassGroup() {
		SetStyle(ControlStyles.UserPaint |
			ControlStyles.AllPaintingInWmPaint |
			ControlStyles.OptimizedDoubleBuffer |
			ControlStyles.ResizeRedraw |
			ControlStyles.SupportsTransparentBackColor, true);
		// Focus and Tab go to the controls inside.
		SetStyle(ControlStyles.Selectable, false);
		TabStop = false;
	}

	// No WM_ERASEBKGND: the gaps between the controls show the page behind.
	protected override void OnPaintBackground(PaintEventArgs e) { }

	protected override void OnPaint(PaintEventArgs e) =>
		GlassHost.PaintBehind(this, e.Graphics, e.ClipRectangle, e.ClipRectangle.Location);
}
