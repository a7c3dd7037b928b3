/*
 * Builds the tray icon's context menu as a live view of one shared Settings object: each row reads
 * a value through a getter, writes it through a setter, and then calls the commit action the owner
 * supplied. Rows register small refresh actions in a shared list while they are built, and Refresh
 * replays that list so checks, labels, glyphs and visibility follow the current weather, sound and
 * licence state. The constructor must finish building every choice row before it sizes the blank
 * padding, because that padding depends on the widest value text measured along the way. Toggle
 * rows and the weather bar keep the popup open after a click, and every other click closes it as
 * usual.
 */
using System.Drawing;
using System.Windows.Forms;

namespace DesktopRain;

/// <summary>The context menu shown by the tray icon.</summary>
sealed class TrayMenu
{
    public ContextMenuStrip Strip { get; } = new();
    readonly Settings   _settings;
    /// <summary>
    /// Called after every change made from the menu, so the owner can apply or store the new
    /// settings.
    /// </summary>
    readonly Action     _commit;
    /// <summary>
    /// When set, this theme is used on every opening; when null, the system theme is read again
    /// each time.
    /// </summary>
    readonly MenuTheme? _fixedTheme;
    readonly MenuRenderer _renderer;
    /// <summary>
    /// Run in the order they were added; each keeps one row's check mark, label, glyph, value text
    /// or availability in step with the settings.
    /// </summary>
    readonly List<Action> _refreshers = new();
    readonly MenuHeader _header = new();
    readonly WeatherBar _weatherBar = new();
    readonly GlyphMenuItem _pause, _licence;
    /// <summary>
    /// Widest short value text measured across all choice submenus, in pixels; it grows while rows
    /// are built and sets the blank padding once at the end.
    /// </summary>
    int  _widestValue;
    /// <summary>
    /// Set by ItemClicked just before the popup starts closing, read by Closing, and reset after
    /// each close attempt.
    /// </summary>
    bool _keepOpen;

