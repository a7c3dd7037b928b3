namespace DesktopRain;

/// <summary>A viewport onto one tall <see cref="GlassPage"/>: the page slides under it with an
/// eased scroll, driven by the wheel, the <see cref="GlassScrollBar"/> at its right edge and
/// keyboard focus moving to a row out of sight.</summary>
internal sealed class GlassScrollView : Control, IAnimated, IMessageFilter {
	private readonly GlassScrollBar _bar;
	private GlassPage? _page;
	private float _offset, _target;

	public GlassScrollView(GlassTheme theme) {
		SetStyle(ControlStyles.UserPaint |
			ControlStyles.AllPaintingInWmPaint |
			ControlStyles.OptimizedDoubleBuffer |
			ControlStyles.ResizeRedraw |
			ControlStyles.SupportsTransparentBackColor, true);
		// Focus and Tab go to the controls on the page.
		SetStyle(ControlStyles.Selectable, false);
		_bar = new GlassScrollBar(this) { Theme = theme };
		Controls.Add(_bar);
	}

	private float S => this.DeviceDpi / 96f;

	/// <summary>The width a page is built at: the whole view, with the bar over the page's
	/// empty right margin.</summary>
	public int PageWidth => ClientSize.Width;

	/// <summary>How far the page can scroll: the part of it below the view.</summary>
	public float Range => _page is null ? 0 : Math.Max(0, _page.Height - ClientSize.Height);

	/// <summary>How far the page is scrolled now (mid-animation included).</summary>
	public float Offset => _offset;

	/// <summary>Eases the scroll by <paramref name="delta"/> pixels from where it is heading, so
	/// quick wheel notches add up.</summary>
	public void ScrollBy(float delta) => ScrollTo(_target + delta, true);

	/// <summary>Scrolls to <paramref name="offset"/> (kept in range), eased or at once.</summary>
	public void ScrollTo(float offset, bool animate) {
		_target = Math.Clamp(offset, 0, Range);
		if (animate) Motion.Start(this);
		else {
			_offset = _target;
			Place();
		}
	}

	public bool Step(float dt) {
		if (IsDisposed) return false;
		if (Motion.Approach(ref _offset, _target, dt, 14f)) {
			// The page moves by whole pixels, so the last half pixel of the ease is skipped.
			if (MathF.Abs(_target - _offset) < 0.5f) _offset = _target;
			Place();
		}
		return _offset != _target;
	}

	private void Place() {
		int top = -(int)MathF.Round(_offset);
		if (_page is null || _page.Top == top) return;
		_page.Top = top;
		// The sky stays put while the page slides over it, so the page and all on it paint again.
		_page.Invalidate(true);
		_bar.Invalidate();
	}

	/// <summary>Shows <paramref name="page"/> in place of the one before (which is disposed), at
	/// the top or, kept, at the same scroll as far as the new page allows.</summary>
	public void SetPage(GlassPage page, bool keepOffset) {
		GlassPage? old = _page;
		_page = page;
		if (!keepOffset) _offset = _target = 0;
		_offset = Math.Clamp(_offset, 0, Range);
		_target = Math.Clamp(_target, 0, Range);
		page.Location = new Point(0, -(int)MathF.Round(_offset));
		foreach (Control child in page.Controls) {
			Control row = child;
			row.Enter += (_, _) => Reveal(row);
		}
		Controls.Add(page);
		_bar.BringToFront();
		if (old is not null) {
			Controls.Remove(old);
			old.Dispose();
		}
		_bar.Invalidate();
	}

	/// <summary>Restyles the scroll bar; the page is built again in the new theme by its owner.</summary>
	public void SetTheme(GlassTheme theme) {
		_bar.Theme = theme;
		Invalidate();
	}

	/// <summary>Scrolls a control that takes the keyboard into view, with a margin round it.</summary>
	private void Reveal(Control row) {
		if (row.Parent != _page) return;
		int margin = (int)(16 * S);
		if (row.Top - margin < _target) ScrollTo(row.Top - margin, true);
		else if (row.Bottom + margin > _target + ClientSize.Height)
			ScrollTo(row.Bottom + margin - ClientSize.Height, true);
	}

	protected override void OnResize(EventArgs e) {
		int width = (int)(14 * S);
		_bar.SetBounds(ClientSize.Width - width, 0, width, ClientSize.Height);
		ScrollTo(_target, false);
		base.OnResize(e);
	}

	// Mono hands the wheel to the focused control, not to the one under the pointer as Windows
	// does, so while the keyboard is elsewhere (the page list) the view watches for it itself.
	protected override void OnHandleCreated(EventArgs e) {
		base.OnHandleCreated(e);
		Application.AddMessageFilter(this);
	}

	protected override void OnHandleDestroyed(EventArgs e) {
		Application.RemoveMessageFilter(this);
		base.OnHandleDestroyed(e);
	}

	public bool PreFilterMessage(ref Message m) {
		const int WM_MOUSEWHEEL = 0x020A;
		// A wheel aimed at a control inside the view reaches OnMouseWheel the ordinary way.
		if (m.Msg != WM_MOUSEWHEEL || !Visible || ContainsFocus) return false;
		if (!RectangleToScreen(ClientRectangle).Contains(Cursor.Position)) return false;
		int delta = (short)((long)m.WParam >> 16);
		ScrollBy(-delta / 120f * 96 * S);
		return true;
	}

	protected override void OnMouseWheel(MouseEventArgs e) {
		// One wheel notch of 120 scrolls 96 scaled pixels, as on the scroll bar.
		ScrollBy(-e.Delta / 120f * 96 * S);
		if (e is HandledMouseEventArgs handled) handled.Handled = true;
		base.OnMouseWheel(e);
	}

	// No WM_ERASEBKGND: the sky is drawn by OnPaint wherever the page does not cover.
	protected override void OnPaintBackground(PaintEventArgs e) { }

	protected override void OnPaint(PaintEventArgs e) =>
		GlassHost.PaintBehind(this, e.Graphics, e.ClipRectangle, e.ClipRectangle.Location);
}
