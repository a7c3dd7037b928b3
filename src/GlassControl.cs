using System.ComponentModel;
using System.Drawing.Drawing2D;
using System.Windows.Forms.Design;

namespace DesktopRain;

/// <summary>Interaction/focus/disabled base for the owner-drawn controls: a shared hover
/// spring, press with drag-off cancel, focus rings (draw-time keyboard cue), and the
/// backdrop paint host.</summary>
internal abstract class GlassControl : Control, IAnimated {
	private bool _hover, _press;
	/// <summary>0..1 hover spring, owned and eased here; subclasses read it to paint.</summary>
	protected float HoverT;
	/// <summary>0..1 press spring.</summary>
	protected float PressT;

	private GlassTheme _theme = GlassTheme.DarkGlass;
	/// <summary>The palette; the composition panel sets it to switch light/dark.</summary>
	[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
	public GlassTheme Theme {
		get => _theme;
		set {
			_theme = value;
			OnThemeChanged();
			Invalidate();
		}
	}

	/// <summary>Re-derives any theme-dependent drawing state.</summary>
	protected virtual void OnThemeChanged() { }

	protected GlassControl() {
		SetStyle(ControlStyles.UserPaint |
			ControlStyles.AllPaintingInWmPaint |
			ControlStyles.OptimizedDoubleBuffer |
			ControlStyles.ResizeRedraw |
			ControlStyles.Selectable |
			ControlStyles.SupportsTransparentBackColor, true);
		// Clicks come from OnTap instead, so a press dragged off the control does not click.
		SetStyle(ControlStyles.StandardClick | ControlStyles.StandardDoubleClick, false);
		TabStop = true;
		Cursor = Cursors.Hand;
	}

	/// <summary>Pixel factor: 1 at 96 DPI, 1.25 at 120, 1.5 at 144 (control sizes/offsets
	/// scale by this).</summary>
	protected float S => this.DeviceDpi / 96f;

	/// <summary>True while the pointer is over the control.</summary>
	protected bool Hovered => _hover;

	/// <summary>Keyboard-only focus cue (Tab/arrows, not mouse or programmatic).</summary>
	protected bool ShowFocus => Focused && ShowFocusCues;

	public bool Step(float dt) {
		if (IsDisposed) return false;
		// Hover springs back to zero while disabled, even with the pointer still over the control.
		float hoverTarget = _hover && Enabled ? 1f : 0f, pressTarget = _press ? 1f : 0f;
		bool changed = Motion.Approach(ref HoverT, hoverTarget, dt, 18f);
		changed |= Motion.Approach(ref PressT, pressTarget, dt, 30f);
		bool more = StepMore(dt, ref changed);
		if (changed) Invalidate();
		// Keeps the control registered until both springs reach their exact targets.
		return more || HoverT != hoverTarget || PressT != pressTarget;
	}

	/// <summary>Extra properties a subclass springs each frame (return true while still moving).</summary>
	protected virtual bool StepMore(float dt, ref bool changed) => false;

	/// <summary>Nudge this control's spring onto the animation registry.</summary>
	protected void Animate() => Motion.Start(this);

	protected override void OnMouseEnter(EventArgs e) {
		_hover = true;
		Animate();
		base.OnMouseEnter(e);
	}

	protected override void OnMouseLeave(EventArgs e) {
		_hover = false;
		Animate();
		base.OnMouseLeave(e);
	}

	protected override void OnMouseDown(MouseEventArgs e) {
		if (e.Button == MouseButtons.Left) {
			_press = true;
			Animate();
		}
		base.OnMouseDown(e);
	}

	protected override void OnMouseUp(MouseEventArgs e) {
		// Only a left press that began here and ends inside the bounds counts as a tap.
		bool tap = _press && e.Button == MouseButtons.Left && ClientRectangle.Contains(e.Location);
		_press = false;
		Animate();
		// The base handler runs before OnTap, so MouseUp listeners see the release before any
		// click action.
		base.OnMouseUp(e);
		if (tap && Enabled) OnTap(e);
	}

	/// <summary>A completed click (press ended on the control). Subclasses that
	/// act on press/release rather than Click override this instead.</summary>
	protected virtual void OnTap(MouseEventArgs e) => OnClick(EventArgs.Empty);

	protected override void OnGotFocus(EventArgs e) {
		Invalidate();
		base.OnGotFocus(e);
	}

	protected override void OnLostFocus(EventArgs e) {
		Invalidate();
		base.OnLostFocus(e);
	}

	protected override void OnEnabledChanged(EventArgs e) {
		Invalidate();
		base.OnEnabledChanged(e);
	}

	protected override void OnTextChanged(EventArgs e) {
		Invalidate();
		base.OnTextChanged(e);
	}

	// No WM_ERASEBKGND: the panel behind is drawn by PaintBackdrop.
	protected override void OnPaintBackground(PaintEventArgs e) { }

	/// <summary>Draws the content behind the control and turns on anti-aliasing.</summary>
	protected void PaintBackdrop(Graphics g) {
		GlassHost.PaintBehind(this, g, ClientRectangle, Point.Empty);
		g.SmoothingMode = SmoothingMode.AntiAlias;
	}

	/// <summary>Keyboard focus ring around <paramref name="around"/>.</summary>
	protected void PaintFocus(Graphics g, RectangleF around, float radius) {
		// Mouse and programmatic focus draw no ring; only keyboard cues do.
		if (!ShowFocus) return;
		float s = S;
		// The ring sits 3 px outside the shape at 96 DPI, with its radius grown by the same amount
		// to stay concentric.
		GlassPaint.Outline(g, Theme.Text, RectangleF.Inflate(around, 3 * s, 3 * s),
			radius + 3 * s, 2 * s);
	}

	/// <summary>Dims a color when disabled.</summary>
	protected Color Faded(Color color) => !Enabled
		? Color.FromArgb(color.A / 2, color) : color;

	/// <summary>GDI text in a layout box, without prefix handling and keeping the
	/// graphics clip.</summary>
	protected void DrawText(Graphics g, string text, Font font, Rectangle bounds,
		Color color, TextFormatFlags flags) =>
		TextRenderer.DrawText(g, text, font, bounds, color,
			flags | TextFormatFlags.NoPrefix | TextFormatFlags.PreserveGraphicsClipping);
}