    /// <summary>
    /// Every row is created, added and registered with a refresher here, and Refresh at the end
    /// gives every row its first real state.
    /// </summary>
    public TrayMenu(Settings settings, Action commit, Action togglePause,
                    Action openSettings, Action exit,
                    MenuTheme? fixedTheme = null)
    {
        _settings   = settings;
        _commit     = commit;
        _fixedTheme = fixedTheme;
        _renderer   = new MenuRenderer(fixedTheme ?? MenuTheme.FromSystem());
        // Choosing the theme again on each opening picks up a system light or dark switch made
        // since the last opening, and Refresh brings every row up to date before it is shown.
        Strip.Opening += (_, _) => { _renderer.Theme = _fixedTheme ?? MenuTheme.FromSystem(); Refresh(); };
        Style(Strip);
        Strip.Font = MenuFont();   // Windows 10's Segoe UI is narrower than 11's
        Strip.ShowItemToolTips = true;

        _pause   = Item("Pause rain", MenuGlyph.Pause);
        _pause.Click += (_, _) => togglePause();

        _licence = Item("Buy Desktop Rain", MenuGlyph.Sun);
        _licence.Click += (_, _) => openSettings();
        _licence.Visible = Licence.Paid;
        var settingsItem = Item("Settings…", MenuGlyph.Gear);
        settingsItem.Click += (_, _) => openSettings();
        var exitItem = Item("Exit", MenuGlyph.Exit);
        exitItem.Click += (_, _) => exit();

        // The bar commits itself, because its picks do not go through a choice row's click
        // handler.
        _weatherBar.Picked += w => { SetWeather(_settings, w); _commit(); };
        // Its setter does not commit, since the choice row's click handler commits after any
        // setter runs.
        var kind = Choices("Weather", MenuGlyph.Rain, () => _settings.Weather, w => SetWeather(_settings, w),
            ("Rain", "Rain", Weather.Rain), ("Snow", "Snow", Weather.Snow),
            ("Hail", "Hail", Weather.Hail), ("Sleet", "Sleet", Weather.Sleet),
            ("Clear skies", "Clear", Weather.Clear));
        // The Weather row's own icon changes with the current weather, unlike the fixed icons of
        // the other rows.
        _refreshers.Add(() => kind.Glyph = GlyphFor(_settings.Weather));

        var volume = ChoicesOr("Volume", MenuGlyph.Volume, () => _settings.Volume, v => _settings.Volume = v,
            () => $"{_settings.Volume:P0}",
            ("Low", "Low", 0.25f), ("Medium", "Medium", 0.5f), ("High", "High", 0.85f));
        // Volume is greyed out when both the weather sound and the thunder sound are off, because
        // nothing would be heard.
        _refreshers.Add(() => volume.Enabled = _settings.Sound || _settings.ThunderSound);

        Strip.Items.AddRange(new ToolStripItem[]
        {
            _header,
            _weatherBar,
            Separator(),
            _licence,
            _pause,
            Separator(),
            kind,
            OnlyFor(Weather.Rain, Choices("Intensity", MenuGlyph.Level, () => _settings.Intensity, v => SetIntensity(_settings, v),
                ("Drizzle", "Drizzle", Intensity.Drizzle), ("Light rain", "Light rain", Intensity.Light),
                ("Moderate rain", "Moderate", Intensity.Moderate), ("Heavy rain", "Heavy", Intensity.Heavy),
                ("Thunderstorm", "Thunderstorm", Intensity.Thunderstorm))),
            OnlyFor(Weather.Snow, Choices("Intensity", MenuGlyph.Level, () => _settings.SnowIntensity, v => Manual(() => _settings.SnowIntensity = v),
                ("Flurries", "Flurries", SnowIntensity.Flurries), ("Light snow", "Light", SnowIntensity.Light),
                ("Moderate snow", "Moderate", SnowIntensity.Moderate), ("Heavy snow", "Heavy", SnowIntensity.Heavy),
                ("Blizzard", "Blizzard", SnowIntensity.Blizzard))),
            OnlyFor(Weather.Hail, Choices("Intensity", MenuGlyph.Level, () => _settings.HailIntensity, v => SetHailIntensity(_settings, v),
                ("Light hail", "Light", HailIntensity.Light), ("Moderate hail", "Moderate", HailIntensity.Moderate),
                ("Severe hailstorm", "Severe", HailIntensity.Severe))),
            OnlyFor(Weather.Snow, Choices("Flake size", MenuGlyph.Snowflake, () => _settings.FlakeSize, v => _settings.FlakeSize = v,
                ("Fine powder", "Fine", FlakeSize.Fine), ("Mixed flakes", "Mixed", FlakeSize.Mixed),
                ("Large crystals", "Large", FlakeSize.Large))),
            OnlyFor(Weather.Hail, Choices("Hailstone size", MenuGlyph.Hailstones, () => _settings.HailSize, v => _settings.HailSize = v,
                ("Pea", "Pea", HailSize.Pea), ("Marble", "Marble", HailSize.Marble),
                ("Golf ball", "Golf ball", HailSize.GolfBall))),
            OnlyFor(Weather.Sleet, Choices("Intensity", MenuGlyph.Level, () => _settings.SleetIntensity, v => Manual(() => _settings.SleetIntensity = v),
                ("Light sleet", "Light", SleetIntensity.Light), ("Sleet", "Moderate", SleetIntensity.Moderate),
                ("Heavy sleet", "Heavy", SleetIntensity.Heavy), ("Freezing rain", "Freezing rain", SleetIntensity.FreezingRain))),
            OnlyFor(Weather.Clear, Choices("Sky", MenuGlyph.Cloud, () => _settings.SkyCover, v => Manual(() => _settings.SkyCover = v),
                ("Clear blue", "Clear", SkyCover.Clear), ("Partly cloudy", "Partly cloudy", SkyCover.PartlyCloudy),
                ("Overcast", "Overcast", SkyCover.Overcast))),
            ChoicesOr("Wind", MenuGlyph.Wind, () => _settings.CustomWind is null ? _settings.Wind : (WindSetting)(-1),
                v =>
                {
                    _settings.Wind       = v;
                    _settings.CustomWind = null;
                },
                () => $"{_settings.CustomWind:+0.#;-0.#;0} m/s",
                ("Calm", "Calm", WindSetting.Calm),
                ("Light breeze  ←", "Breeze ←", WindSetting.BreezeLeft),
                ("Light breeze  →", "Breeze →", WindSetting.BreezeRight),
                ("Gusty wind  ←", "Gusty ←", WindSetting.GustyLeft),
                ("Gusty wind  →", "Gusty →", WindSetting.GustyRight)),
            Choices("Fog", MenuGlyph.Fog, () => _settings.Fog, v => _settings.Fog = v,
                ("No fog", "Off", FogLevel.Off), ("Mist", "Mist", FogLevel.Mist),
                ("Fog", "Fog", FogLevel.Fog), ("Dense fog", "Dense", FogLevel.Dense)),
            Choices("Falling leaves", MenuGlyph.Leaf, () => _settings.Leaves, v => _settings.Leaves = v,
                ("No leaves", "Off", LeafAmount.Off), ("A few leaves", "A few", LeafAmount.Few),
                ("Lots of leaves", "Lots", LeafAmount.Many)),
            ChoicesOr("Visibility", MenuGlyph.Eye, () => _settings.Opacity, v => _settings.Opacity = v,
                () => $"{_settings.Opacity:P0}",
                ("Subtle", "Subtle", 0.6f), ("Normal", "Normal", 1f), ("Bold", "Bold", 1.6f)),
            Separator(),
            Switch("Clouds", MenuGlyph.Cloud, () => _settings.Clouds, v => _settings.Clouds = v),
            Switch("Thunder && lightning", MenuGlyph.Bolt, () => _settings.Lightning, v => _settings.Lightning = v),
            Separator(),
            Labelled(() => Noun(_settings.Weather) + " in front of windows",
                Switch("Rain in front of windows", MenuGlyph.Window, () => _settings.InFrontOfWindows, v => _settings.InFrontOfWindows = v)),
            OnlyFor(new[] { Weather.Rain, Weather.Snow, Weather.Hail, Weather.Sleet }, Labelled(() => _settings.Weather switch
            {
                Weather.Snow => "Settle on window edges",
                Weather.Hail => "Bounce off window edges",
                _            => "Splash on window edges",
            }, Switch("Splash on window edges", MenuGlyph.Splash, () => _settings.SplashOnWindows, v => _settings.SplashOnWindows = v))),
            OnlyFor(Weather.Snow, Weather.Hail,
                Labelled(() => Noun(_settings.Weather) + " piles up",
                    Switch("Snow piles up", MenuGlyph.Drift, () => _settings.PileUp, v => _settings.PileUp = v))),
            OnlyFor(new[] { Weather.Rain, Weather.Hail, Weather.Sleet },
                Labelled(() => _settings.Weather == Weather.Sleet && _settings.SleetIntensity == SleetIntensity.FreezingRain
                    ? "Ice glaze" : "Puddles",
                    Switch("Puddles", MenuGlyph.Puddle, () => _settings.Puddles, v => _settings.Puddles = v))),
            Labelled(() => _settings.Weather is Weather.Snow or Weather.Sleet
                ? "Drips && icicles" : "Drips from windows",
                Switch("Drips from windows", MenuGlyph.Drip, () => _settings.Drips, v => _settings.Drips = v)),
            OnlyFor(new[] { Weather.Rain, Weather.Snow, Weather.Hail, Weather.Sleet }, Labelled(() => _settings.Weather == Weather.Snow
                ? "Frost on the glass" : "Raindrops on the glass",
                Switch("Raindrops on the glass", MenuGlyph.Glass, () => _settings.GlassEffects, v => _settings.GlassEffects = v))),
            Switch("Umbrella pointer", MenuGlyph.Umbrella, () => _settings.Umbrella, v => _settings.Umbrella = v),
            Separator(),
            Labelled(() => _settings.Weather switch
            {
                Weather.Snow or Weather.Clear => "Wind sound",
                Weather.Hail                 => "Hail sound",
                _                            => "Rain sound",
            }, Switch("Rain sound", MenuGlyph.Speaker, () => _settings.Sound, v => _settings.Sound = v)),
            Switch("Thunder sound", MenuGlyph.Storm, () => _settings.ThunderSound, v => _settings.ThunderSound = v),
            Choices("Sounds like", MenuGlyph.Roof, () => _settings.Surface, v => _settings.Surface = v,
                ("Out in the open", "Open air", SoundSurface.OpenAir), ("Against a window", "Window", SoundSurface.Window),
                ("On a tin roof", "Tin roof", SoundSurface.TinRoof), ("On a tent", "Tent", SoundSurface.Tent),
                ("In a forest", "Forest", SoundSurface.Forest)),
            volume,
            Separator(),
            settingsItem,
            exitItem,
        });

        //  Every lever's shortcut slot shows the same run of blanks: the
        //  popup's width is chosen by its widest item, and there is no other
        //  way to add that width without placing a measurement on screen.
        var blanks = Blank(Strip.Font, Math.Max((int)(36 * Scale), _widestValue + (int)(12 * Scale)));
        // Only top-level toggle rows get the padding; choice rows show their value text in that
        // column instead.
        foreach (var item in Strip.Items.OfType<SwitchMenuItem>())
            item.ShortcutKeyDisplayString = blanks;

        // ItemClicked fires before the popup's Closing, so the flag is already set when Closing
        // checks it.
        Strip.ItemClicked  += (_, e) => _keepOpen = e.ClickedItem is SwitchMenuItem or WeatherBar;
        Strip.Closing      += (_, e) =>
        {
            // Only a close caused by that same click is cancelled; clicking outside or pressing
            // Escape still closes the menu.
            if (e.CloseReason == ToolStripDropDownCloseReason.ItemClicked && _keepOpen)
                e.Cancel = true;
            _keepOpen = false;
        };
        // Labelled rows still carry their build-time text until this first pass rewrites them.
        Refresh();
    }
    /// <summary>Pixels per point at the tray – the one scale the menu uses everywhere.</summary>
    float Scale => Strip.DeviceDpi / 96f;

