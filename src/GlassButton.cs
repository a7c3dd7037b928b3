using System.ComponentModel;
using System.Drawing.Drawing2D;
using System.Windows.Forms.Design;

namespace DesktopRain;

/// <summary>How a <see cref="GlassButton"/> draws.</summary>
internal enum ButtonKind {
	/// <summary>Control fill, scrim hover.</summary>
	Standard,
	/// <summary>Accent fill with dark text.</summary>
	Accent,
	/// <summary>No fill at rest; fill on hover.</summary>
	Subtle,
	/// <summary>A Segoe MDL2 glyph: icon+label, or a 16px icon button when there is no text.</summary>
	Glyph
}

/// <summary>A rounded text button with spring hover/press, an accent variant, an optional
/// glyph, keyboard activation, and Button-role accessibility.</summary>
internal sealed class GlassButton : GlassControl {
	private ButtonKind _kind;
	private MenuGlyph _glyph;

	public GlassButton() { AccessibleRole = AccessibleRole.PushButton; }

	/// <summary>How the button draws (Standard, Accent, or Subtle); repaints on assignment.</summary>
	[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
	public ButtonKind Kind {
		get => _kind;
		set {
			_kind = value;
			Invalidate();
		}
	}

	/// <summary>A glyph beside the label (sized to this control's DPI).</summary>
	[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
	public MenuGlyph Glyph {
		get => _glyph;
		set {
			_glyph = value;
			Invalidate();
		}
	}

	/// <summary>Width that fits the current text (and glyph) at this control's DPI.</summary>
	public int PreferredWidth =>
		(int)(GlassPaint.TextWidth(Text, Font) +
			(Glyph != MenuGlyph.None ? 26f * S : 0) + 32f * S);

	protected override void OnPaint(PaintEventArgs e) {
		Graphics g = e.Graphics;
		PaintBackdrop(g);
		float s = S;
		float r = 8 * s;

		// The surface is transparent outside the path, so the fill is the visual.
		RectangleF button = new(0.5f, 0.5f, Width - 1, Height - 1);
		Color fill, text;
		if (!Enabled) {
			// A disabled Subtle button draws no fill at all.
			fill = _kind == ButtonKind.Subtle ? Color.Transparent : Theme.ControlPressed;
			text = Theme.DisabledText;
		} else if (_kind == ButtonKind.Accent) {
			fill = GlassPaint.Mix(GlassPaint.Mix(Theme.Accent, Theme.AccentHot, HoverT),
				Theme.Accent, PressT * 0.6f);
			text = Theme.OnAccent;
		} else {
			// Subtle starts from a fully transparent control color, so the hover blend fades in
			// from nothing.
			Color rest = _kind == ButtonKind.Subtle ? Color.FromArgb(0, Theme.Control) : Theme.Control;
			fill = GlassPaint.Mix(GlassPaint.Mix(rest, Theme.ControlHover, HoverT),
				Theme.ControlPressed, PressT);
			text = Theme.Text;
		}
		GlassPaint.Fill(g, fill, button, r);
		if (Enabled && _kind != ButtonKind.Subtle) {
			using GraphicsPath path = GlassPaint.Round(button, r);
			using LinearGradientBrush hl = new(new RectangleF(button.X, button.Y - 1,
					button.Width, button.Height + 2),
				Color.FromArgb(_kind == ButtonKind.Accent ? 60 : 30, 255, 255, 255),
				Color.FromArgb(0, 255, 255, 255), 90f);
			g.FillPath(hl, path);
		}
		if (_kind == ButtonKind.Standard)
			GlassPaint.Outline(g, Theme.ControlEdge, button, r, Math.Max(1, s));
		// The glyph and the text are centered together, with the glyph taking 24 px at 96 DPI.
		int contentWidth = GlassPaint.TextWidth(Text, Font) + (Glyph != MenuGlyph.None ? (int)(24f * s) : 0);
		int x = (Width - contentWidth) / 2;
		if (Glyph != MenuGlyph.None) {
			float gs = 16f * s;
			MenuIcons.Draw(g, Glyph, new RectangleF(x, (Height - gs) / 2f, gs, gs), text);
			x += (int)(24f * s);
		}
		// The text box runs to the right edge, and an ellipsis trims text that does not fit.
		DrawText(g, Text, Font, new Rectangle(x, 0, Width - x, Height),
			text, TextFormatFlags.Left | TextFormatFlags.VerticalCenter |
			TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
		// The button fills the control, so its ring goes just inside the edge; PaintFocus's 3 px
		// outside the shape would put it wholly outside the bounds, where it is clipped away.
		PaintFocus(g, RectangleF.Inflate(button, -5 * s, -5 * s), r - 5 * s);
	}

	/// <summary>Activates as if clicked (no-op while disabled).</summary>
	public void PerformClick() {
		// Calls OnClick directly, bypassing the mouse tap path, so keyboard activation raises
		// Click.
		if (Enabled) OnClick(EventArgs.Empty);
	}

	protected override void OnKeyDown(KeyEventArgs e) {
		if (e.KeyCode is Keys.Space or Keys.Enter) {
			PerformClick();
			e.Handled = true;
		}
		base.OnKeyDown(e);
	}
}
