using System.Windows.Forms.Layout;
using Microsoft.Win32;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace DesktopRain;
/// <summary>
/// The settings window: a glass side panel with the pause button and the list of pages,
/// and the page itself in a scroll view beside it.
/// </summary>
sealed class SettingsWindow : Form, IGlassHost
{
	// Windows' own dark mode for the bits of the window it still draws itself: the thin
	// border, the caption and its buttons.
	const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
	// Windows 11 can paint the caption, its text and the border in colours of our own.
	const int DWMWA_BORDER_COLOR = 34, DWMWA_CAPTION_COLOR = 35, DWMWA_TEXT_COLOR = 36;
	[DllImport("dwmapi.dll")]
	static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

	const float WindowWidth = 900, WindowHeight = 640, SideWidth = 256;

	readonly Settings _s;
	readonly Action _commit;
	readonly AppActions _app;
	readonly bool _fixedTheme;
	GlassTheme _theme;
	readonly Font _body, _small, _strong, _heading, _hero;

	readonly GlassNav _nav = new();
	readonly GlassButton _pause = new() { TabIndex = 0 };
	readonly GlassScrollView _scroll;
	Bitmap? _backdrop;     // sky, behind the glass
	Bitmap? _drop, _bigDrop;
	bool _dropPaused;
	readonly List<Page> _pages = new();
	Page _current;
	bool _rebuildQueued;
	string _status = "";
	string _shape = "";

	// The page under construction.
	GlassPage _page = null!;
	readonly List<Action> _refreshers = new();
	int _y, _cardTop;
	bool _firstRow;

	bool _heroCard;

	public SettingsWindow(Settings settings, Action commit, AppActions app, GlassTheme? theme = null)
	{
		_s = settings;
		_commit = commit;
		_app = app;
		_fixedTheme = theme is not null;
		_theme = theme ?? GlassTheme.FromSystem();

		Text = "Desktop Rain settings";
		StartPosition = FormStartPosition.CenterScreen;
		FormBorderStyle = FormBorderStyle.FixedDialog;
		MaximizeBox = false;
		// Sizes are scaled by hand through S instead, from the window's DPI.
		AutoScaleMode = AutoScaleMode.None;
		ShowIcon = true;
		Icon = IconFactory.CreateIcon(false);   // the frosted raindrop, up close; the little glyphs are the page marks
		DoubleBuffered = true;

		// The form's own back is the darkest stop of the sky, so any edge that shows
		// through reads as part of the glass.
		BackColor = _theme.SkyBottom;

		_body = GlassPaint.MakeFont(10.5f, FontStyle.Regular, "Segoe UI Variable Text", "Segoe UI");
		_small = GlassPaint.MakeFont(9.5f, FontStyle.Regular, "Segoe UI Variable Small", "Segoe UI Variable Text", "Segoe UI");
		_strong = GlassPaint.MakeFont(10.5f, FontStyle.Regular, "Segoe UI Variable Text Semibold", "Segoe UI Semibold");
		_heading = GlassPaint.MakeFont(20f, FontStyle.Regular, "Segoe UI Variable Display Semib", "Segoe UI Semibold");
		_hero = GlassPaint.MakeFont(13f, FontStyle.Regular, "Segoe UI Variable Display Semib", "Segoe UI Semibold");
		Font = _body;

		// Sized to fit the working area of the screen the pointer is on.
		var area = Screen.FromPoint(Cursor.Position).WorkingArea;
		// The window keeps 32dp across and 72dp up and down clear of the screen edges, shrinking
		// below 900 by 640 on a small working area.
		ClientSize = new Size(
			Math.Min(S(WindowWidth), area.Width - S(32)),
			Math.Min(S(WindowHeight), area.Height - S(72)));

		// Created after the fonts and size are known because it takes the theme in its
		// constructor.
		_scroll = new GlassScrollView(_theme) { TabIndex = 2 };   // last, so after the header and navigation

		// Tab goes from the pause button to the navigation, then to the page itself.
		Controls.Add(_scroll);
		_pause.TabIndex = 0;
		_nav.TabIndex = 1;
		_nav.Font = _body;
		Controls.Add(_pause);
		Controls.Add(_nav);

		// Picked gives an index into _pages, so the nav items must always be built from that same
		// list.
		_nav.Picked += i => ShowPage(_pages[i]);
		_pause.Click += (_, _) =>
		{
			// While the licence is locked the pause button leads to the licence page instead of
			// toggling the weather.
			if (Licence.Locked) { ShowPage(Page.Licence); return; }   // the only control that stops running out
			app.TogglePause();
		};

		ApplyTheme();
		BuildNav();
		LayoutChrome();
		// A paid copy that isn't licensed yet opens on the licence page; every other copy opens on
		// the weather.
		_current = Licence.Paid && Licence.Current != Licence.State.Licensed ? Page.Licence : Page.Weather;
		ShowPage(_current);
		// Hooked last, so a status change can't reach a window whose page hasn't been built.
		_app.Sync.StatusChanged += OnSyncStatus;
		// Follows Windows between light and dark while the window is open.
		SystemEvents.UserPreferenceChanged += OnPreferenceChanged;
	}

	/// <summary>
	/// Turns a size in 96-dpi units into pixels for the display the window is on: at 144 dpi, S(20)
	/// is 30.
	/// </summary>
	int S(float value) => (int)MathF.Round(value * this.DeviceDpi / 96f);

	protected override void OnHandleCreated(EventArgs e)
	{
		base.OnHandleCreated(e);
		ApplyCaption();
		Refresh();   // catches up with a status change dropped while there was no handle
	}

	// Gives the caption and border the theme's colours. The handle doesn't exist yet when
	// the theme is first applied, so this runs again once it does.
	void ApplyCaption()
	{
		if (!IsHandleCreated) return;
		int dark = _theme.Dark ? 1 : 0;
		DwmSetWindowAttribute(Handle, DWMWA_USE_IMMERSIVE_DARK_MODE, ref dark, 4);
		// The caption, border and text colours are only set where rounded corners are available,
		// and need the sky to be rendered first to sample from.
		if (!MenuChrome.RoundedCorners || _backdrop is null) return;

		// The caption takes the colour of the sky's top row, sampled two thirds across.
		int bar = ColorTranslator.ToWin32(_backdrop.GetPixel(_backdrop.Width * 2 / 3, 0));
		DwmSetWindowAttribute(Handle, DWMWA_CAPTION_COLOR, ref bar, 4);
		int border = bar;
		DwmSetWindowAttribute(Handle, DWMWA_BORDER_COLOR, ref border, 4);
		int text = ColorTranslator.ToWin32(_theme.Text);
		DwmSetWindowAttribute(Handle, DWMWA_TEXT_COLOR, ref text, 4);
	}

	protected override void OnFormClosed(FormClosedEventArgs e)
	{
		// Unhooked here because SystemEvents and the sync object outlive this window, and would
		// otherwise keep calling into it after it's closed.
		_app.Sync.StatusChanged -= OnSyncStatus;
		SystemEvents.UserPreferenceChanged -= OnPreferenceChanged;
		base.OnFormClosed(e);
	}

	protected override void Dispose(bool disposing)
	{
		if (disposing)
		{
			_backdrop?.Dispose();
			_drop?.Dispose();
			_bigDrop?.Dispose();
			foreach (var f in new[] { _body, _small, _strong, _heading, _hero })
				f.Dispose();
		}
		base.Dispose(disposing);
	}