    /// <summary>
    /// Runs every registered refresher, then rebuilds the pause row, the header and the licence row
    /// from the settings.
    /// </summary>
    public void Refresh()
    {
        foreach (var refresh in _refreshers) refresh();
        var noun = Noun(_settings.Weather).ToLowerInvariant();
        _pause.Text  = (_settings.Paused ? "Resume " : "Pause ") + noun;
        _pause.Glyph = _settings.Paused ? MenuGlyph.Play : MenuGlyph.Pause;   // swaps shape, not just label
        _header.Paused     = _settings.Paused;
        _weatherBar.Current = _settings.Weather;
        // The format prints a signed value with at most one decimal: 2.5 gives "+2.5", -3 gives
        // "-3" and zero gives "0".
        var wind = _settings.CustomWind is { } metres ? $"Wind {metres:+0.#;-0.#;0} m/s" : Describe(_settings.Wind);
        // The place name is appended only while sync is on and a place has been set.
        var synced = _settings.WeatherSync && _settings.SyncPlace.Length > 0 ? " · " + _settings.SyncPlace : "";
        _header.Status = _settings.Paused
            ? "Paused"
            : Describe(_settings) + " · " + wind + synced;
        var mode = Licence.Current;
        // The purchase row shows only during a trial or after it has expired, which replaces the
        // visibility set in the constructor.
        _licence.Visible = mode is Licence.State.Trial or Licence.State.Expired;
        if (mode == Licence.State.Expired)
        {
            // An expired trial also replaces the header's weather summary, so the paused or
            // weather text is not shown.
            _licence.Text  = "Bring the rain back…";
            _header.Status = "The free trial has ended";
        }
        else if (mode == Licence.State.Trial)
            _licence.Text = $"Buy Desktop Rain · {Licence.DaysLeft} day{(Licence.DaysLeft == 1 ? "" : "s")} left";
        Strip.Invalidate(true);   // a move from inside the menu updates it right away
    }

