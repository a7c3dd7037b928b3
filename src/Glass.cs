/*
 * Four custom-painted controls on a shared GlassControl base: a horizontal segmented choice, a
 * text field wrapping a native TextBox, a vertical navigation list and a thin scroll bar driven by
 * a GlassScrollView. The list controls recompute their geometry from the current size and scale on
 * every paint, hit test and accessibility query instead of caching it. A click or key goes to
 * Pick, which sets SelectedIndex and raises Picked. SelectedIndex calls Animate, and StepMore then
 * moves the highlight toward the new target over later steps. Accessible child objects read the
 * owner's private lists live, so screen readers see the same items and selection as the painted
 * surface.
 */
using System.ComponentModel;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Runtime.InteropServices;
using System.Windows.Forms.VisualStyles;

namespace DesktopRain;

/// <summary>A themed segmented choice.</summary>
internal sealed class GlassSegmented : GlassControl
{
    public GlassSegmented() => AccessibleRole = AccessibleRole.List;

    /// <summary>
    /// Each entry's position in this list is the index used by SelectedIndex, Picked, the segment
    /// rectangles and the accessible children.
    /// </summary>
    private readonly List<(string Text, MenuGlyph Glyph)> _options = [];
    /// <summary>
    /// -1 means nothing is selected, and then no pill is drawn.
    /// </summary>
    private int _selected = -1;
    private int _hover = -1;
    /// <summary>
    /// Animated pill position in client pixels. A _pillW of zero or less means the pill has not
    /// been placed, so the next step or paint snaps it onto its target instead of sliding it.
    /// </summary>
    private float _pillX;
    private float _pillW;

    /// <summary>
    /// _selected is not clamped here; if the new list is shorter, an out-of-range selection just
    /// paints no pill and reports no accessible value.
    /// </summary>
    public void SetOptions(IEnumerable<(string Text, MenuGlyph Glyph)> options)
    {
        _options.Clear();
        _options.AddRange(options);
        Invalidate();
    }

    public int Count => _options.Count;

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public int SelectedIndex
    {
        get => _selected;
        // An equal value returns before any animation or accessibility event. The setter does not
        // check the range and does not raise Picked; only Pick notifies listeners.
        set
        {
            if (value == _selected) return;
            _selected = value;
            Animate();
            if (IsHandleCreated) AccessibilityNotifyClients(AccessibleEvents.Selection, value);
        }
    }

    public event Action<int>? Picked;

    /// <summary>
    /// IndexAt returns -1 for misses, so clicks in gaps and margins stop here. Picked is raised
    /// even when the index is already selected.
    /// </summary>
    private void Pick(int index)
    {
        if (index < 0 || index >= _options.Count || !Enabled) return;
        SelectedIndex = index;
        Picked?.Invoke(index);
    }

    /// <summary>
    /// A 4*s inset on each side plus every segment's natural width. With s = 1 and two plain
    /// options whose text is 40 and 60 px wide: 8 + 68 + 88 = 164.
    /// </summary>
    public int NaturalWidth
    {
        get
        {
            int width = (int)(8 * S);
            for (int i = 0; i < _options.Count; i++) width += Natural(i);
            return width;
        }
    }

    /// <summary>
    /// Text width plus 28*s of padding, plus 24*s when a glyph is shown; OnPaint uses 22*s of that
    /// for the icon and its gap.
    /// </summary>
    private int Natural(int i)
    {
        float s = S;
        bool hasIcon = _options[i].Glyph is not MenuGlyph.None;
        return GlassPaint.TextWidth(_options[i].Text, Font)
               + (int)((hasIcon ? 24 * s : 0) + 28 * s);
    }