	// The live weather's status can change from another thread.
	void OnSyncStatus()
	{
		// The status event can arrive after the window has closed, or before its handle exists,
		// when InvokeRequired can't tell another thread; creating the handle refreshes instead.
		if (IsDisposed || !IsHandleCreated) return;
		// Refresh touches controls, so a call from another thread is posted to the window's own
		// thread rather than run there.
		if (InvokeRequired) BeginInvoke(Refresh);
		else Refresh();
	}

	void OnPreferenceChanged(object? sender, UserPreferenceChangedEventArgs e)
	{
		// A fixed theme passed in by the caller is kept whatever Windows changes to; only the
		// General and Color categories can change light or dark.
		if (_fixedTheme || e.Category is not (UserPreferenceCategory.General or UserPreferenceCategory.Color)) return;
		// BeginInvoke needs a handle; a change that arrives before the window exists or after it's
		// gone is dropped.
		if (IsDisposed || !IsHandleCreated) return;
		BeginInvoke(() =>
		{
			var theme = GlassTheme.FromSystem();
			// Checked again inside the posted call because the window may have closed between
			// posting and running. An unchanged theme is skipped, so a preference change that
			// doesn't touch the colours doesn't rebuild the page.
			if (IsDisposed || theme == _theme) return;
			_theme = theme;
			ApplyTheme();
			ShowPage(_current, keep: true);
			Invalidate(true);
		});
	}

	void ApplyTheme()
	{
		BackColor = _theme.SkyBottom;
		_nav.Theme = _theme;
		_pause.Theme = _theme;
		_scroll.SetTheme(_theme);
		RenderBackdrop();
		ApplyCaption();
	}

	// Brings the window up to date with the settings: a page whose shape changed is built
	// again, otherwise each control is asked to catch up.
	public void Refresh()
	{
		if (IsDisposed) return;
		UpdateChrome();
		// A changed shape means rows come or go, which the refreshers can't do, so the whole page
		// is built again; the refreshers aren't run here because the rebuild runs them itself.
		if (Shape(_current) != _shape) { QueueRebuild(); return; }
		// Copied first because a refresher can end up rebuilding the page, which clears and
		// refills _refreshers while it is being walked.
		foreach (var refresher in _refreshers.ToArray()) refresher();
	}

	/// <summary>
	/// One place every edit goes through: the settings are saved and passed on, and this
	/// window is brought up to date.
	/// </summary>
	void Changed() { _commit(); Refresh(); }

	/// <summary>
	/// Starts again from the licence, for the things that depend on it: the sections being
	/// shown, and the page that's open.
	/// </summary>
	public void Rebuild()
	{
		if (IsDisposed) return;
		BuildNav();
		// A locked licence always lands on the licence page; otherwise a page that's no longer
		// listed falls back to the weather.
		if (Licence.Locked) _current = Page.Licence;
		if (!_pages.Contains(_current)) _current = Page.Weather;
		ShowPage(_current, keep: true);
	}

	/// <summary>
	/// Builds the current page again once the message being handled is done, only once
	/// however often it's asked for in the meantime.
	/// </summary>
	void QueueRebuild()
	{
		if (_rebuildQueued) return;
		// Without a handle there is no message queue to post to, so the page is built straight
		// away instead.
		if (!IsHandleCreated) { ShowPage(_current, keep: true); return; }
		_rebuildQueued = true;
		BeginInvoke(() =>
		{
			if (!IsDisposed && _rebuildQueued) ShowPage(_current, keep: true);
		});
	}

	protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
	{
		// Ctrl+Tab and Ctrl+PageDown go to the next page, Ctrl+Shift+Tab and Ctrl+PageUp to
		// the one before, from whichever control happens to have the keyboard.
		var step = keyData is (Keys.Control | Keys.Tab) or (Keys.Control | Keys.PageDown) ? 1
			: keyData is (Keys.Control | Keys.Shift | Keys.Tab) or (Keys.Control | Keys.PageUp) ? -1 : 0;
		if (step == 0) return base.ProcessCmdKey(ref msg, keyData);

		// Adding the page count before the modulo keeps the index non-negative going backwards:
		// with 7 pages and the first one open, (0 - 1 + 7) % 7 lands on 6, the last page. If
		// _current isn't in the list, IndexOf gives -1 and a step of 1 lands on the first page.
		int landed = (_pages.IndexOf(_current) + step + _pages.Count) % _pages.Count;
		ShowPage(_pages[landed]);
		// Moving the keyboard to the navigation keeps the shortcut working when the control that
		// had focus was destroyed by the new page.
		_nav.Focus();                           // so the same key goes on to the next page
		return true;
	}

	// The sections that appear here depend on the licence.
	void BuildNav()
	{
		_pages.Clear();
		if (Licence.Paid) _pages.Add(Page.Licence);
		_pages.AddRange(new[] { Page.Weather, Page.Live, Page.Screen, Page.Sound, Page.Behaviour, Page.About });

		_nav.SetItems(_pages.Select(p => (Title(p), GlyphOf(p))));
		_nav.AccessibleName = "Settings pages";
		// A page that's not in the list selects the first item rather than none.
		_nav.SelectedIndex = Math.Max(0, _pages.IndexOf(_current));
	}

	// —— Layout ——

	Rectangle SidePanel => new(
		S(12), S(12), S(SideWidth) - S(20), ClientSize.Height - S(24));

	void LayoutChrome()
	{
		var panel = SidePanel;

		// The pause button and the navigation sit on the side panel; the page takes the rest.
		_pause.SetBounds(panel.X + S(14), panel.Y + S(86), panel.Width - S(28), S(40));
		_nav.SetBounds(panel.X + S(8), panel.Y + S(142), panel.Width - S(16), _nav.Height);
		_scroll.SetBounds(S(SideWidth), 0, ClientSize.Width - S(SideWidth), ClientSize.Height);
		RenderBackdrop();
	}

	protected override void OnResize(EventArgs e)
	{
		base.OnResize(e);
		// OnResize can run during construction before _scroll exists, and again at zero width
		// while minimised; both are skipped.
		if (_scroll is not null && ClientSize.Width > 0) LayoutChrome();
	}

	// The sky behind everything, with the side panel's glass card on it. Rendered once per
	// size or theme and then only copied.
	void RenderBackdrop()
	{
		// A zero-sized bitmap can't be made, so a minimised window keeps its old backdrop.
		if (ClientSize.Width <= 0 || ClientSize.Height <= 0) return;
		_backdrop?.Dispose();
		_backdrop = new(ClientSize.Width, ClientSize.Height, PixelFormat.Format32bppPArgb);
		using var g = Graphics.FromImage(_backdrop);
		float dpi = this.DeviceDpi / 96f;
		GlassPaint.Sky(g, ClientSize, _theme, dpi);
		GlassPaint.Card(g, SidePanel, 16 * dpi, _theme, dpi, null);
		Invalidate();
	}

	// A panel asking for the ground it stands on: the part of the sky at that point of
	// this window.
	public void PaintBackdrop(Graphics g, Rectangle area, Point at)
	{
		if (_backdrop is not null) GlassPaint.Blit(g, _backdrop, area, at, true);
	}

	// The backdrop is painted in OnPaint.
	protected override void OnPaintBackground(PaintEventArgs e) { }

