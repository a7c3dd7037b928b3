/*
 * Drives TrayMenu through its own items, and through reflection where no public way in exists: the
 * bar's Picked delegate, ToolStrip.OnItemClicked, NotifyIcon.OnMouseClick and TrayApp's Exit. Each
 * commit records a clone of the Settings and then calls Refresh, so the tests can read both what
 * was committed and how the rebuilt menu shows it. The last test builds a whole TrayApp. It writes
 * the trial start under the current user's registry key and puts the old value back afterwards.
 */
using System.Reflection;

namespace DesktopRain.Tests;

// The tray menu built as TrayApp builds it, on a Settings, with a commit that, like TrayApp's,
// keeps what was committed and refreshes the menu. The trial's end is a static of Licence; these
// tests set it for the header's status line and put it back, one at a time.
[CollectionDefinition(nameof(TrayMenuTests), DisableParallelization = true)]
public class TrayMenuCollection;

[Collection(nameof(TrayMenuTests))]
public sealed class TrayMenuTests : IDisposable
{
    /// <summary>
    /// Licence keeps the trial's end in a private static, so it is read and written through this
    /// reflection handle.
    /// </summary>
    static readonly FieldInfo TrialEnd = typeof(Licence).GetField("_trialEnd", BindingFlags.NonPublic | BindingFlags.Static)!;
    /// <summary>
    /// Field initialisers run before the constructor body, so this holds the value from before
    /// Trial changes it, and Dispose restores it.
    /// </summary>
    readonly object _trialEnd = TrialEnd.GetValue(null)!;

    /// <summary>
    /// Sync is on with a place, so the first status line ends with the place's name.
    /// </summary>
    readonly Settings _s = new() { WeatherSync = true, SyncPlace = "Oslo" };
    readonly List<Settings> _commits = [];
    /// <summary>
    /// Each counts calls to the pause, open-settings and exit callbacks, which never commit.
    /// </summary>
    int _pauses, _opened, _exits;
    readonly TrayMenu _menu;

    public TrayMenuTests()
    {
        // Two days ahead keeps the trial running, so the status line shows weather rather than the
        // trial's end.
        Trial(DateTime.UtcNow.AddDays(2));
        // The commit callback needs the menu it is handed to, so a local is declared first and
        // captured; it is assigned before any click can commit, which the ! relies on.
        TrayMenu? menu = null;
        _menu = menu = new TrayMenu(_s, () => { _commits.Add(_s.Clone()); menu!.Refresh(); },
                                    () => _pauses++, () => _opened++, () => _exits++);
    }

    public void Dispose()
    {
        TrialEnd.SetValue(null, _trialEnd);
        _menu.Strip.Dispose();
    }

    static void Trial(DateTime end) => TrialEnd.SetValue(null, end);

    /// <summary>
    /// Available skips items hidden for the current weather, so a label resolves to the one visible
    /// item; a missing or doubled label throws.
    /// </summary>
    T Item<T>(string text) where T : ToolStripItem =>
        _menu.Strip.Items.OfType<T>().Single(i => i.Text == text && i.Available);

    /// <summary>
    /// Returns the parent so its Value and ticked row can be read after the commit's Refresh has
    /// rebuilt them.
    /// </summary>
    GlyphMenuItem Choose(string item, string row)
    {
        var parent = Item<GlyphMenuItem>(item);
        parent.DropDownItems.OfType<ToolStripMenuItem>().Single(r => r.Text == row).PerformClick();
        return parent;
    }

    /// <summary>
    /// Null when no row is ticked, as with a custom wind speed.
    /// </summary>
    static string? Checked(GlyphMenuItem parent) =>
        parent.DropDownItems.OfType<ToolStripMenuItem>().SingleOrDefault(r => r.Checked)?.Text;

    WeatherBar Bar => _menu.Strip.Items.OfType<WeatherBar>().Single();
    string Status => _menu.Strip.Items.OfType<MenuHeader>().Single().Status;