    /// <summary>
    /// Spare width is shared out evenly; a shortfall scales every segment down in proportion. With
    /// Width 208 and s = 1 the track is 200. Naturals of 68 and 88 leave 22 extra each, giving 90
    /// and 110. Naturals of 100 and 150 give fit = 0.8, giving 80 and 120.
    /// </summary>
    private List<RectangleF> Segments()
    {
        float s = S;
        float inset = 4 * s;
        float total = Width - 2 * inset;

        float naturalTotal = 0;
        float[] natural = new float[_options.Count];
        for (int i = 0; i < natural.Length; i++) naturalTotal += natural[i] = Natural(i);
        float extra = natural.Length == 0 ? 0f : (total - naturalTotal) / natural.Length;
        float fit = naturalTotal > total ? total / Math.Max(1f, naturalTotal) : 1f;

        var rects = new List<RectangleF>();
        float x = inset;
        foreach (float naturalWidth in natural)
        {
            float width = fit < 1f ? naturalWidth * fit : naturalWidth + extra;
            rects.Add(new RectangleF(x, inset, width, Height - 2 * inset));
            x += width;
        }
        return rects;
    }

    /// <summary>
    /// The target is recomputed on each step, so a resize during the slide retargets the pill. The
    /// first placement snaps and stops; otherwise this returns true until both position and width
    /// reach the target.
    /// </summary>
    protected override bool StepMore(float dt, ref bool changed)
    {
        var segments = Segments();
        if (_selected < 0 || _selected >= segments.Count) return false;
        var target = segments[_selected];
        if (_pillW <= 0)
        {
            _pillX = target.X;
            _pillW = target.Width;
            changed = true;
            return false;
        }
        changed |= Motion.Approach(ref _pillX, target.X, dt, 16f);
        changed |= Motion.Approach(ref _pillW, target.Width, dt, 16f);
        return _pillX != target.X || _pillW != target.Width;
    }

