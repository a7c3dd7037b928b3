namespace DesktopRain;

/// <summary>A viewport onto one tall <see cref="GlassPage"/>: the page slides under it with an
/// eased scroll, driven by the wheel and the <see cref="GlassScrollBar"/> at its right edge.</summary>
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

	protected override void OnResize(EventArgs e) {
		int width = (int)(14 * S);
		_bar.SetBounds(ClientSize.Width - width, 0, width, ClientSize.Height);
		ScrollTo(_target, false);
		base.OnResize(e);
	}

	// Windows sends the wheel to the control under the pointer, and one that doesn't use it
	// passes it up to this view. Mono sends it to the focused control instead and passes it up
	// to every parent as well, so a focused slider would turn under a wheel meant for the page
	// and the page would scroll under a wheel meant for the slider. So the view routes the wheel
	// itself, by the pointer, before any control sees it.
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
		if (m.Msg != WM_MOUSEWHEEL || !Visible) return false;
		bool over = ClientRectangle.Contains(PointToClient(Cursor.Position));
		if (!over && !ContainsFocus) return false;
		// The deepest control under the pointer; only a focused slider there takes the wheel
		// for itself (the only glass control that does), so there it goes on its way.
		Control hit = this;
		while (hit.GetChildAtPoint(hit.PointToClient(Cursor.Position)) is { } child) hit = child;
		if (hit is GlassSlider { Focused: true }) return false;
		// One wheel notch of 120 scrolls 96 scaled pixels, as on the scroll bar. A wheel over
		// the rest of the window, while the keyboard is on the page, is dropped.
		if (over) ScrollBy(-(short)((long)m.WParam >> 16) / 120f * 96 * S);
		return true;
	}

	// No WM_ERASEBKGND: the sky is drawn by OnPaint wherever the page does not cover.
	protected override void OnPaintBackground(PaintEventArgs e) { }

	protected override void OnPaint(PaintEventArgs e) =>
		GlassHost.PaintBehind(this, e.Graphics, e.ClipRectangle, e.ClipRectangle.Location);
}
