/*
 * Draws and drives a two-state pill switch. Checked holds the state, while _t eases toward it each
 * frame through StepMore, which the base Step calls alongside its hover and press springs. OnPaint
 * reads _t, HoverT and PressT to blend the track color, fade the outline and highlight, and slide
 * and resize the knob. Clicks, Space/Enter and the accessible default action each go through
 * Toggle, which does nothing while disabled.
 */
using System.ComponentModel;
using System.Drawing.Drawing2D;
using System.Windows.Forms.Design;

namespace DesktopRain;

/// <summary>The pill switch: an owner-drawn check with spring geometry (knob travel,
/// pill recolor/re-light), keyboard-as-tap, and an accessible role/value/default action.</summary>
internal sealed class GlassSwitch : GlassControl {
	private bool _checked;
	/// <summary>
	/// Animated position from 0 (off) to 1 (on); painting reads this rather than _checked so the
	/// pill moves smoothly between states.
	/// </summary>
	private float _t;

	public GlassSwitch() { AccessibleRole = AccessibleRole.CheckButton; }

	/// <summary>The on/off state; any change animates and fires <see cref="CheckedChanged"/>.</summary>
	[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
	public bool Checked {
		get => _checked;
		set {
			if (value == _checked) return;
			_checked = value;
			// With no handle there are no frames to show, so _t jumps straight to its end state.
			if (!IsHandleCreated) _t = value ? 1f : 0f; // settle with no animation
			Animate();
			CheckedChanged?.Invoke(this, EventArgs.Empty);
			if (IsHandleCreated) AccessibilityNotifyClients(AccessibleEvents.StateChange, -1);
		}
	}

	/// <summary>Raised when <see cref="Checked"/> changes.</summary>
	public event EventHandler? CheckedChanged;

	/// <summary>Flips the state.</summary>
	public void Toggle() { if (Enabled) Checked = !Checked; }

	protected override bool StepMore(float dt, ref bool changed) {
		float target = _checked ? 1f : 0f;
		changed |= Motion.Approach(ref _t, target, dt, 16f);
		// The base Step ORs this into its own return value, so frames continue until the knob
		// reaches the target.
		return _t != target;
	}

	protected override void OnPaint(PaintEventArgs e) {
		Graphics g = e.Graphics;
		PaintBackdrop(g);
		float s = S;
		float w = 44 * s, h = 22 * s, t = _t;
		// The track sits at the right edge with a 3*s margin; for example, at 96 DPI in a 120 px
		// wide control, track.X = 120 - 44 - 3 = 73.
		RectangleF track = new(Width - w - 3 * s, (Height - h) / 2f, w, h);
		float r = h / 2f;
		// Label first (right-aligned toward the pill)
		Rectangle label = new(0, 0, (int)(track.X - 10 * s), Height);
		DrawText(g, _checked ? "On" : "Off", Font, label, Faded(Theme.SecondaryText),
			TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
		// Rail → accent, re-lit by hover
		Color off = GlassPaint.Mix(Theme.Control, Theme.ControlHover, HoverT);
		Color on = GlassPaint.Mix(Theme.Accent, Theme.AccentHot, HoverT);
		GlassPaint.Fill(g, Faded(GlassPaint.Mix(off, on, t)), track, r);
		// The outline's alpha runs from 255 at t=0 down to 0 at t=1, so it is skipped once the
		// switch is fully on.
		if (t < 1)
			GlassPaint.Outline(g, Faded(Color.FromArgb(
				(int)(255 * (1 - t)), Theme.SecondaryText)), track, r, Math.Max(1, s));
		if (t > 0) {
			using GraphicsPath rail = GlassPaint.Round(track, r);
			using LinearGradientBrush hl = new(new RectangleF(track.X, track.Y - 1, track.Width, track.Height + 2),
				Color.FromArgb((int)(70 * t), 255, 255, 255), Color.FromArgb(0, 255, 255, 255), 90f);
			g.FillPath(hl, rail);
		}
		// Knob: grows when checked or hovered, shrinks while pressed
		float kd = (12f + 2f * t + 2f * HoverT - 1.5f * PressT) * s; // 14 checked
		float left = track.X + 5 * s, right = track.Right - 5 * s - kd;
		// Ease is smoothstep: t=0.25 gives 0.15625 and t=0.5 gives 0.5, so the knob starts and
		// stops gently.
		float cx = left + (right - left) * Ease(t);
		Color knob = GlassPaint.Mix(Theme.SecondaryText, Theme.Dark ? Theme.OnAccent : Color.White, t);
		using (SolidBrush b = new(Faded(knob)))
			g.FillEllipse(b, cx, track.Y + (h - kd) / 2f, kd, kd);
		PaintFocus(g, track, r);
	}

	private static float Ease(float t) => t * t * (3f - 2f * t);

	/// <summary>
	/// The base OnTap calls OnClick after a completed press, so a mouse tap toggles here. Focus
	/// comes first so that later Space/Enter presses reach OnKeyDown.
	/// </summary>
	protected override void OnClick(EventArgs e) {
		Focus();
		Toggle();
		base.OnClick(e);
	}

	protected override void OnKeyDown(KeyEventArgs e) {
		if (e.KeyCode is Keys.Space or Keys.Enter) {
			Toggle();
			e.Handled = true;
		}
		base.OnKeyDown(e);
	}

	protected override AccessibleObject CreateAccessibilityInstance() => new SwitchAccessible(this);

	private sealed class SwitchAccessible(GlassSwitch owner) : ControlAccessibleObject(owner) {
		public override AccessibleRole Role => AccessibleRole.CheckButton;
		public override AccessibleStates State => base.State |
			(owner.Checked ? AccessibleStates.Checked : 0);
		public override string DefaultAction => owner.Checked ? "Turn off" : "Turn on";
		public override string Value => owner.Checked ? "On" : "Off";
		public override void DoDefaultAction() => owner.Toggle();
	}
}