    protected override void OnResize(EventArgs e)
    {
        // Clearing the width makes the pill snap to the resized segments rather than slide in from
        // stale coordinates.
        _pillW = 0;
        Animate();
        base.OnResize(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        PaintBackdrop(g);
        float s = S;
        float radius = 10 * s;
        float inner = 7 * s;

        // The half-pixel inset puts a one-pixel outline on pixel centers so it is not blurred
        // across two rows.
        var track = new RectangleF(.5f, .5f, Width - 1f, Height - 1f);
        GlassPaint.Fill(g, Theme.Control, track, radius);
        GlassPaint.Outline(g, Theme.ControlEdge, track, radius, Math.Max(1, s));

        var segments = Segments();
        // Hover is not shown on the selected segment or while disabled.
        if (_hover >= 0 && _hover < segments.Count && _hover != _selected && Enabled)
            GlassPaint.Fill(g, Theme.ControlHover, segments[_hover], inner);

        if (_selected >= 0 && _selected < segments.Count)
        {
            // This snaps the pill as StepMore does, so a paint that comes before any animation
            // step still shows the pill in place.
            if (_pillW <= 0)
            {
                _pillX = segments[_selected].X;
                _pillW = segments[_selected].Width;
            }
            var pill = new RectangleF(_pillX, segments[_selected].Y, _pillW, segments[_selected].Height);
            GlassPaint.Fill(g, Faded(Theme.Accent), pill, inner);
            // The gradient rectangle is padded one pixel above and below so the rounded path stays
            // inside the gradient's range: white at alpha 64 at the top, fading to clear at the
            // bottom.
            using (var sheen = GlassPaint.Round(pill, inner))
            using (var lit = new LinearGradientBrush(
                new RectangleF(pill.X, pill.Y - 1, pill.Width, pill.Height + 2),
                Color.FromArgb(64, 255, 255, 255), Color.FromArgb(0, 255, 255, 255), 90f))
                g.FillPath(lit, sheen);
            PaintFocus(g, pill, inner);
        }

        for (int i = 0; i < segments.Count; i++)
        {
            var segment = segments[i];
            // Only the selected segment gets a blend. It is 1 when the pill's left edge sits on
            // the segment and falls to 0 a full segment width away. With width 100 and the pill 30
            // px off, progress is 0.7, so the text is mostly OnAccent.
            float progress = _selected == i
                ? Math.Clamp(1f - MathF.Abs(_pillX - segment.X) / Math.Max(1, segment.Width), 0f, 1f)
                : 0f;
            var color = !Enabled ? Theme.DisabledText
                        : GlassPaint.Mix(Theme.Text, Theme.OnAccent, progress);

            string text = _options[i].Text;
            MenuGlyph glyph = _options[i].Glyph;
            int iconWidth = glyph is not MenuGlyph.None ? (int)(22 * s) : 0;
            int contentWidth = GlassPaint.TextWidth(text, Font) + iconWidth;
            // Icon and text are centered as one block but start at least 6*s in. Wider content
            // runs to 4*s short of the right edge and is cut with an ellipsis.
            float x = segment.X + Math.Max(6 * s, (segment.Width - contentWidth) / 2);

            if (glyph is not MenuGlyph.None)
            {
                float icon = 16 * s;
                MenuIcons.Draw(g, glyph, new RectangleF(x, segment.Y + (segment.Height - icon) / 2, icon, icon), color);
                x += 22 * s;
            }
            DrawText(g, text, Font,
                Rectangle.Round(RectangleF.FromLTRB(x, segment.Y, segment.Right - 4 * s, segment.Bottom)),
                color, TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        }
    }

    /// <summary>
    /// Points in the inset margin, or outside every segment, yield -1.
    /// </summary>
    private int IndexAt(Point p)
    {
        var segments = Segments();
        for (int i = 0; i < segments.Count; i++) if (segments[i].Contains(p)) return i;
        return -1;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        int hover = IndexAt(e.Location);
        if (hover != _hover) { _hover = hover; Invalidate(); }
        base.OnMouseMove(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        _hover = -1;
        Invalidate();
        base.OnMouseLeave(e);
    }

    /// <summary>
    /// Focusing on press lets the arrow keys work after a click; the selection itself happens in
    /// OnTap.
    /// </summary>
    protected override void OnMouseDown(MouseEventArgs e)
    {
        Focus();
        base.OnMouseDown(e);
    }

    protected override void OnTap(MouseEventArgs e) => Pick(IndexAt(e.Location));

    /// <summary>
    /// WinForms treats arrow keys as dialog navigation unless IsInputKey claims them, so without
    /// this OnKeyDown would never see Left and Right.
    /// </summary>
    protected override bool IsInputKey(Keys keyData)
    {
        bool horizontal = keyData is Keys.Left or Keys.Right or Keys.Home or Keys.End;
        return horizontal || base.IsInputKey(keyData);
    }

    /// <summary>
    /// With nothing selected, both Left and Right pick index 0. With no options, Right, End and
    /// Left all produce an index that Pick rejects.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
        switch (e.KeyCode)
        {
            case Keys.Left: Pick(Math.Max(0, _selected - 1)); break;
            case Keys.Right: Pick(Math.Min(_options.Count - 1, _selected + 1)); break;
            case Keys.Home: Pick(0); break;
            case Keys.End: Pick(_options.Count - 1); break;
        }
        base.OnKeyDown(e);
    }

    protected override AccessibleObject CreateAccessibilityInstance() => new ChoicesAccessible(this);

    /// <summary>
    /// Exposes the options as list children; Value is the selected option's text, or null when
    /// nothing valid is selected.
    /// </summary>
    private sealed class ChoicesAccessible(GlassSegmented control) : ControlAccessibleObject(control)
    {
        public override AccessibleRole Role => AccessibleRole.List;
        public override int GetChildCount() => control._options.Count;
        public override AccessibleObject? GetChild(int index)
            => index >= 0 && index < control._options.Count ? new Choice(control, this, index) : null;
        public override string? Value => control._selected >= 0 && control._selected < control._options.Count
            ? control._options[control._selected].Text : null;
    }

    /// <summary>
    /// Accessible wrapper for one option; it keeps only the index and reads name, state and bounds
    /// from the owner on each call.
    /// </summary>
    private sealed class Choice : AccessibleObject
    {
        private readonly GlassSegmented owner;
        private readonly AccessibleObject parent;
        private readonly int index;

        public Choice(GlassSegmented owner, AccessibleObject parent, int index)
        {
            this.owner = owner;
            this.parent = parent;
            this.index = index;
        }

        public override string Name => owner._options[index].Text;
        public override AccessibleRole Role => AccessibleRole.RadioButton;
        public override AccessibleObject Parent => parent;
        public override AccessibleStates State => AccessibleStates.Selectable | AccessibleStates.Focusable
                                                  | (owner._selected == index ? AccessibleStates.Selected | AccessibleStates.Checked : AccessibleStates.None);

        public override Rectangle Bounds
        {
            get
            {
                var segments = owner.Segments();
                // Bounds come from the live segment layout, converted to screen coordinates; an
                // index past the segments gives an empty rectangle.
                return index >= segments.Count ? Rectangle.Empty : owner.RectangleToScreen(Rectangle.Round(segments[index]));
            }
        }

        public override string DefaultAction => "Select";
        /// <summary>
        /// Routed through Pick, so selecting from assistive technology raises Picked just as a
        /// click does.
        /// </summary>
        public override void DoDefaultAction() => owner.Pick(index);
    }
}

/// <summary>Single-line translucent text input with native editing.</summary>
internal sealed class GlassTextField : GlassControl
{
    /// <summary>
    /// The wrapper is neither selectable nor a tab stop, so focus goes to the inner TextBox. Its
    /// focus changes trigger a repaint, which switches the underline style. Calling OnThemeChanged
    /// here applies the theme colors before the first paint.
    /// </summary>
    public GlassTextField()
    {
        SetStyle(ControlStyles.Selectable, false);
        TabStop = false;
        Cursor = Cursors.IBeam;
        Box = new TextBox { BorderStyle = BorderStyle.None, AutoSize = false };
        Box.GotFocus += (_, _) => Invalidate();
        Box.LostFocus += (_, _) => Invalidate();
        Controls.Add(Box);
        OnThemeChanged();
    }

    /// <summary>
    /// Exposed so callers read and edit the text and subscribe to TextBox events directly.
    /// </summary>
    public TextBox Box { get; }

    protected override void OnThemeChanged()
    {
        Box.BackColor = Theme.Field;
        Box.ForeColor = Theme.Text;
    }

    /// <summary>
    /// The box height in OnLayout depends on the font, so layout is rerun after the font is
    /// forwarded.
    /// </summary>
    protected override void OnFontChanged(EventArgs e)
    {
        Box.Font = Font;
        PerformLayout();
        base.OnFontChanged(e);
    }

    /// <summary>
    /// The box is inset 12*s at left and right (at least 10 px wide) and vertically centered on one
    /// line. Its height is capped so its bottom stays 3*s above the control's bottom. With Height
    /// 36, a 16 px line and s = 1: top 10, height min(22, 23) = 22.
    /// </summary>
    protected override void OnLayout(LayoutEventArgs e)
    {
        float s = S;
        int lineH = Box.Font.Height;
        int height = lineH + (int)(6 * s);
        Box.SetBounds((int)(12 * s), (Height - lineH) / 2,
            Math.Max(10, Width - (int)(24 * s)), Math.Min(height, Height - (Height - lineH) / 2 - (int)(3 * s)));
        base.OnLayout(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        PaintBackdrop(g);
        float s = S;
        float radius = 8 * s;
        var outer = new RectangleF(.5f, .5f, Width - 1f, Height - 1f);
        GlassPaint.Fill(g, Theme.Field, outer, radius);
        // The outline leans up to 40% toward SecondaryText as the pointer hovers.
        GlassPaint.Outline(g, GlassPaint.Mix(Theme.FieldEdge, Theme.SecondaryText, HoverT * .4f),
            outer, radius, Math.Max(1, s));
        bool focused = Box.Focused;
        // The underline is clipped to the rounded outline so it follows the corners. Save and
        // Restore keep that clip from affecting later painting. Focused, it is a 2*s accent bar;
        // otherwise a thinner translucent line.
        using (var clip = GlassPaint.Round(outer, radius))
        {
            GraphicsState state = g.Save();
            g.SetClip(clip, CombineMode.Intersect);
            float lineHeight = focused ? 2 * s : Math.Max(1, s);
            using (var line = new SolidBrush(focused
                ? Theme.Accent : Color.FromArgb(150, Theme.SecondaryText)))
                g.FillRectangle(line, outer.X, outer.Bottom - lineHeight, outer.Width, lineHeight);
            g.Restore(state);
        }
    }

    /// <summary>
    /// A click anywhere in the padding focuses the box and puts the caret after the last character.
    /// </summary>
    protected override void OnMouseDown(MouseEventArgs e)
    {
        Box.Focus();
        Box.SelectionStart = Box.TextLength;
        base.OnMouseDown(e);
    }
}

/// <summary>Vertical primary navigation rendered in one custom-painted, keyboard-operable surface.</summary>
internal sealed class GlassNav : GlassControl
{
    public GlassNav() => AccessibleRole = AccessibleRole.PageTabList;

    /// <summary>
    /// Rows are 42*s tall. SetItems sizes the control to exactly one row per item, using the scale
    /// in effect at that call.
    /// </summary>
    public float ItemHeight => 42 * S;

    private readonly List<(string Text, MenuGlyph Glyph)> _items = [];
    /// <summary>
    /// Starts at 0, so the first item is selected by default, unlike the segmented control's -1.
    /// </summary>
    private int _selected;
    private int _hover = -1;

    public void SetItems(IEnumerable<(string Text, MenuGlyph Glyph)> items)
    {
        _items.Clear();
        _items.AddRange(items);
        Height = (int)(ItemHeight * _items.Count);
        Invalidate();
    }

    /// <summary>
    /// Replaces only the glyph. An unchanged glyph or a bad index returns without repainting.
    /// </summary>
    public void SetGlyph(int index, MenuGlyph glyph)
    {
        if (index < 0 || index >= _items.Count || _items[index].Glyph == glyph) return;
        _items[index] = (_items[index].Text, glyph);
        Invalidate();
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public int SelectedIndex
    {
        get => _selected;
        set
        {
            if (value == _selected) return;
            _selected = value;
            Animate();
            if (IsHandleCreated) AccessibilityNotifyClients(AccessibleEvents.Selection, value);
        }
    }

    public event Action<int>? Picked;

    /// <summary>
    /// Unlike GlassSegmented, Picked is raised only when the selection actually changes, and
    /// Enabled is not checked.
    /// </summary>
    private void Pick(int index)
    {
        if (index < 0 || index >= _items.Count) return;
        bool change = index != _selected;
        SelectedIndex = index;
        if (change) Picked?.Invoke(index);
    }

    /// <summary>
    /// Fractional row index of the sliding highlight; -1 marks it unplaced. Moving from row 0 to
    /// row 3 passes through values such as 1.5, which draws the highlight between rows 1 and 2.
    /// </summary>
    private float _pill = -1f;

    /// <summary>
    /// Snaps on first placement, then approaches the selected row at rate 15 and returns true until
    /// it arrives.
    /// </summary>
    protected override bool StepMore(float dt, ref bool changed)
    {
        if (_pill < 0)
        {
            _pill = _selected;
            changed = true;
            return false;
        }
        changed |= Motion.Approach(ref _pill, _selected, dt, 15f);
        return _pill != _selected;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        PaintBackdrop(g);
        float s = S;
        float row = ItemHeight;
        float radius = 8 * s;
        if (_pill < 0) _pill = _selected;

        if (_hover >= 0 && _hover != _selected)
            GlassPaint.Fill(g, Color.FromArgb((int)(Theme.Control.A * .9f), Theme.Control), Row(_hover), radius);

        // Drawn at the animated row rather than the selected one, with the same 3*s top and bottom
        // inset as Row.
        var highlight = new RectangleF(0, _pill * row + 3 * s, Width, row - 6 * s);
        GlassPaint.Fill(g, Theme.ControlHover, highlight, radius);
        using (var sheen = GlassPaint.Round(highlight, radius))
        using (var lit = new LinearGradientBrush(
            new RectangleF(highlight.X, highlight.Y - 1, highlight.Width, highlight.Height + 2),
            Color.FromArgb(Theme.Dark ? 26 : 120, 255, 255, 255), Color.FromArgb(0, 255, 255, 255), 90f))
            g.FillPath(lit, sheen);
        GlassPaint.Outline(g, Theme.ControlEdge, highlight, radius, Math.Max(1, s));

        float movement = MathF.Abs(_pill - _selected);
        // The accent bar stretches while moving: 16*s at rest, growing to 30*s once the highlight
        // is half a row or more away. At 0.25 rows away it is (16 + 14 * 0.5) * s = 23*s.
        float indicatorHeight = (16 + 14 * Math.Min(1f, movement * 2)) * s;
        GlassPaint.Fill(g, Theme.Accent,
            new RectangleF(5 * s, highlight.Y + (highlight.Height - indicatorHeight) / 2,
                3 * s, indicatorHeight), 1.5f * s);

        for (int i = 0; i < _items.Count; i++)
        {
            var rect = Row(i);
            float icon = 18 * s;
            MenuIcons.Draw(g, _items[i].Glyph, new RectangleF(rect.X + 18 * s,
                rect.Y + (rect.Height - icon) / 2, icon, icon),
                i == _selected ? Theme.Accent : Theme.Text);
            var textRect = Rectangle.Round(RectangleF.FromLTRB(rect.X + 50 * s, rect.Y, rect.Right - 8 * s, rect.Bottom));
            DrawText(g, _items[i].Text, Font, textRect, Theme.Text,
                TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        }
        // The focus cue is drawn on the selected row's final position, not on the moving
        // highlight.
        if (_selected >= 0) PaintFocus(g, Row(_selected), radius);
    }

    private RectangleF Row(int i) => new(0, i * ItemHeight + 3 * S, Width, ItemHeight - 6 * S);

    /// <summary>
    /// The row is found by integer division; points below the last row clamp to the last item. With
    /// no items, Min gives -1. With ItemHeight 42, y = 100 maps to row 2.
    /// </summary>
    private int IndexAt(Point p)
        => p.Y < 0 || p.X < 0 || p.X >= Width ? -1 : Math.Min(_items.Count - 1, (int)(p.Y / ItemHeight));

    protected override void OnMouseMove(MouseEventArgs e)
    {
        int hover = IndexAt(e.Location);
        if (hover != _hover) { _hover = hover; Invalidate(); }
        base.OnMouseMove(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        _hover = -1;
        Invalidate();
        base.OnMouseLeave(e);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        Focus();
        base.OnMouseDown(e);
    }

    protected override void OnTap(MouseEventArgs e) => Pick(IndexAt(e.Location));

    protected override bool IsInputKey(Keys keyData)
    {
        bool nav = keyData is Keys.Up or Keys.Down or Keys.Home or Keys.End;
        return nav || base.IsInputKey(keyData);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        switch (e.KeyCode)
        {
            // At either end the index is clamped to the current row, and Pick then raises nothing
            // because nothing changed.
            case Keys.Up: Pick(Math.Max(0, _selected - 1)); break;
            case Keys.Down: Pick(Math.Min(_items.Count - 1, _selected + 1)); break;
            case Keys.Home: Pick(0); break;
            case Keys.End: Pick(_items.Count - 1); break;
        }
        base.OnKeyDown(e);
    }

    protected override AccessibleObject CreateAccessibilityInstance() => new NavAccessible(this);

    private sealed class NavAccessible(GlassNav control) : ControlAccessibleObject(control)
    {
        public override AccessibleRole Role => AccessibleRole.PageTabList;
        public override int GetChildCount() => control._items.Count;
        public override AccessibleObject? GetChild(int index)
            => index < 0 || index >= control._items.Count ? null : new Tab(control, this, index);
    }

    /// <summary>
    /// Accessible wrapper for one navigation item; state and bounds are read live from the owner.
    /// </summary>
    private sealed class Tab : AccessibleObject
    {
        private readonly GlassNav owner;
        private readonly AccessibleObject parent;
        private readonly int index;

        public Tab(GlassNav owner, AccessibleObject parent, int index)
        {
            this.owner = owner;
            this.parent = parent;
            this.index = index;
        }

        public override string Name => owner._items[index].Text;
        public override AccessibleRole Role => AccessibleRole.PageTab;
        public override AccessibleObject Parent => parent;
        public override AccessibleStates State =>
            AccessibleStates.Selectable | AccessibleStates.Focusable
            | (owner._selected == index ? AccessibleStates.Selected : AccessibleStates.None);
        public override Rectangle Bounds => owner.RectangleToScreen(Rectangle.Round(owner.Row(index)));
        public override string DefaultAction => "Open";
        public override void DoDefaultAction() => owner.Pick(index);
    }
}

/// <summary>
/// Custom thin vertical scroll bar bound directly to a scroll view.
/// </summary>
internal sealed class GlassScrollBar : GlassControl
{
    /// <summary>
    /// The view supplies both Range and Offset; the bar keeps no scroll position of its own.
    /// </summary>
    private readonly GlassScrollView _view;
    private bool _dragging;
    /// <summary>
    /// Distance from the thumb's top to the pointer at press, so the thumb does not jump to put its
    /// top under the cursor while dragging.
    /// </summary>
    private float _grab;

    public GlassScrollBar(GlassScrollView view)
    {
        _view = view;
        SetStyle(ControlStyles.Selectable, false);
        TabStop = false;
        Cursor = Cursors.Default;
    }

    /// <summary>
    /// The bar's own Height is used as the visible extent. The thumb is the visible share of the
    /// content, at least 36*s, and it slides over the free track in proportion to Offset. With
    /// Height 400, s = 1 and range 600: track 392, thumb 156.8, and at Offset 300 y = 4 + 235.2 *
    /// 0.5 = 121.6. With no range the thumb is empty, and the bar neither draws nor reacts to
    /// clicks.
    /// </summary>
    private RectangleF Thumb()
    {
        float range = _view.Range;
        if (range <= 0) return RectangleF.Empty;
        float s = S;
        float track = Height - 8 * s;
        float height = Math.Max(36 * s, track * Height / (Height + range));
        float y = 4 * s + (track - height) * _view.Offset / range;
        return new RectangleF(0, y, Width, height);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        PaintBackdrop(g);
        var thumb = Thumb();
        if (thumb.IsEmpty) return;
        float s = S;
        // The bar is 3*s wide at rest and up to 6*s when hovered or dragged, right-aligned 5*s
        // from the edge. Its alpha rises from 110 to 200 with hover.
        float width = (3 + 3 * Math.Max(HoverT, _dragging ? 1f : 0f)) * s;
        var bar = new RectangleF(Width - 5 * s - width, thumb.Y, width, thumb.Height);
        GlassPaint.Fill(g, Color.FromArgb((int)(110 + 90 * HoverT), Theme.SecondaryText), bar, width / 2);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        var thumb = Thumb();
        if (thumb.IsEmpty) return;
        // Only the vertical span counts for the thumb. A press above or below it pages the view by
        // 85% of the bar height toward the press.
        if (e.Y >= thumb.Y && e.Y <= thumb.Bottom)
        {
            _dragging = true;
            _grab = e.Y - thumb.Y;
            Capture = true;
        }
        else
        {
            _view.ScrollBy((e.Y < thumb.Y ? -1 : 1) * Height * .85f);
        }
        base.OnMouseDown(e);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (_dragging)
        {
            var thumb = Thumb();
            float s = S;
            float track = Height - 8 * s - thumb.Height;
            // Reverses the Thumb mapping: the thumb's new top, less the 4*s inset, as a share of
            // the free track, times Range. The track > 0 check avoids dividing by zero when the
            // thumb fills the track.
            if (track > 0) _view.ScrollTo((e.Y - _grab - 4 * s) / track * _view.Range, false);
        }
        base.OnMouseMove(e);
    }

    /// <summary>
    /// Ends the drag and repaints so the widened bar shrinks back.
    /// </summary>
    protected override void OnMouseUp(MouseEventArgs e)
    {
        _dragging = false;
        Capture = false;
        Invalidate();
        base.OnMouseUp(e);
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        // One standard wheel notch of 120 scrolls 96*s pixels; a positive delta scrolls up. The
        // event is marked handled when its args allow it, which keeps the parent from scrolling as
        // well.
        _view.ScrollBy(-e.Delta / 120f * 96 * S);
        if (e is HandledMouseEventArgs handled) handled.Handled = true;
        base.OnMouseWheel(e);
    }
}