    /// <summary>The menu's summary line: the weather, then how hard it is falling.</summary>
    public static string Describe(Settings s) => s.Weather switch
    {
        Weather.Snow => s.SnowIntensity switch
        {
            SnowIntensity.Flurries => "Snow flurries",
            SnowIntensity.Light    => "Light snow",
            SnowIntensity.Heavy    => "Heavy snow",
            SnowIntensity.Blizzard => "Blizzard",
            _                      => "Moderate snow",
        },
        Weather.Hail => s.HailIntensity switch
        {
            HailIntensity.Light  => "Light hail",
            HailIntensity.Severe => "Severe hailstorm",
            _                    => "Moderate hail",
        },
        Weather.Sleet => s.SleetIntensity switch
        {
            SleetIntensity.Light        => "Light sleet",
            SleetIntensity.Heavy        => "Heavy sleet",
            SleetIntensity.FreezingRain => "Freezing rain",
            _                           => "Sleet",
        },
        Weather.Clear => s.SkyCover switch
        {
            SkyCover.Clear    => "Clear sky",
            SkyCover.Overcast => "Overcast",
            _                 => "Partly cloudy",
        },
        _ => s.Intensity switch
        {
            Intensity.Drizzle      => "Drizzle",
            Intensity.Light        => "Light rain",
            Intensity.Heavy        => "Heavy rain",
            Intensity.Thunderstorm => "Thunderstorm",
            _                      => "Moderate rain",
        },
    };
    /// <summary>What the menu calls the current weather.</summary>
    public static string Noun(Weather weather) => weather switch
    {
        Weather.Snow => "Snow",
        Weather.Hail => "Hail",
        Weather.Sleet => "Sleet",
        Weather.Clear => "Weather",
        _            => "Rain",
    };
    /// <summary>The menu's icon for the current weather.</summary>
    public static MenuGlyph GlyphFor(Weather weather) => weather switch
    {
        Weather.Snow => MenuGlyph.Snowflake,
        Weather.Hail => MenuGlyph.Hailstones,
        Weather.Sleet => MenuGlyph.Sleet,
        Weather.Clear => MenuGlyph.Sun,
        _            => MenuGlyph.Rain,
    };

