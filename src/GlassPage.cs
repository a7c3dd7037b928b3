using System.Drawing.Drawing2D;

namespace DesktopRain;

/// <summary>The surface of one settings page: glass cards, hairlines between rows and painted
/// items (text, icons) over the sky, with the row controls as children and whole rows as
/// click targets. The cards are also the backdrop its children paint behind themselves.</summary>
internal sealed class GlassPage : Control, IGlassHost {
	private readonly GlassTheme _theme;
	private readonly List<(Rectangle Bounds, Action<Graphics> Paint)> _items = [];
	private readonly List<(RectangleF Bounds, Color? Tint)> _cards = [];
	private readonly List<Rectangle> _lines = [];
	private readonly List<(Rectangle Bounds, Action Act)> _targets = [];
	private int _pressed = -1;

	public GlassPage(GlassTheme theme) {
		_theme = theme;
		SetStyle(ControlStyles.UserPaint |
			ControlStyles.AllPaintingInWmPaint |
			ControlStyles.OptimizedDoubleBuffer |
			ControlStyles.ResizeRedraw |
			ControlStyles.SupportsTransparentBackColor, true);
		// The page itself never takes focus, and a double click on a row is two clicks.
		SetStyle(ControlStyles.Selectable | ControlStyles.StandardClick | ControlStyles.StandardDoubleClick, false);
		TabStop = false;
	}

	private float S => this.DeviceDpi / 96f;

	/// <summary>Something painted over the cards within <paramref name="bounds"/>.</summary>
	public void AddItem(Rectangle bounds, Action<Graphics> paint) => _items.Add((bounds, paint));

	/// <summary>Paints an item again, after what it shows has changed.</summary>
	public void InvalidateItem(Rectangle bounds) => Invalidate(bounds);

	/// <summary>A one-pixel line from <paramref name="left"/> to <paramref name="right"/> at
	/// <paramref name="y"/>, between two rows of a card.</summary>
	public void AddLine(int left, int right, int y) => _lines.Add(new Rectangle(left, y, right - left, 1));

	/// <summary>A glass card behind a group of rows; a tint colours it (the hero cards).</summary>
	public void AddCard(RectangleF bounds, Color? tint) => _cards.Add((bounds, tint));

	/// <summary>A strip that runs <paramref name="act"/> when clicked, for a whole row that
	/// answers like its control.</summary>
	public void AddTarget(Rectangle bounds, Action act) => _targets.Add((bounds, act));

	/// <summary>Ends the page at <paramref name="height"/>.</summary>
	public void Finish(int height) => Height = height;

	// No WM_ERASEBKGND: the sky behind is drawn by OnPaint.
	protected override void OnPaintBackground(PaintEventArgs e) { }

	protected override void OnPaint(PaintEventArgs e) {
		Graphics g = e.Graphics;
		Rectangle clip = e.ClipRectangle;
		GlassHost.PaintBehind(this, g, clip, clip.Location);
		PaintGlass(g, clip);
		foreach (var (bounds, paint) in _items)
			if (bounds.IntersectsWith(clip)) paint(g);
	}

	/// <summary>The sky under the page, then its cards and lines, for a child painting what is
	/// behind it.</summary>
	public void PaintBackdrop(Graphics g, Rectangle area, Point at) {
		GlassHost.PaintBehind(this, g, area, at);
		GraphicsState state = g.Save();
		g.SetClip(area, CombineMode.Intersect);
		// Page coordinates from here on: the page's point `at` lands on the area's corner.
		g.TranslateTransform(area.X - at.X, area.Y - at.Y);
		PaintGlass(g, new Rectangle(at, area.Size));
		g.Restore(state);
	}

	/// <summary>The cards and lines that reach into <paramref name="visible"/> (page
	/// coordinates).</summary>
	private void PaintGlass(Graphics g, Rectangle visible) {
		float s = S;
		// A card's shadow reaches about 12 px past it at 96 DPI, so that much around it counts.
		float reach = 14 * s;
		foreach (var (card, tint) in _cards)
			if (RectangleF.Inflate(card, reach, reach).IntersectsWith(visible))
				GlassPaint.Card(g, card, 12 * s, _theme, s, tint);
		using SolidBrush hairline = new(_theme.Hairline);
		foreach (Rectangle line in _lines)
			if (line.IntersectsWith(visible)) g.FillRectangle(hairline, line);
		g.SmoothingMode = SmoothingMode.AntiAlias;
	}

	private int TargetAt(Point p) => _targets.FindIndex(t => t.Bounds.Contains(p));

	protected override void OnMouseMove(MouseEventArgs e) {
		Cursor cursor = TargetAt(e.Location) >= 0 ? Cursors.Hand : Cursors.Default;
		if (Cursor != cursor) Cursor = cursor;
		base.OnMouseMove(e);
	}

	protected override void OnMouseDown(MouseEventArgs e) {
		if (e.Button == MouseButtons.Left) _pressed = TargetAt(e.Location);
		base.OnMouseDown(e);
	}

	protected override void OnMouseUp(MouseEventArgs e) {
		// Only a press that began on a target and ends on the same one runs it.
		int pressed = _pressed;
		_pressed = -1;
		base.OnMouseUp(e);
		if (e.Button == MouseButtons.Left && pressed >= 0 && pressed == TargetAt(e.Location))
			_targets[pressed].Act();
	}
}