    // A chip's release ends in the bar's Picked, which TrayMenu handles; raised here as the bar does.
    void Pick(Weather weather) =>
        ((Action<Weather>)typeof(WeatherBar).GetField("Picked", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(Bar)!)(weather);

    [Fact]
    public void EachItemCommitsAtOnceAndTheMenuShowsIt()
    {
        // The place shows only while syncing; after a picked weather it is gone from the status.
        Assert.Equal("Moderate rain · Light breeze · Oslo", Status);

        Pick(Weather.Snow);
        Assert.Equal(Weather.Snow, _commits[^1].Weather);
        Assert.False(_commits[^1].WeatherSync);   // a chosen weather stops the sync
        Assert.Equal(Weather.Snow, Bar.Current);
        Assert.Equal("Moderate snow · Light breeze", Status);

        var intensity = Choose("Intensity", "Heavy snow");
        Assert.Equal(SnowIntensity.Heavy, _commits[^1].SnowIntensity);
        // Value holds the short word, while the ticked row keeps the full label.
        Assert.Equal(("Heavy", "Heavy snow"), (intensity.Value, Checked(intensity)));
        Assert.Equal("Heavy snow · Light breeze", Status);

        // The double space and arrow are part of the row's text and must match exactly.
        var wind = Choose("Wind", "Gusty wind  ←");
        Assert.Equal(WindSetting.GustyLeft, _commits[^1].Wind);
        Assert.Equal("Gusty ←", wind.Value);
        Assert.Equal("Heavy snow · Gusty wind", Status);

        var fog = Choose("Fog", "Dense fog");
        Assert.Equal(FogLevel.Dense, _commits[^1].Fog);
        Assert.Equal("Dense", fog.Value);

        var clouds = Item<SwitchMenuItem>("Clouds");
        clouds.PerformClick();
        Assert.False(_commits[^1].Clouds);
        Assert.False(clouds.IsOn);
        var umbrella = Item<SwitchMenuItem>("Umbrella pointer");
        umbrella.PerformClick();
        Assert.True(_commits[^1].Umbrella);
        Assert.True(umbrella.IsOn);
        // Six commits, one per click: weather, intensity, wind, fog and the two switches.
        Assert.Equal(6, _commits.Count);

        // The labels follow the weather, and the last commit holds every change.
        Assert.NotNull(Item<SwitchMenuItem>("Snow in front of windows"));
        Assert.Equal((Weather.Snow, SnowIntensity.Heavy, WindSetting.GustyLeft, FogLevel.Dense),
                     (_commits[^1].Weather, _commits[^1].SnowIntensity, _commits[^1].Wind, _commits[^1].Fog));

        // The pause item is worded for the current weather; these three only call their callbacks,
        // so the commit count stays at six.
        Item<GlyphMenuItem>("Pause snow").PerformClick();
        Item<GlyphMenuItem>("Settings…").PerformClick();
        Item<GlyphMenuItem>("Exit").PerformClick();
        Assert.Equal((1, 1, 1, 6), (_pauses, _opened, _exits, _commits.Count));
    }

    [Fact]
    public void LightningFollowsTheStormAndTheStatusFollowsPauseWindAndLicence()
    {
        // Each weather keeps its own intensity, and Lightning follows whether that intensity is a
        // storm.
        Choose("Intensity", "Thunderstorm");
        Assert.True(_commits[^1].Lightning);
        Pick(Weather.Snow);
        Assert.False(_commits[^1].Lightning);
        Pick(Weather.Rain);   // rain's stored Thunderstorm brings the bolts back
        Assert.True(_commits[^1].Lightning);
        Pick(Weather.Hail);
        Choose("Intensity", "Severe hailstorm");
        Assert.True(_commits[^1].Lightning);
        Assert.Equal("Severe hailstorm · Light breeze", Status);

        // A custom speed shows instead of a preset, with no row ticked; a preset clears it.
        _s.CustomWind = 3.25f;
        // CustomWind is set directly, bypassing the commit, so Refresh is called by hand.
        _menu.Refresh();
        var wind = Item<GlyphMenuItem>("Wind");
        // 3.25 shows as +3.3 m/s, and no preset row is ticked.
        Assert.Equal(("+3.3 m/s", null), (wind.Value, Checked(wind)));
        Assert.EndsWith("Wind +3.3 m/s", Status);
        Choose("Wind", "Calm");
        Assert.Equal((null, WindSetting.Calm), (_commits[^1].CustomWind, _commits[^1].Wind));
        Assert.Equal("Calm", Checked(wind));

        // With both sounds off the volume is greyed out but keeps its value.
        Item<SwitchMenuItem>("Thunder sound").PerformClick();
        var volume = Item<GlyphMenuItem>("Volume");
        Assert.Equal((false, "Medium"), (volume.Enabled, volume.Value));

        // Set directly and refreshed; the pause item becomes Resume with a play glyph.
        _s.Paused = true;
        _menu.Refresh();
        Assert.Equal("Paused", Status);
        Assert.Equal(MenuGlyph.Play, Item<GlyphMenuItem>("Resume hail").Glyph);

        // The end of the trial replaces every other status, and the buy item says so.
        Trial(DateTime.MinValue);
        _menu.Refresh();
        Assert.Equal("The free trial has ended", Status);
        Assert.NotNull(Item<GlyphMenuItem>("Bring the rain back…"));
    }

    [Fact]
    public void LeversAndChipsKeepTheMenuOpenOtherClicksCloseIt()
    {
        var strip = _menu.Strip;
        // OnItemClicked is protected, so it is invoked by reflection to stand in for a click
        // without a mouse.
        var clicked = typeof(ToolStrip).GetMethod("OnItemClicked", BindingFlags.NonPublic | BindingFlags.Instance)!;
        void Click(ToolStripItem item) => clicked.Invoke(strip, [new ToolStripItemClickedEventArgs(item)]);

        strip.Show(new Point(100, 0));
        Click(Item<SwitchMenuItem>("Clouds"));
        strip.Close(ToolStripDropDownCloseReason.ItemClicked);
        Assert.True(strip.Visible);
        Click(Bar);
        strip.Close(ToolStripDropDownCloseReason.ItemClicked);
        Assert.True(strip.Visible);
        // The kept-open click does not carry over to a later close.
        strip.Close(ToolStripDropDownCloseReason.ItemClicked);
        Assert.False(strip.Visible);

        strip.Show(new Point(100, 0));
        Click(Item<SwitchMenuItem>("Clouds"));
        // A close from a click outside the menu goes through even right after a switch click; only
        // an ItemClicked close is held back.
        strip.Close(ToolStripDropDownCloseReason.AppClicked);
        Assert.False(strip.Visible);

        strip.Show(new Point(100, 0));
        // Exit is an ordinary item, so its click lets the close go through.
        Click(Item<GlyphMenuItem>("Exit"));
        strip.Close(ToolStripDropDownCloseReason.ItemClicked);
        Assert.False(strip.Visible);
    }

    [Fact]
    public void ALeftClickOnTheRaindropPausesAndAnotherResumes()
    {
        // TrayApp itself, in a trial that starts now, as on a first start.
        object? TrialStart(object? start)
        {
            // Sets or removes TrialStart under the current user's key and returns the old value so
            // the finally block can restore it.
            using var reg = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\DesktopRain");
            var was = reg.GetValue("TrialStart");
            if (start is null) reg.DeleteValue("TrialStart", throwOnMissingValue: false);
            else reg.SetValue("TrialStart", start);
            return was;
        }
        // A start of now in round-trip format with the invariant culture keeps the trial running.
        var started = TrialStart(DateTime.UtcNow.ToString("o", System.Globalization.CultureInfo.InvariantCulture));
        var app = new TrayApp(new EventWaitHandle(false, EventResetMode.AutoReset), new EventWaitHandle(false, EventResetMode.AutoReset),
                              new EventWaitHandle(false, EventResetMode.AutoReset), openSettings: false);
        try
        {
            // The icon is private; it is read by reflection so its tooltip text can be checked.
            var tray = (NotifyIcon)typeof(TrayApp).GetField("_tray", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(app)!;
            // OnMouseClick is protected; invoking it with a single left click raises the icon's
            // click handling without a real mouse.
            var clicked = typeof(NotifyIcon).GetMethod("OnMouseClick", BindingFlags.NonPublic | BindingFlags.Instance)!;
            void Click() => clicked.Invoke(tray, [new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0)]);

            Click();
            Assert.Equal("Desktop Rain (paused)", tray.Text);
            Click();
            Assert.StartsWith("Desktop Rain: ", tray.Text);
        }
        finally
        {
            // Exit runs even if an assertion fails, tearing the app down before the registry value
            // is put back.
            typeof(TrayApp).GetMethod("Exit", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(app, null);
            TrialStart(started);
        }
    }
}
