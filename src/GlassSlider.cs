using System.ComponentModel;
using System.Drawing.Drawing2D;
using System.Windows.Forms.Design;

namespace DesktopRain;

/// <summary>The calibrated slider: a rail from <see cref="Minimum"/> (left, with
/// <see cref="Origin"/> filled from its anchor) to <see cref="Maximum"/> (right) with an
/// accent knob spring-eased on hover and press, arrow/Home/End/Page keyboard, wheel only when
/// focused, double-click-to-<see cref="Reset"/>, and an accessible value text.</summary>
internal sealed class GlassSlider : GlassControl {
	private float _value;
	private bool _dragging;

	public GlassSlider() { AccessibleRole = AccessibleRole.Slider; }

	/// <summary>Range floor (the rail's left end).</summary>
	[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
	public float Minimum { get; set; }
	/// <summary>Range ceiling (the rail's right end).</summary>
	[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
	public float Maximum { get; set; } = 1f;
	/// <summary>Where the fill starts; defaults to <see cref="Minimum"/>.</summary>
	[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
	public float? Origin { get; set; }
	/// <summary>Increment for snapping (applied on assignment) and the smallest keyboard step.</summary>
	[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
	public float StepSize { get; set; } = 0.01f;
	/// <summary>The default value; a dot marks it under the rail.</summary>
	[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
	public float? Default { get; set; }
	/// <summary>Accessible value rendering.</summary>
	[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
	public Func<float, string> Format { get; set; } = v => v.ToString("0.##");

	/// <summary>The current value, snapped to <see cref="StepSize"/> within range.</summary>
	[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
	public float Value {
		get => _value;
		set {
			// The value snaps to a StepSize multiple and is then clamped, e.g. 0.734 with step
			// 0.01 becomes 0.73. A zero StepSize makes the division non-finite.
			float snapped = Math.Clamp(MathF.Round(value / StepSize) * StepSize,
				Minimum, Maximum);
			// Equal values raise no event, so repeated drags to the same spot stay quiet.
			if (snapped == _value) return;
			_value = snapped;
			Invalidate();
			ValueChanged?.Invoke(this, EventArgs.Empty);
			if (IsHandleCreated) AccessibilityNotifyClients(AccessibleEvents.ValueChange, -1);
		}
	}

	/// <summary>Raised when <see cref="Value"/> changes (drag, wheel, or keyboard).</summary>
	public event EventHandler? ValueChanged;
	/// <summary>Raised on double-click or Delete/Backspace; the owner applies its own default.</summary>
	public event EventHandler? Reset;

	private float KnobMargin => 11f * S;
	/// <summary>
	/// Maps the range onto the rail inset by the knob margin; the divisor floor keeps an empty
	/// range from dividing by zero.
	/// </summary>
	private float XOf(float value) => KnobMargin +
		(Width - 2f * KnobMargin) * (value - Minimum) / Math.Max(0.0001f, Maximum - Minimum);

	protected override void OnPaint(PaintEventArgs e) {
		Graphics g = e.Graphics;
		PaintBackdrop(g);
		float s = S, cy = Height / 2f, x = XOf(Value);
		RectangleF rail = new(KnobMargin, cy - 2 * s, Width - 2f * KnobMargin, 4 * s);
		GlassPaint.Fill(g, Faded(Theme.Rail), rail, 2 * s);
		float origin = XOf(Origin ?? Minimum);
		// The fill runs from the origin to the knob in either direction, so an origin mid-range
		// fills both ways.
		RectangleF fill = RectangleF.FromLTRB(Math.Min(origin, x), rail.Y,
			Math.Max(origin, x), rail.Bottom);
		GlassPaint.Fill(g, Faded(Theme.Accent), fill, 2 * s);
		if (Default is { } d) {
			float defaultX = XOf(d);
			using SolidBrush dot = new(Faded(Theme.SecondaryText));
			g.FillEllipse(dot, defaultX - 2 * s, rail.Bottom + 4 * s, 4 * s, 4 * s);
		}
		// Knob: shadow, fill, rim, and an accent center
		float r = 10 * s;
		GlassPaint.Fill(g, Theme.Shadow,
			new RectangleF(x - r, cy - r + 1.5f * s, 2 * r, 2 * r), r);
		using (SolidBrush knob = new(Theme.Knob))
			g.FillEllipse(knob, x - r, cy - r, 2 * r, 2 * r);
		GlassPaint.Outline(g, Theme.ControlEdge, new RectangleF(x - r, cy - r, 2 * r, 2 * r),
			r, Math.Max(1, s));
		float centerRadius = (5.5f + 1.5f * HoverT - 1.5f * PressT) * s;
		using (SolidBrush accent = new(Faded(GlassPaint.Mix(Theme.Accent, Theme.AccentHot, HoverT))))
			g.FillEllipse(accent, x - centerRadius, cy - centerRadius, 2 * centerRadius, 2 * centerRadius);
		PaintFocus(g, new RectangleF(x - r, cy - r, 2 * r, 2 * r), r);
	}

	private void SetFromX(float x) {
		// The pointer position is clamped onto the rail; the width floor handles a control
		// narrower than its margins.
		float t = Math.Clamp((x - KnobMargin) / Math.Max(1, Width - 2f * KnobMargin), 0f, 1f);
		Value = Minimum + t * (Maximum - Minimum);
	}

	/// <summary>
	/// The keyboard step is 1/50 of the range but never less than StepSize, e.g. range 0..1 gives
	/// 0.02.
	/// </summary>
	private float Nudge => Math.Max(StepSize, (Maximum - Minimum) / 50f);

	protected override void OnMouseDown(MouseEventArgs e) {
		Focus();
		// The second press of a double-click resets the value and starts no drag.
		if (e.Button == MouseButtons.Left && e.Clicks >= 2) Reset?.Invoke(this, EventArgs.Empty);
		else if (e.Button == MouseButtons.Left) {
			_dragging = true;
			// Capture keeps move and up events coming while the pointer is dragged outside the
			// control.
			Capture = true;
			SetFromX(e.X);
		}
		base.OnMouseDown(e);
	}

	protected override void OnMouseMove(MouseEventArgs e) {
		if (_dragging) SetFromX(e.X);
		base.OnMouseMove(e);
	}

	protected override void OnMouseUp(MouseEventArgs e) {
		_dragging = false;
		Capture = false;
		base.OnMouseUp(e);
	}

	/// <summary>
	/// Arrow and paging keys would otherwise move focus rather than reach OnKeyDown.
	/// </summary>
	protected override bool IsInputKey(Keys keyData) => keyData is
		Keys.Left or Keys.Right or Keys.Up or Keys.Down or Keys.PageUp or Keys.PageDown
		or Keys.Home or Keys.End || base.IsInputKey(keyData);

	protected override void OnKeyDown(KeyEventArgs e) {
		switch (e.KeyCode) {
			case Keys.Left or Keys.Down: Value -= Nudge; break;
			case Keys.Right or Keys.Up: Value += Nudge; break;
			case Keys.PageDown: Value -= Nudge * 5f; break;
			case Keys.PageUp: Value += Nudge * 5f; break;
			case Keys.Home: Value = Minimum; break;
			case Keys.End: Value = Maximum; break;
			case Keys.Back or Keys.Delete: Reset?.Invoke(this, EventArgs.Empty); break;
		}
		base.OnKeyDown(e);
	}

	protected override void OnMouseWheel(MouseEventArgs e) {
		// Only while focused, so the wheel otherwise scrolls the page; the pattern match
		// guards against arguments that are not HandledMouseEventArgs.
		if (Focused) {
			// Each wheel notch moves one Nudge regardless of the size of Delta.
			Value += Math.Sign(e.Delta) * Nudge;
			if (e is HandledMouseEventArgs h) h.Handled = true;
		}
		base.OnMouseWheel(e);
	}

	protected override AccessibleObject CreateAccessibilityInstance() => new SliderAccessible(this);

	private sealed class SliderAccessible(GlassSlider owner) : ControlAccessibleObject(owner) {
		public override AccessibleRole Role => AccessibleRole.Slider;
		public override string? Value {
			get => owner.Format(owner.Value);
			set {
				// "100%" → 1, "0.72" → as is
				if (float.TryParse(value?.TrimEnd('%'), out float v))
					owner.Value = value!.EndsWith('%') ? v / 100f : v;
			}
		}
	}
}