    /// <summary>
    /// Left and right variants share one label here; the direction appears only in the Wind
    /// submenu's rows.
    /// </summary>
    static string Describe(WindSetting wind) => wind switch
    {
        WindSetting.BreezeLeft or WindSetting.BreezeRight => "Light breeze",
        WindSetting.GustyLeft or WindSetting.GustyRight   => "Gusty wind",
        _                                                 => "Calm",
    };

    /// <summary>Switching to a weather someone chose: the weather sync is
    /// turned off first so it does not overwrite the choice.</summary>
    void Manual(Action change)
    {
        // Sync is turned off before the change, so an update from the sync cannot overwrite the
        // value just picked.
        _settings.WeatherSync = false;
        change();
    }

    /// <summary>The lightning toggle follows the chosen intensity.</summary>
    public static void SetIntensity(Settings settings, Intensity intensity)
    {
        // This and the next two setters turn off sync themselves, because the weather bar calls
        // them directly and not through Manual.
        settings.WeatherSync = false;
        settings.Intensity  = intensity;
        // Lightning is switched on only for Thunderstorm and off for every other intensity,
        // overwriting any earlier manual toggle.
        settings.Lightning  = intensity == Intensity.Thunderstorm;
    }
    public static void SetHailIntensity(Settings settings, HailIntensity intensity)
    {
        settings.WeatherSync     = false;
        settings.HailIntensity = intensity;
        // Severe turns lightning on and the two lighter kinds turn it off.
        settings.Lightning     = intensity == HailIntensity.Severe;   // the storm bolts follow the storm
    }
    /// <summary>Switching the weather someone chose, not the sync. Each kind
    /// keeps the thunder toggle its own chooser had set.</summary>
    public static void SetWeather(Settings settings, Weather weather)
    {
        settings.WeatherSync = false;
        settings.Weather    = weather;
        // Rain and hail take lightning back from their own intensity, so returning to rain set at
        // Thunderstorm brings the bolts back; snow, sleet and clear skies always turn it off.
        settings.Lightning  = weather switch
        {
            Weather.Rain => settings.Intensity == Intensity.Thunderstorm,
            Weather.Hail => settings.HailIntensity == HailIntensity.Severe,
            _            => false,
        };
    }