	protected override void OnPaint(PaintEventArgs e)
	{
		var g = e.Graphics;
		PaintBackdrop(g, e.ClipRectangle, e.ClipRectangle.Location);
		var panel = SidePanel;
		int drop = S(40);
		bool paused = _s.Paused || Licence.Locked;
		// The drop is drawn again only when its size or its paused look changes; otherwise the
		// cached bitmap is reused.
		if (_drop is null || _drop.Width != drop || _dropPaused != paused)
		{
			_drop?.Dispose();
			_drop = IconFactory.DrawDrop(drop, paused);
			_dropPaused = paused;
		}

		g.DrawImage(_drop, panel.X + S(16), panel.Y + S(22), drop, drop);
		int textX = panel.X + S(66);
		int width = panel.Right - S(14) - textX;
		// The name and the line under it are measured, and the pair is set in the middle of
		// the drop's height.
		int nameH = GlassPaint.TextHeight("Desktop Rain", _hero, width, false);
		int statusH = GlassPaint.TextHeight("Ag", _small, width, false);
		// The name and status line, with 2dp between them, are centred on the 40dp drop: with a
		// 24px name and a 16px status line, top sits (40 - 24 - 2 - 16) / 2 = -1 from the drop's
		// top, so a pair taller than the drop rises above it.
		int top = panel.Y + S(22) + (drop - nameH - S(2) - statusH) / 2;
		TextRenderer.DrawText(g, "Desktop Rain", _hero, new Rectangle(textX, top, width, nameH),
			_theme.Text, TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
		TextRenderer.DrawText(g, _status, _small, new Rectangle(textX, top + nameH + S(2), width, S(20)),
			Licence.Locked ? _theme.Warning : _theme.SecondaryText,
			TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
		string version = "Version " + Updater.CurrentText + (Licence.Paid ? "" : "  ·  Personal edition");
		int versionH = GlassPaint.TextHeight(version, _small, panel.Width, false);
		TextRenderer.DrawText(g, version, _small,
			new Rectangle(panel.X + S(18), panel.Bottom - S(16) - versionH, panel.Width - S(30), versionH),
			_theme.SecondaryText, TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
	}

	void UpdateChrome()
	{
		string noun = TrayMenu.Noun(_s.Weather).ToLowerInvariant();
		bool locked = Licence.Locked;

		// A frozen window has only the one way out, back to the licence page.
		var (label, glyph, kind) = locked ? ("Bring the rain back", MenuGlyph.Sun, ButtonKind.Accent)
			: _s.Paused ? ($"Resume {noun}", MenuGlyph.Play, ButtonKind.Accent)
			: ($"Pause {noun}", MenuGlyph.Pause, ButtonKind.Standard);
		_pause.Text = label;
		_pause.Glyph = glyph;
		_pause.Kind = kind;
		_pause.AccessibleName = label;

		// If the weather page isn't listed, IndexOf gives -1; SetGlyph receives that as it is.
		int weatherIndex = _pages.IndexOf(Page.Weather);
		_nav.SetGlyph(weatherIndex, TrayMenu.GlyphFor(_s.Weather));

		// While following the real weather, the place it's following goes after the description.
		string place = _s.WeatherSync && _s.SyncPlace.Length > 0 ? "  ·  " + _s.SyncPlace.Split(',')[0] : "";
		string status = locked ? "The free trial has ended"
			: _s.Paused ? "Paused"
			: TrayMenu.Describe(_s) + place;
		// One invalidation for both things that could have changed: the line under the name, and
		// whether the drop beside it is paused, so the icon and its words never disagree.
		if (status != _status || _dropPaused != (_s.Paused || locked))
		{
			_status = status;
			// Only the top of the side panel, where the drop and the status line are, is
			// repainted.
			Invalidate(new Rectangle(0, 0, S(SideWidth), S(86)));
		}
	}

	// What about this page depends on the settings: rows appear and disappear with the
	// weather, the hotkey's warning and the licence, so the page is built again when this
	// changes.
	string Shape(Page page) => page switch
	{
		Page.Weather => $"{_s.Weather}|{_s.WeatherSync}|{_s.SyncPlace}",
		Page.Screen => $"{_s.Weather}|{_s.SleetIntensity}",
		Page.Sound => $"{_s.Weather}",
		Page.Behaviour => $"{_s.Hotkey && _app.HotkeyUnavailable()}",
		Page.Licence => $"{Licence.Current}|{(Licence.Current == Licence.State.Trial ? Licence.DaysLeft : 0)}",
		_ => "",
	};

	void ShowPage(Page page, bool keep = false)
	{
		// Cleared first, so a rebuild still waiting in the queue finds it false and does nothing
		// once this one has run.
		_rebuildQueued = false;
		// Keep only counts when the page being shown is the one already open; switching to another
		// page always starts at its top, with no focus carried over.
		keep &= page == _current;
		// A rebuild to change what a page shows doesn't kick the person off it: if the
		// control they were on survives the rebuild, they stay on it and carry on.
		string? wanted = keep && _scroll.ContainsFocus ? ActiveControl?.AccessibleName : null;
		_current = page;
		_nav.SelectedIndex = Math.Max(0, _pages.IndexOf(page));
		_refreshers.Clear();
		_page = new GlassPage(_theme) { Width = _scroll.PageWidth, Font = _body };
		_page.SuspendLayout();
		_y = S(30);

		switch (page)
		{
			case Page.Licence: LicencePage(); break;
			case Page.Weather: WeatherPage(); break;
			case Page.Live: LivePage(); break;
			case Page.Screen: ScreenPage(); break;
			case Page.Sound: SoundPage(); break;
			case Page.Behaviour: BehaviourPage(); break;
			case Page.About: AboutPage(); break;
		}

		_y += S(8);
		// A short page still fills the height of the view.
		_page.Finish(Math.Max(_y, _scroll.Height));
		_page.ResumeLayout(false);
		_scroll.SetPage(_page, keep);
		_shape = Shape(page);

		// Run once after the page is in place, so every watched text, switch and slider starts
		// from the current settings.
		foreach (var refresh in _refreshers) refresh();
		// If it's the page the person was editing, the control they were on is still there
		// under the same name, so that's where they get back to.
		if (wanted is not null && FindNamed(_page, wanted) is { } again) again.Focus();
		UpdateChrome();
	}

	static Control? FindNamed(Control root, string name)
	{
		foreach (Control child in root.Controls)
		{
			// Only a control that can take focus counts; a matching name on a hidden or disabled
			// control is passed over and the search goes deeper.
			if (child.AccessibleName == name && child.CanFocus) return child;
			if (FindNamed(child, name) is { } inside) return inside;
		}
		return null;
	}

	// The page column: headings, and the settings on glass cards. Cards hang 8dp in from
	// the page's left edge and 30dp in from its right; rows sit 20dp inside a card.
	int CardX => S(8);

	int CardRight => _page.Width - S(30);

	int RowLeft => CardX + S(20);

	int RowRight => CardRight - S(20);

	int TextX(bool icon = true) => RowLeft + (icon ? S(38) : 0);

	// The height of one line of text in this font.
	int LineHeight(Font font) => GlassPaint.TextHeight("Ag", font, 1000, false);

	void AddText(Rectangle bounds, Font font, Func<string> text, Func<Color> color, bool wrap = true, bool watch = false)
	{
		// Painted with the same text renderer as the rest of the window.
		var page = _page;
		var flags = wrap
			? TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding
			: TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding;
		page.AddItem(bounds, g => TextRenderer.DrawText(g, text(), font, bounds, color(), flags));
		if (!watch) return;
		// Words that can change without the page being built again are asked again on each
		// refresh, and only their own bounds are repainted when they differ.
		string last = text() + color().ToArgb();
		_refreshers.Add(() =>
		{
			string now = text() + color().ToArgb();
			if (now != last) { last = now; page.InvalidateItem(bounds); }
		});
	}

	void Heading(string title, string subtitle)
	{
		// The page's own title sits a little in from the card's edge.
		int x = CardX + S(4);
		AddText(new(x, _y, CardRight - x, GlassPaint.TextHeight(title, _heading, CardRight - x, true)), _heading, () => title, () => _theme.Text);
		_y += GlassPaint.TextHeight(title, _heading, CardRight - x, true) + S(4);
		AddText(new(x, _y, CardRight - x, GlassPaint.TextHeight(subtitle, _body, CardRight - x, true)), _body, () => subtitle, () => _theme.SecondaryText);
		_y += GlassPaint.TextHeight(subtitle, _body, CardRight - x, true) + S(24);
	}

	void BeginCard(string? caption = null, bool hero = false)
	{
		if (caption is not null)
		{
			// The caption over each group, on one line.
			int x = CardX + S(6);
			int width = CardRight - x;
			int h = LineHeight(_strong);
			AddText(new(x, _y, width, h), _strong, () => caption, () => _theme.Text, wrap: false);
			_y += h + S(10);
		}

		_cardTop = _y;
		_firstRow = true;
		_heroCard = hero;
		_y += S(4);
	}

	void EndCard()
	{
		_y += S(4);
		// A hero card is tinted; the rest are plain glass.
		_page.AddCard(new RectangleF(CardX, _cardTop, CardRight - CardX, _y - _cardTop), _heroCard ? _theme.Tint : null);
		_y += S(26);
	}

	// One thing the person can set: an optional icon or step number, a title, an optional
	// explanation and a control, either to the right of the text or under it. A row is as
	// tall as what it holds, and the control sits in the middle of it.
	Rectangle Row(MenuGlyph glyph, string title, string? note, Control? control, int controlWidth,
		int controlHeight, bool below = false, Func<string>? value = null, Func<string?>? warning = null,
		Func<string>? status = null, int step = 0, Func<Color>? titleColor = null)
	{
		var page = _page;
		if (!_firstRow)
			page.AddLine(RowLeft, RowRight, _y);
		_firstRow = false;

		int top = _y;
		_y += S(14);

		// A warning only takes a line when it has something to say; its page is built
		// again when that changes.
		if (warning?.Invoke() is null) warning = null;
		bool hasIcon = glyph != MenuGlyph.None || step > 0;
		int x = TextX(hasIcon);
		int width = control is null || below ? RowRight - x : RowRight - x - controlWidth - S(24);
		int titleHeight = value is null
			? GlassPaint.TextHeight(title, _body, width, true)
			: LineHeight(_body);                // the value is formatted to match, so one line
		int noteHeight = note is null ? 0 : GlassPaint.TextHeight(note, _small, width, true);
		int contentHeight = titleHeight + (note is null ? 0 : S(2) + noteHeight)
			+ (warning is null ? 0 : S(2) + LineHeight(_small))
			+ (status is null ? 0 : S(2) + LineHeight(_small));

		// A control beside the text reserves its own height; one below the text doesn't.
		int rowMid = control is null || below ? contentHeight : Math.Max(contentHeight, controlHeight);
		// The text block is centred vertically against the control when the control is taller.
		int contentTop = _y + (rowMid - contentHeight) / 2;

		AddText(new(x, contentTop, width, titleHeight), _body, () => title, titleColor ?? (() => _theme.Text));
		if (value is not null)
		{
			// The value in the accent colour beside the title.
			int labelWidth = GlassPaint.TextWidth(title, _body) + S(10);
			AddText(new(x + labelWidth, contentTop, Math.Max(0, width - labelWidth), titleHeight), _strong, value,
				() => _theme.Accent, wrap: false, watch: true);
		}
		int y = contentTop + titleHeight;
		if (note is not null)
		{
			AddText(new(x, y + S(2), width, noteHeight), _small, () => note, () => _theme.SecondaryText);
			y += S(2) + noteHeight;
		}
		if (warning is not null)
		{
			AddText(new(x, y + S(2), width, LineHeight(_small)), _small, () => warning() ?? "", () => _theme.Warning,
				wrap: false, watch: true);
			y += S(2) + LineHeight(_small);
		}
		if (status is not null)
		{
			AddText(new(x, y + S(2), width, LineHeight(_small)), _small, status, () => _theme.SecondaryText,
				wrap: false, watch: true);
		}

		// An icon is 20dp; a step is its number on a 26dp disc in the accent colour.
		if (hasIcon)
		{
			float size = S(step > 0 ? 26 : 20);
			// Beside a control the icon is centred on the whole row; otherwise it is centred on
			// the title's first line, so a wrapping title doesn't pull it down.
			float iconTop = below || control is null
				? contentTop + (Math.Min(titleHeight, LineHeight(_body)) - size) / 2f
				: _y + (rowMid - size) / 2f;
			var at = new RectangleF(RowLeft - (step > 0 ? S(3) : 0), iconTop, size, size);
			if (step > 0)
				page.AddItem(Rectangle.Ceiling(at), g =>
				{
					g.SmoothingMode = SmoothingMode.AntiAlias;
					GlassPaint.Fill(g, _theme.Accent, at, at.Width / 2f);
					TextRenderer.DrawText(g, step.ToString(), _strong, Rectangle.Round(at), _theme.OnAccent,
						TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
				});
			else
				page.AddItem(Rectangle.Ceiling(at), g => MenuIcons.Draw(g, glyph, at, _theme.Text));
		}

		if (control is not null)
		{
			if (below)
			{
				_y += rowMid + S(12);
				// A controlWidth of 0 below the text takes the row's whole width; any other width
				// is capped to it.
				control.SetBounds(x, _y, controlWidth > 0 ? Math.Min(controlWidth, RowRight - x) : RowRight - x, controlHeight);
				_y += controlHeight;
			}
			else
			{
				control.SetBounds(RowRight - controlWidth, _y + (rowMid - controlHeight) / 2, controlWidth, controlHeight);
				_y += rowMid;
			}
			// Names set by the caller are kept; the row only fills in the ones left empty, which
			// is also what FindNamed relies on after a rebuild.
			control.AccessibleName ??= title;
			if (note is not null) control.AccessibleDescription ??= note;
			page.Controls.Add(control);
		}
		else
		{
			_y += rowMid;
		}

		_y += S(14);
		return new Rectangle(CardX, top, CardRight - CardX, _y - top);
	}

	// A line of guidance under the last row, in the small font.
	void Underline(Func<string> text, Func<Color> color, int lines = 1)
	{
		// Pulled up by 6dp so the line sits close under the row's bottom padding.
		_y -= S(6);
		int height = LineHeight(_small) * lines;
		AddText(new(TextX(), _y, RowRight - TextX(), height), _small,
			text, color, wrap: lines > 1, watch: true);
		_y += height + S(14);
	}

	// —— The controls a row hangs the value on ——

	GlassSwitch Switch(MenuGlyph glyph, string title, string? note, Func<bool> get, Action<bool> set, Func<string?>? warning = null)
	{
		var toggle = new GlassSwitch { Theme = _theme, Font = _body, Checked = get() };
		// The row returned is the whole card-wide strip, which AddTarget makes clickable so a
		// click anywhere on it flips the switch.
		var r = Row(glyph, title, note, toggle, S(104), S(32), warning: warning);

		// The refresher below sets Checked from the settings, which raises CheckedChanged; without
		// this flag every refresh would save the settings again and call Changed, which refreshes
		// once more.
		bool syncing = false;       // a refresh setting the switch isn't an edit
		toggle.CheckedChanged += (_, _) => { if (!syncing) { set(toggle.Checked); Changed(); } };
		_refreshers.Add(() => { syncing = true; toggle.Checked = get(); syncing = false; });

		_page.AddTarget(r, () => { toggle.Focus(); toggle.Toggle(); });
		return toggle;
	}

	void Slider(MenuGlyph glyph, string title, string? note, float min, float max, float step,
		Func<float> get, Action<float> set, Func<float, string> format,
		float? origin = null, float? standard = null, Action? reset = null)
	{
		var slider = new GlassSlider { Theme = _theme, Font = _body, Minimum = min, Maximum = max,
			StepSize = step, Origin = origin, Default = standard, Format = format };
		slider.Value = get();

		Row(glyph, title, note, slider, S(250), S(32), value: () => format(get()));

		// Same guard as the switch: a value put back from the settings must not count as an edit.
		bool syncing = false;
		slider.ValueChanged += (_, _) => { if (!syncing) { set(slider.Value); Changed(); } };
		// Double-clicking the slider runs its own reset where it has one, and otherwise puts
		// it back to its default.
		slider.Reset += (_, _) =>
		{
			// A slider with neither a reset nor a default ignores the double-click and doesn't
			// call Changed.
			if (reset is not null) reset();
			else if (standard is { } taken) set(taken);
			else return;
			Changed();
		};
		_refreshers.Add(() => { syncing = true; slider.Value = get(); syncing = false; });
	}

	void Choice<T>(MenuGlyph glyph, string title, string? note, Func<T> get, Action<T> set,
		params (string Label, MenuGlyph Glyph, T Value)[] options)
	{
		var chips = new GlassSegmented { Theme = _theme, Font = _body };
		chips.SetOptions(options.Select(o => (o.Label, o.Glyph)));

		// In a row when they all fit, and below the title when they don't: measured from the
		// chips' own text.
		int naturalWidth = chips.NaturalWidth;
		// The chips go below the title when they'd leave the text less than 230dp.
		bool below = naturalWidth > RowRight - TextX() - S(230);
		Row(glyph, title, note, chips, below ? 0 : naturalWidth, S(38), below);

		chips.Picked += i => { set(options[i].Value); Changed(); };
		// FindIndex gives -1 when the current value matches no option, so no chip is selected.
		_refreshers.Add(() => chips.SelectedIndex = Array.FindIndex(options, o => EqualityComparer<T>.Default.Equals(o.Value, get())));
	}

	GlassButton Button(string text, ButtonKind kind = ButtonKind.Standard, MenuGlyph glyph = MenuGlyph.None) => new()
	{
		Theme = _theme, Text = text, Kind = kind, Glyph = glyph, Font = _body, AccessibleName = text,
	};

	// Controls placed along one line with gaps between them. width > 0 is a fixed size;
	// 0 takes the rest of the line.
	GlassGroup Group(int width, params (Control Control, int Width)[] parts)
	{
		var group = new GlassGroup { Size = new Size(width, S(36)) };
		int gap = S(8);
		// The fixed widths and all the gaps are added up; a part of width 0 contributes nothing,
		// so it gets what's left, but never less than 60dp.
		int fixedTotal = parts.Sum(p => p.Width) + gap * (parts.Length - 1);
		int x = 0;
		foreach (var (control, pw) in parts)
		{
			int w = pw > 0 ? pw : Math.Max(S(60), width - fixedTotal);
			control.SetBounds(x, 0, w, S(36));
			group.Controls.Add(control);
			x += w + gap;
		}
		return group;
	}

	// A manual choice stops following the real weather.
	void Manual(Action change)
	{
		// Turned off before the change so following the real weather can't put its own choice back
		// over the picked one.
		_s.WeatherSync = false;
		change();
	}

	// —— Pages ——

	void WeatherPage()
	{
		Heading("Weather", "What falls on your desktop, and how it looks.");
		BeginCard("What's falling");

		string? manualNote = _s.WeatherSync
			? $"Following the real weather{(_s.SyncPlace.Length > 0 ? " in " + _s.SyncPlace : "")}. Picking one here stops that."
			: null;
		Choice(TrayMenu.GlyphFor(_s.Weather), "Weather", manualNote,
			() => _s.Weather, w => TrayMenu.SetWeather(_s, w),
			("Rain", MenuGlyph.Rain, Weather.Rain), ("Snow", MenuGlyph.Snowflake, Weather.Snow),
			("Hail", MenuGlyph.Hailstones, Weather.Hail), ("Sleet", MenuGlyph.Sleet, Weather.Sleet),
			("Clear", MenuGlyph.Sun, Weather.Clear));

		switch (_s.Weather)
		{
			case Weather.Snow:
				Choice(MenuGlyph.Level, "Intensity", null, () => _s.SnowIntensity, v => Manual(() => _s.SnowIntensity = v),
					("Flurries", MenuGlyph.None, SnowIntensity.Flurries), ("Light", MenuGlyph.None, SnowIntensity.Light),
					("Moderate", MenuGlyph.None, SnowIntensity.Moderate), ("Heavy", MenuGlyph.None, SnowIntensity.Heavy),
					("Blizzard", MenuGlyph.None, SnowIntensity.Blizzard));
				// Flake size and hailstone size don't go through Manual, so they leave following
				// the real weather on.
				Choice(MenuGlyph.Snowflake, "Flake size", null, () => _s.FlakeSize, v => _s.FlakeSize = v,
					("Fine powder", MenuGlyph.None, FlakeSize.Fine), ("Mixed", MenuGlyph.None, FlakeSize.Mixed),
					("Large crystals", MenuGlyph.None, FlakeSize.Large));
				break;
			case Weather.Hail:
				Choice(MenuGlyph.Level, "Intensity", null, () => _s.HailIntensity, v => TrayMenu.SetHailIntensity(_s, v),
					("Light", MenuGlyph.None, HailIntensity.Light), ("Moderate", MenuGlyph.None, HailIntensity.Moderate),
					("Severe hailstorm", MenuGlyph.None, HailIntensity.Severe));
				Choice(MenuGlyph.Hailstones, "Hailstone size", null, () => _s.HailSize, v => _s.HailSize = v,
					("Pea", MenuGlyph.None, HailSize.Pea), ("Marble", MenuGlyph.None, HailSize.Marble),
					("Golf ball", MenuGlyph.None, HailSize.GolfBall));
				break;
			case Weather.Sleet:
				Choice(MenuGlyph.Level, "Intensity", null, () => _s.SleetIntensity, v => Manual(() => _s.SleetIntensity = v),
					("Light", MenuGlyph.None, SleetIntensity.Light), ("Moderate", MenuGlyph.None, SleetIntensity.Moderate),
					("Heavy", MenuGlyph.None, SleetIntensity.Heavy), ("Freezing rain", MenuGlyph.None, SleetIntensity.FreezingRain));
				break;
			case Weather.Clear:
				Choice(MenuGlyph.Cloud, "Sky", null, () => _s.SkyCover, v => Manual(() => _s.SkyCover = v),
					("Clear blue", MenuGlyph.None, SkyCover.Clear), ("Partly cloudy", MenuGlyph.None, SkyCover.PartlyCloudy),
					("Overcast", MenuGlyph.None, SkyCover.Overcast));
				break;
			default:
				Choice(MenuGlyph.Level, "Intensity", null, () => _s.Intensity, v => TrayMenu.SetIntensity(_s, v),
					("Drizzle", MenuGlyph.None, Intensity.Drizzle), ("Light", MenuGlyph.None, Intensity.Light),
					("Moderate", MenuGlyph.None, Intensity.Moderate), ("Heavy", MenuGlyph.None, Intensity.Heavy),
					("Thunderstorm", MenuGlyph.None, Intensity.Thunderstorm));
				break;
		}

		EndCard();

		BeginCard("Fine-tuning");
		Slider(MenuGlyph.Drip, "Amount", "How much falls, compared with the intensity above. Double-click to reset.",
			0.25f, 2f, 0.05f, () => _s.DensityScale, v => _s.DensityScale = v, v => $"{v:P0}", standard: 1f);
		Slider(MenuGlyph.Cloud, "Visibility", "How strongly the weather and clouds show over your screen.",
			0.30f, 1.8f, 0.05f, () => _s.Opacity, v => _s.Opacity = v, v => $"{v:P0}", standard: 1f);

		// Once you drag it, the wind stays set until a double-click takes the custom value
		// out and the tray menu's choice comes back.
		Slider(MenuGlyph.Wind, "Wind", "Drag either way for wind from that side. Double-click to go back to the tray menu's choice.",
			-12f, 12f, 0.5f, () => _s.CustomWind ?? 0, v => _s.CustomWind = v,
			v => _s.CustomWind is null ? "From the menu" : v == 0 ? "Still" : $"{Math.Abs(v):0.#} m/s {(v < 0 ? "←" : "→")}",
			0f, 0f, () => _s.CustomWind = null);
		EndCard();

		BeginCard("Sky");
		Switch(MenuGlyph.Cloud, "Clouds", "A band of cloud along the top of the screen.", () => _s.Clouds, v => _s.Clouds = v);
		Switch(MenuGlyph.Bolt, "Thunder and lightning", "Strikes every 5 to 20 seconds in a thunderstorm, less often otherwise.",
			() => _s.Lightning, v => _s.Lightning = v);
		Switch(MenuGlyph.Sun, "Time of day", "Clouds follow the sun: golden at dawn and dusk, dark at night.",
			() => _s.TimeOfDay, v => _s.TimeOfDay = v);
		Switch(MenuGlyph.Rainbow, "Rainbows", "Now and then, when the sun comes out after rain.", () => _s.Rainbows, v => _s.Rainbows = v);
		Switch(MenuGlyph.Wave, "Natural variation", "The weather gets heavier and lighter over time and falls in bands.",
			() => _s.NaturalVariation, v => _s.NaturalVariation = v);
		Choice(MenuGlyph.Fog, "Fog", null, () => _s.Fog, v => _s.Fog = v,
			("Off", MenuGlyph.None, FogLevel.Off), ("Mist", MenuGlyph.None, FogLevel.Mist),
			("Fog", MenuGlyph.None, FogLevel.Fog), ("Dense", MenuGlyph.None, FogLevel.Dense));
		Choice(MenuGlyph.Leaf, "Falling leaves", "Autumn leaves, with any weather.", () => _s.Leaves, v => _s.Leaves = v,
			("Off", MenuGlyph.None, LeafAmount.Off), ("A few", MenuGlyph.None, LeafAmount.Few), ("Lots", MenuGlyph.None, LeafAmount.Many));
		EndCard();
	}

	void LivePage()
	{
		Heading("Live weather", "Let the sky on your desktop follow the real weather outside.");
		BeginCard();

		Switch(MenuGlyph.Pin, "Match the real weather",
			"Shows the weather outside right now, updated every 15 minutes from the free Open-Meteo service. Only your city is sent.",
			() => _s.WeatherSync, v => { _s.WeatherSync = v; if (!v) _s.SyncIsDay = null; _app.Sync.SyncAsync(); },
			null);

		// The city box and its button sit underneath the row they belong to.
		var field = new GlassTextField { Theme = _theme, Font = _body };
		field.Box.Text = _s.SyncCity;
		field.Box.PlaceholderText = "Your city, e.g. Bengaluru";
		field.Box.AccessibleName = "City";
		var find = Button("Find", ButtonKind.Accent);
		const int FieldWidth = 420;
		int width = Math.Min(S(FieldWidth), RowRight - TextX());

		Row(MenuGlyph.Cloud, "City", "Type a town or city and press Find.", Group(width, (field, 0), (find, S(96))), width, S(36), below: true);
		field.AccessibleName = "City";
		Underline(
			() => _app.Sync.Status.Length > 0 ? _app.Sync.Status
				: _s.SyncPlace.Length > 0 ? $"Following {_s.SyncPlace}." : "",
			() => _theme.SecondaryText, 2);

		EndCard();

		async void Find()
		{
			find.Enabled = false;
			await _app.Sync.FindAsync(field.Box.Text);
			// The page may have been built again while the search ran.
			if (find.IsDisposed) return;
			find.Enabled = true;
			Refresh();
		}
		find.Click += (_, _) => Find();
		field.Box.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; Find(); } };
	}

	void ScreenPage()
	{
		// The word and the grammar track the weather, so this page reads "snow settles" while
		// snow is falling rather than "rain splashes".
		var weather = _s.Weather;
		string noun = TrayMenu.Noun(weather);
		bool hasDrops = weather != Weather.Clear;

		Heading("On your screen", "How the weather meets your windows, and which displays show it.");
		BeginCard("Around your windows");

		Switch(MenuGlyph.Window, $"{noun} in front of windows", "Turn off to keep the weather and clouds on the desktop, behind your windows.",
			() => _s.InFrontOfWindows, v => _s.InFrontOfWindows = v);

		// Rain splashes, hail bounces, snow settles; nothing lands while it's clear.
		if (hasDrops)
		{
			string gathers = weather == Weather.Snow ? "Settle on window edges" : weather == Weather.Hail ? "Bounce off window edges" : "Splash on window edges";
			Switch(MenuGlyph.Splash, gathers, "On the tops of your windows.",
				() => _s.SplashOnWindows, v => _s.SplashOnWindows = v);
		}

		if (weather is Weather.Snow or Weather.Hail)
			Switch(MenuGlyph.Drift, $"{noun} piles up", weather == Weather.Snow
					? "Drifts build along the taskbar and on top of windows; move a window and its snow slides off."
					: "Hailstones lie where they land, then melt when the weather changes.",
				() => _s.PileUp, v => _s.PileUp = v);

		if (weather is Weather.Rain or Weather.Hail or Weather.Sleet)
		{
			bool ice = weather == Weather.Sleet && _s.SleetIntensity == SleetIntensity.FreezingRain;
			Switch(MenuGlyph.Puddle, ice ? "Ice glaze" : "Puddles",
				ice ? "Ice on the taskbar and window ledges." : "Rain collects on the taskbar and window ledges, then dries up.",
				() => _s.Puddles, v => _s.Puddles = v);
		}

		Switch(MenuGlyph.Drip, weather is Weather.Snow or Weather.Sleet ? "Drips and icicles" : "Drips from windows",
			"Drops, or icicles in freezing weather, under the bottom edges of windows.",
			() => _s.Drips, v => _s.Drips = v);

		if (hasDrops)
			Switch(MenuGlyph.Glass, weather == Weather.Snow ? "Frost on the glass" : "Raindrops on the glass",
				weather == Weather.Snow ? "Frost creeps in from the edges of the screen." : "Drops stick to the screen and run down it.",
				() => _s.GlassEffects, v => _s.GlassEffects = v);

		Switch(MenuGlyph.Umbrella, "Umbrella pointer", "An umbrella follows your mouse pointer and keeps the weather off it.",
			() => _s.Umbrella, v => _s.Umbrella = v);
		EndCard();

		BeginCard("Displays");

		// One switch per display.
		var monitors = _app.Monitors();
		for (int i = 0; i < monitors.Count; i++)
		{
			var (name, label) = monitors[i];
			Switch(MenuGlyph.Display, label, null,
				() => Array.IndexOf(_s.DisabledMonitors, name) < 0, on =>
				{
					// A new array is built and assigned rather than the old one changed in place,
					// so the setting is replaced as a whole.
					var disabled = new List<string>(_s.DisabledMonitors);
					if (on) disabled.Remove(name);
					// Only connected screens count, not those kept switched off while unplugged.
					else if (disabled.Count(n => monitors.Any(m => m.Name == n)) + 1 < monitors.Count) disabled.Add(name);   // never every screen
					_s.DisabledMonitors = disabled.ToArray();
				});
		}
		EndCard();
	}

	void SoundPage()
	{
		// Named for what's made, so it tells you what to expect.
		var weather = _s.Weather;
		string soundName = weather switch { Weather.Snow or Weather.Clear => "Wind sound", Weather.Hail => "Hail sound", _ => "Rain sound" };

		Heading("Sound", "The sound of the weather, made live on your PC as it falls.");
		BeginCard();

		Switch(MenuGlyph.Speaker, soundName, "Synthesized to match what's falling, and how hard.",
			() => _s.Sound, v => _s.Sound = v);
		Switch(MenuGlyph.Storm, "Thunder sound", "Thunder after each strike of lightning, even with the weather sound off.",
			() => _s.ThunderSound, v => _s.ThunderSound = v);

		Slider(MenuGlyph.Speaker, "Volume", null, 0, 1, 0.05f,
			() => _s.Volume, v => _s.Volume = v, v => $"{v:P0}", standard: 0.5f);

		Choice(MenuGlyph.Roof, "Sounds like", null, () => _s.Surface, v => _s.Surface = v,
			("Open air", MenuGlyph.None, SoundSurface.OpenAir), ("Window", MenuGlyph.None, SoundSurface.Window),
			("Tin roof", MenuGlyph.None, SoundSurface.TinRoof), ("Tent", MenuGlyph.None, SoundSurface.Tent),
			("Forest", MenuGlyph.None, SoundSurface.Forest));
		EndCard();

		// When a file is picked, the row shows its name beside the title.
		BeginCard("Your own recording");
		var choose = Button("Choose…");
		var clear = Button("Clear", ButtonKind.Subtle);
		int groupWidth = S(110) + S(8) + S(90);

		Row(MenuGlyph.Wave, "Recording", "Loops a sound file of yours instead of the made-up weather sound. Thunder still plays.",
			Group(groupWidth, (choose, S(110)), (clear, S(90))), groupWidth, S(36), value: () => _s.CustomSoundFile is { } f ? Path.GetFileName(f) : "");
		_refreshers.Add(() => clear.Enabled = _s.CustomSoundFile is not null);
		EndCard();
		choose.Click += (_, _) =>
		{
			using var dialog = new OpenFileDialog
			{
				Title = "Choose a sound to loop",
				Filter = "Sound files|*.mp3;*.wav;*.wma;*.m4a;*.aac|All files|*.*",
			};
			if (dialog.ShowDialog(this) != DialogResult.OK) return;
			_s.CustomSoundFile = dialog.FileName;
			// Picking a recording also switches the sound on, so the choice is heard straight
			// away.
			_s.Sound = true;
			Changed();
		};
		clear.Click += (_, _) => { _s.CustomSoundFile = null; Changed(); };
	}

	void BehaviourPage()
	{
		Heading("Behaviour", "When Desktop Rain steps aside, and how it starts.");
		BeginCard();

		Switch(MenuGlyph.Fullscreen, "Pause during fullscreen apps", "Steps aside for games, videos and presentations.",
			() => _s.PauseInFullscreen, v => _s.PauseInFullscreen = v);
		Choice(MenuGlyph.Battery, "On battery", "Save energy halves the frame rate.", () => _s.OnBattery, v => _s.OnBattery = v,
			("Keep going", MenuGlyph.None, BatteryMode.Normal), ("Save energy", MenuGlyph.None, BatteryMode.SaveEnergy),
			("Pause", MenuGlyph.None, BatteryMode.Pause));
		Switch(MenuGlyph.Pause, "Ctrl+Alt+R pauses and resumes", "Works whatever app you're in.", () => _s.Hotkey, v => _s.Hotkey = v,
			() => _s.Hotkey && _app.HotkeyUnavailable() ? "Another app is already using Ctrl+Alt+R." : null);
		Switch(MenuGlyph.Power, "Start with Windows", "Starts quietly in the notification area when you sign in.",
			Startup.IsEnabled, v => Startup.Set(v, null));

		Switch(MenuGlyph.Moon, "Use as screensaver", "Your weather over a night sky when the PC is idle.",
			Installer.IsScreensaverSet, v => Installer.SetScreensaver(v, null));
		EndCard();
	}

	void AboutPage()
	{
		Heading("About", "Desktop Rain, and keeping it up to date.");

		// The frosted drop, beside what the app is and which copy this is.
		int logo = S(56);
		BeginCard(hero: true);
		int top = _y + S(12), logoX = RowLeft;
		// The large drop is cached across rebuilds and drawn again only when the DPI changes its
		// size.
		if (_bigDrop is null || _bigDrop.Width != logo) { _bigDrop?.Dispose(); _bigDrop = IconFactory.DrawDrop(logo, false); }
		var bigDrop = _bigDrop!;
		_page.AddItem(new(logoX, top, logo, logo), g => g.DrawImage(bigDrop, logoX, top, logo, logo));

		int blockX = logoX + logo + S(18);
		int blockWidth = RowRight - blockX;
		int titleHeight = LineHeight(_hero);
		string version = $"Version {Updater.CurrentText}  ·  {(Licence.Paid ? Licence.Current == Licence.State.Licensed ? "Licensed" : "Paid edition" : "Personal edition")}";
		string blurb = "Weather for your desktop: rain, snow, hail, sleet, fog, falling leaves, thunder and rainbows.";
		int noteHeight = GlassPaint.TextHeight(blurb, _small, blockWidth, true);
		// The text block is centred on the 56dp logo when it is shorter than it, and starts at the
		// logo's top when it's taller.
		int blockTop = top + Math.Max(0, (logo - titleHeight - LineHeight(_body) - noteHeight - S(4)) / 2);
		AddText(new(blockX, blockTop, blockWidth, titleHeight), _hero, () => "Desktop Rain", () => _theme.Text, wrap: false);
		AddText(new(blockX, blockTop + titleHeight, blockWidth, LineHeight(_body)), _body, () => version, () => _theme.SecondaryText, wrap: false);
		AddText(new(blockX, blockTop + titleHeight + LineHeight(_body) + S(4), blockWidth, noteHeight), _small,
			() => blurb, () => _theme.SecondaryText);
		// The card ends below whichever is taller, the logo or the text block.
		_y = Math.Max(top + logo, blockTop + titleHeight + LineHeight(_body) + S(4) + noteHeight) + S(14);
		EndCard();

		// Installing is offered only while it isn't installed yet and can be.
		if (!Installer.IsInstalled && Installer.CanInstall)
		{
			BeginCard();
			var install = Button("Install", ButtonKind.Accent);
			Row(MenuGlyph.Window, "Install Desktop Rain", "Copies it into a folder you choose, adds it to the Start menu and to Apps & Features. No admin rights needed.",
				install, S(120), S(36));
			install.Click += (_, _) =>
			{
				try { _app.Install(); }
				catch (Exception ex) { MessageBox.Show(this, "Couldn't install: " + ex.Message, "Desktop Rain", MessageBoxButtons.OK, MessageBoxIcon.Error); }
			};
			EndCard();
		}

		if (Licence.Paid)
		{
			BeginCard("Updates");
			Switch(MenuGlyph.Gear, "Check for updates", "Looks for new versions once a day. Needs a licence key.",
				() => _s.AutoUpdate, v => _s.AutoUpdate = v);
			// The answer goes on the line under the row instead of into a dialog, and
			// "Update now" replaces "Check now" while there's a version to get.
			string checkedText = "";
			var check = Button("Check now");
			Row(MenuGlyph.Info, "Updates", null, check, S(132), S(36), status: () => _app.PendingUpdate() is { } v ? $"{v} is available." : checkedText);
			_refreshers.Add(() =>
			{
				bool ready = _app.PendingUpdate() is not null;
				check.Text = ready ? "Update now" : "Check now";
				check.Kind = ready ? ButtonKind.Accent : ButtonKind.Standard;
			});
			check.Click += async (_, _) =>
			{
				check.Enabled = false;
				if (_app.PendingUpdate() is not null) await _app.InstallUpdate();
				else checkedText = await _app.CheckForUpdates();
				// Same as the city search: the awaited update or check can outlive the button if
				// the page was rebuilt meanwhile.
				if (check.IsDisposed) return;
				check.Enabled = true;
				Refresh();
			};
			EndCard();
		}
		else
		{
			BeginCard();
			Row(MenuGlyph.Info, "Personal edition", "This copy doesn't update itself.", null, 0, 0);
			EndCard();
		}

		BeginCard("Tips");
		Row(MenuGlyph.Rain, "Click the raindrop in the notification area to pause or resume.", null, null, 0, 0);
		Row(MenuGlyph.Gear, "Right-click it for quick choices: the weather, wind, fog, sounds and more.", null, null, 0, 0);
		Row(MenuGlyph.Key, "In this window, Ctrl+Tab moves to the next page and the arrow keys change a choice.", null, null, 0, 0);
		EndCard();
	}

	string _licenceError = "";

	void LicencePage()
	{
		var state = Licence.Current;

		Heading("Licence", state == Licence.State.Licensed
			? "Desktop Rain is yours on this PC."
			: "Buy it once for ₹499, and it's yours for good on this PC.");

		BeginCard(hero: true);
		(string status, string detail) = state switch
		{
			Licence.State.Licensed => ($"Licensed to {Licence.LicensedTo}", "Thank you! Desktop Rain is yours for good on this PC."),
			Licence.State.Expired when Licence.Revoked => ("This PC's licence key was withdrawn", "So the sky has cleared. Message us to sort it out."),
			Licence.State.Expired => ("The 3-day free trial has ended", "So the sky has cleared. Bring the rain back for ₹499, one time: it's yours for good on this PC."),
			_ => ($"Free trial: {Licence.DaysLeft} day{(Licence.DaysLeft == 1 ? "" : "s")} left", "After that the sky clears until you buy Desktop Rain: ₹499, one time, for this PC."),
		};
		Row(MenuGlyph.Key, status, detail, null, 0, 0, titleColor: () => state == Licence.State.Expired ? _theme.Warning : _theme.Text);

		EndCard();
		// A licensed copy shows only its status card; the buying steps are left off.
		if (state == Licence.State.Licensed) return;

		BeginCard("Buy in three steps");

		// Three numbered steps: this PC's code, paying, and the key that comes back.
		var copy = Button("Copy");
		Row(MenuGlyph.None, "This PC's code", "A licence key is made for it, and works on this PC only.", copy, S(104), S(36), value: () => Licence.PcCode, step: 1);
		copy.AccessibleName = "Copy this PC's code";             // "Copy" plus what it copies, not "button"
		// The button reads "Copied" until the page is next built.
		copy.Click += (_, _) => { _app.CopyPcCode(); copy.Text = "Copied"; };

		var buy = Button("Buy now", ButtonKind.Accent);
		var whatsApp = Button("WhatsApp");
		var emailButton = Button("Email");
		int groupWidth = S(112) + S(8) + S(112) + S(8) + S(92);

		Row(MenuGlyph.None, "Pay ₹499 on the secure Razorpay page", "This PC's code is filled in for you. Or send it by WhatsApp 00000 00000 or to sales@desktoprain.example.",
			Group(groupWidth, (buy, S(112)), (whatsApp, S(112)), (emailButton, S(92))), groupWidth, S(36), below: true, step: 2);
		buy.AccessibleName = "Buy now for ₹499 on the payment page";
		whatsApp.AccessibleName = "Send the code by WhatsApp";
		emailButton.AccessibleName = "Send the code by email";
		buy.Click += (_, _) => _app.Buy();
		whatsApp.Click += (_, _) => _app.Contact(true);
		emailButton.Click += (_, _) => _app.Contact(false);

		var field = new GlassTextField { Theme = _theme, Font = _body };
		field.Box.PlaceholderText = "Paste the licence key you get back (DR1.…)";
		field.Box.Name = "licence-key";
		field.Box.AccessibleName = "Licence key";
		var activate = Button("Activate", ButtonKind.Accent);
		activate.Name = "licence-activate";
		int keyWidth = RowRight - TextX();
		Row(MenuGlyph.None, "Paste your licence key", "It comes back to you by WhatsApp or email.",
			Group(keyWidth, (field, 0), (activate, S(112))), keyWidth, S(36), below: true, step: 3);
		Underline(() => _licenceError, () => _theme.Warning, lines: 2);

		EndCard();
		activate.Click += (_, _) => TryActivate();
		field.Box.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; TryActivate(); } };

		void TryActivate()
		{
			var (id, reason) = _app.Activate(field.Box.Text);
			// A failed activation shows its reason under the key field and keeps the page as it
			// is; success rebuilds the navigation too, because the licence decides which pages are
			// listed.
			if (id is null) { _licenceError = reason; Refresh(); return; }
			_licenceError = "";
			Rebuild();                   // the page now shows the licence, and every section appears beside it
		}
	}

	// —— Sections and icons ——

	enum Page { Licence, Weather, Live, Screen, Sound, Behaviour, About }

	// —— The marks beside each ——

	static string Title(Page page) => page switch
	{
		Page.Licence => "Licence",
		Page.Weather => "Weather",
		Page.Live => "Live weather",
		Page.Screen => "On your screen",
		Page.Sound => "Sound",
		Page.Behaviour => "Behaviour",
		_ => "About",
	};

	MenuGlyph GlyphOf(Page page) => page switch
	{
		Page.Licence => MenuGlyph.Key,
		Page.Weather => TrayMenu.GlyphFor(_s.Weather),    // the kind of weather you've chosen
		Page.Live => MenuGlyph.Pin,                       // tracks the real weather in your city
		Page.Screen => MenuGlyph.Display,
		Page.Sound => MenuGlyph.Speaker,
		Page.Behaviour => MenuGlyph.Power,
		_ => MenuGlyph.Info,
	};
}