    T OnlyFor<T>(Weather weather, T item) where T : ToolStripItem => OnlyFor(new[] { weather }, item);
    T OnlyFor<T>(Weather first, Weather second, T item) where T : ToolStripItem => OnlyFor(new[] { first, second }, item);
    /// <summary>
    /// The row is left in the menu and only hidden through Available, so its place among the other
    /// rows is kept when it shows again.
    /// </summary>
    T OnlyFor<T>(Weather[] weathers, T item) where T : ToolStripItem
    {
        // The row is available only when the current weather is one of the listed kinds.
        _refreshers.Add(() => item.Available = Array.IndexOf(weathers, _settings.Weather) >= 0);
        return item;
    }

    /// <summary>A label that is rewritten on every refresh, so it can name
    /// the current weather.</summary>
    T Labelled<T>(Func<string> text, T item) where T : ToolStripItem
    {
        // Registered after the row's own refreshers, so the text is rewritten on every pass after
        // the on/off state is read.
        _refreshers.Add(() => item.Text = text());
        return item;
    }

    //  One style, one renderer, applied to the popup and to every submenu
    //  inside it – submenus are child strips and do not inherit their parent’s.
    void Style(ToolStripDropDownMenu menu)
    {
        // Scale is read from the menu being styled, so each submenu is sized for its own DPI.
        var scale = menu.DeviceDpi / 96f;   // the renderer paints at the menu's DPI, so metrics must match
        menu.Renderer           = _renderer;
        menu.ShowCheckMargin    = false;
        menu.ShowImageMargin    = true;
        menu.ImageScalingSize   = new Size((int)(16 * scale), (int)(16 * scale));
        menu.Padding            = new Padding(0, (int)(5 * scale), 0, (int)(5 * scale));
        // Chrome is applied once the window handle exists and again on each opening, so a theme
        // change between openings reaches every popup.
        menu.HandleCreated += (_, _) => MenuChrome.Apply(menu, _renderer.Theme);
        menu.Opening       += (_, _) => MenuChrome.Apply(menu, _renderer.Theme);
    }

    GlyphMenuItem Item(string text, MenuGlyph glyph) => Pad(new GlyphMenuItem(text, glyph));

    T Pad<T>(T item) where T : ToolStripItem
    {
        // Six points at 96 DPI gives 6 pixels above and below; at 144 DPI the scale is 1.5 and it
        // gives 9.
        var pad = (int)(6 * Scale);
        item.Padding = new Padding(0, pad, 0, pad);
        return item;
    }

    /// <summary>
    /// The margin scales with DPI the same way as the item padding: 2 pixels above and below at 96
    /// DPI, 3 at 144.
    /// </summary>
    ToolStripSeparator Separator() => new() { Margin = new Padding(0, (int)(2 * Scale), 0, (int)(2 * Scale)) };

    /// <summary>A lever: the menu stays open so the effect shows behind it.</summary>
    SwitchMenuItem Switch(string text, MenuGlyph glyph, Func<bool> get, Action<bool> set)
    {
        // The row text given here is only the build-time label; Labelled may replace it on every
        // refresh.
        var item = Pad(new SwitchMenuItem(text, glyph));
        // A click flips the value read now, not a value stored on the row, so a change made
        // elsewhere is respected before the commit.
        item.Click += (_, _) => { set(!get()); _commit(); };
        // IsOn is refreshed from the getter, so the lever follows the settings rather than its own
        // click count.
        _refreshers.Add(() => item.IsOn = get());
        return item;
    }

    /// <summary>
    /// A plain choice set: when the current value matches no option, the parent shows an empty
    /// value.
    /// </summary>
    GlyphMenuItem Choices<T>(string text, MenuGlyph glyph, Func<T> get, Action<T> set, params (string Row, string Value, T Option)[] options)
        => ChoicesOr(text, glyph, get, set, null, options);

    /// <summary>A setting with a numeric fallback beyond its options; the
    /// menu reads as if the slider never existed. Pick an option to leave it.</summary>
    GlyphMenuItem ChoicesOr<T>(string text, MenuGlyph glyph, Func<T> get, Action<T> set, Func<string>? other,
                               params (string Row, string Value, T Option)[] options)
    {
        // The parent row opens the submenu; each option becomes one checkable child row.
        var parent = Item(text, glyph);
        foreach (var (row, value, option) in options)
        {
            var choice = Pad(new ToolStripMenuItem(row));
            // The setter runs first and the commit after, so the owner always sees the value
            // already written.
            choice.Click += (_, _) => { set(option); _commit(); };
            // The default equality comparer is used, so float options match only exact values: a
            // volume of 0.5 checks Medium, while 0.6 checks nothing.
            _refreshers.Add(() => choice.Checked = EqualityComparer<T>.Default.Equals(get(), option));
            parent.DropDownItems.Add(choice);
            // The short value text is measured, not the longer row text, because the short text is
            // what the parent shows in the shortcut column.
            _widestValue = Math.Max(_widestValue, TextRenderer.MeasureText(value, Strip.Font, Size.Empty, TextFormatFlags.NoPadding).Width);
        }
        Style((ToolStripDropDownMenu)parent.DropDown);   // submenus are separate popups
        parent.DropDown.Font = Strip.Font;   // DropDownItem boots at the small height; a dense submenu word then cuts off
        //  The parent shows the current choice, or the fallback text when the
        //  setting lies beyond the options.
        _refreshers.Add(() =>
        {
            // When nothing matches, Array.Find returns a default tuple whose Value is null, which
            // sends the parent to the fallback text.
            var current = Array.Find(options, o => EqualityComparer<T>.Default.Equals(get(), o.Option));
            // For volume 0.7 no option matches, so the fallback gives "70%"; for the wind getter's
            // -1 it gives the custom speed such as "+2.5 m/s".
            parent.Value = current.Value ?? other?.Invoke() ?? "";
        });
        return parent;
    }

    /// <summary>Blank characters measuring at least <c>pixels</c> in <c>font</c>,
    /// counted from the font itself so every system draws the same alignment.</summary>
    static string Blank(Font font, int pixels)
    {
        // Ten no-break spaces are measured together so that spacing between characters is included
        // in the average width.
        var unit = TextRenderer.MeasureText(new string('\u00A0', 10), font, Size.Empty, TextFormatFlags.NoPadding).Width;
        // If ten blanks measure 30 pixels, a 60-pixel target needs ceil(60 × 10 / 30) = 20 blanks;
        // the floor of 1 keeps a zero width from dividing by zero.
        return new string('\u00A0', (int)Math.Ceiling(pixels * 10.0 / Math.Max(1, unit)));
    }

    /// <summary>The menu's font: Segoe UI Variable where installed, else Segoe UI.</summary>
    static Font MenuFont()
    {
        // GDI+ substitutes another family when the named one is missing, so the Name check shows
        // whether Segoe UI Variable was really found.
        var font = new Font("Segoe UI Variable Text", 9f);
        if (font.Name == "Segoe UI Variable Text")
            return font;
        // The substituted font is disposed, because it is replaced and not returned.
        font.Dispose();
        return new Font("Segoe UI", 9f);
    }
}
