namespace DesktopRain.Tests;

// Puddles and glaze (GroundWater), drops and frost on the glass (GlassLayer) and the night sky
// (NightSky), driven through RainScene as Overlay drives it: Update with the settings and a laid
// out ScreenGeometry, then Build, reading what the frame would draw.
public class WaterGlassSkyTests
{
    const float Dt = 1f / 30f;

    // One 1280x800 monitor with a 28-pixel taskbar, or two side by side.
    static ScreenGeometry Layout(bool second = false)
    {
        var g = new ScreenGeometry();
        var one = (new Native.RECT(0, 0, 1280, 800), new Native.RECT(0, 0, 1280, 772), true, "\\\\.\\DISPLAY1");
        var two = (new Native.RECT(1280, 0, 2560, 800), new Native.RECT(1280, 0, 2560, 800), false, "\\\\.\\DISPLAY2");
        g.SetLayout(new Native.RECT(0, 0, second ? 2560 : 1280, 800), second ? [one, two] : [one]);
        return g;
    }

    static Settings Weather(Weather w) => new() { Weather = w, NaturalVariation = false, TimeOfDay = false, Clouds = false };

    static Instance[] Run(RainScene scene, Settings s, ScreenGeometry g, float seconds, bool active = true, float dt = Dt)
    {
        for (float t = 0; t < seconds; t += dt) scene.Update(dt, s, g, active);
        scene.Build(s, g);
        return scene.Instances.ToArray();
    }

    static Instance[] Of(Instance[] frame, float kind) => frame.Where(i => i.Kind == kind).ToArray();

    [Fact]
    public void PuddlesFillInRainAndDryAfterIt()
    {
        var g = Layout();
        var s = Weather(DesktopRain.Weather.Rain);
        s.Intensity = Intensity.Heavy;
        var scene = new RainScene(7);

        var puddles = Of(Run(scene, s, g, 30f), Kinds.Water);
        Assert.True(puddles.Length > 20, $"{puddles.Length} puddles after 30 s of heavy rain");
        // They lie on the floor of the work area, above the taskbar, and have depth.
        Assert.All(puddles, p => Assert.Equal(772f, p.Pos.Y));
        Assert.Contains(puddles, p => p.Len > 1f && p.Alpha > 0.5f);
        // Patches with dry ground between them: not every bucket holds water.
        Assert.True(puddles.Length < g.Buckets * 0.9f);

        s.Weather = DesktopRain.Weather.Clear;
        var frame = Run(scene, s, g, 30f, dt: 0.05f);
        Assert.InRange(Of(frame, Kinds.Water).Length, 1, puddles.Length - 1);
        Assert.Empty(Of(Run(scene, s, g, 120f, dt: 0.05f), Kinds.Water));
    }

    [Fact]
    public void FreezingRainGlazesThenThawsToWaterThatDries()
    {
        var g = Layout();
        var s = Weather(DesktopRain.Weather.Sleet);
        s.SleetIntensity = SleetIntensity.FreezingRain;
        var scene = new RainScene(11);

        var frame = Run(scene, s, g, 30f);
        Assert.True(Of(frame, Kinds.Glaze).Length > 50);
        Assert.Empty(Of(frame, Kinds.Water));

        // Paused, the ice melts into water, which then dries.
        frame = Run(scene, s, g, 10f, active: false, dt: 0.05f);
        Assert.NotEmpty(Of(frame, Kinds.Water));
        Assert.True(Of(frame, Kinds.Glaze).Length > 0);
        Run(scene, s, g, 300f, active: false, dt: 0.1f);
        Assert.True(scene.IsIdle);
    }

    [Fact]
    public void PuddlesSettingOffOrMonitorOffKeepsTheGroundDry()
    {
        var g = Layout(second: true);
        g.SetDisabledMonitors(["\\\\.\\DISPLAY2"]);
        var s = Weather(DesktopRain.Weather.Rain);
        s.Intensity = Intensity.Heavy;

        var puddles = Of(Run(new RainScene(3), s, g, 20f), Kinds.Water);
        Assert.NotEmpty(puddles);
        Assert.All(puddles, p => Assert.True(p.Pos.X < 1280f));

        s.Puddles = false;
        Assert.Empty(Of(Run(new RainScene(3), s, g, 20f), Kinds.Water));
    }

    [Fact]
    public void DropsGatherOnTheGlassInRainAndDryOff()
    {
        var g = Layout(second: true);
        g.SetDisabledMonitors(["\\\\.\\DISPLAY2"]);
        var s = Weather(DesktopRain.Weather.Rain);
        s.Intensity = Intensity.Heavy;
        var scene = new RainScene(5);

        var drops = Of(Run(scene, s, g, 60f), Kinds.GlassDrop);
        Assert.True(drops.Length > 30, $"{drops.Length} drops on the glass");
        Assert.All(drops, d => Assert.True(d.Pos.X < 1280f));   // none on the switched-off monitor
        // Grown and merged until heavy enough to break away: a running drop is drawn stretched.
        Assert.Contains(drops, d => d.Dir.Y > 1.15f);

        s.Weather = DesktopRain.Weather.Clear;
        Assert.NotEmpty(Of(Run(scene, s, g, 10f, dt: 0.05f), Kinds.GlassDrop));
        Assert.Empty(Of(Run(scene, s, g, 90f, dt: 0.05f), Kinds.GlassDrop));

        // With glass effects off nothing lands on the glass.
        s.Weather = DesktopRain.Weather.Rain;
        s.GlassEffects = false;
        Assert.Empty(Of(Run(new RainScene(5), s, g, 20f), Kinds.GlassDrop));
    }

    [Fact]
    public void FrostGrowsInSnowAndMeltsAfter()
    {
        var g = Layout(second: true);
        g.SetDisabledMonitors(["\\\\.\\DISPLAY2"]);
        var s = Weather(DesktopRain.Weather.Snow);
        var scene = new RainScene(9);

        float FrostLen()
        {
            var quads = scene.Instances[scene.FrostInstances].ToArray();
            // One quad per enabled monitor, covering it.
            Assert.All(quads, q => { Assert.Equal(Kinds.Frost, q.Kind); Assert.Equal(new System.Numerics.Vector2(1280, 800), q.Dir); });
            return quads.Length == 0 ? 0f : Assert.Single(quads).Len;
        }

        Run(scene, s, g, 10f, dt: 0.05f);
        float early = FrostLen();
        Run(scene, s, g, 50f, dt: 0.05f);
        float later = FrostLen();
        Assert.InRange(early, 0.05f, 0.5f);
        Assert.InRange(later, early + 0.2f, 1f);

        // Rain brings no frost: it melts back, faster than it came, and goes altogether.
        s.Weather = DesktopRain.Weather.Rain;
        Run(scene, s, g, 10f, dt: 0.05f);
        Assert.InRange(FrostLen(), 0.005f, later * 0.6f);
        Run(scene, s, g, 80f, dt: 0.05f);
        Assert.Equal(0f, FrostLen());

        // Freezing rain frosts half way; with glass effects off, snow frosts nothing.
        s.Weather = DesktopRain.Weather.Sleet;
        s.SleetIntensity = SleetIntensity.FreezingRain;
        Run(scene, s, g, 150f, dt: 0.05f);
        Assert.InRange(FrostLen(), 0.4f, 0.5f);
        s.Weather = DesktopRain.Weather.Snow;
        s.GlassEffects = false;
        Assert.Empty(Of(Run(new RainScene(9), s, g, 20f, dt: 0.05f), Kinds.Frost));
    }

    [Fact]
    public void StarsAndMoonShowOnlyOnClearNights()
    {
        var g = Layout(second: true);
        var s = Weather(DesktopRain.Weather.Clear);
        s.SkyCover = SkyCover.Clear;

        // By day: the synced flag says day, or the time of day is off.
        s.TimeOfDay = true;
        s.WeatherSync = true;
        s.SyncIsDay = true;
        var frame = Run(new RainScene(2), s, g, 30f, dt: 0.05f);
        Assert.Empty(Of(frame, Kinds.Star));
        Assert.Empty(Of(frame, Kinds.Moon));
        s.TimeOfDay = false;
        s.SyncIsDay = false;
        Assert.Empty(Of(Run(new RainScene(2), s, g, 30f, dt: 0.05f), Kinds.Star));

        // A weather picked by hand ends the following, and the clock alone says day or night
        // again, whatever the last sync said.
        s.TimeOfDay = true;
        s.WeatherSync = false;
        int byClock = Of(Run(new RainScene(2), s, g, 30f, dt: 0.05f), Kinds.Star).Length;
        s.SyncIsDay = true;
        Assert.Equal(byClock, Of(Run(new RainScene(2), s, g, 30f, dt: 0.05f), Kinds.Star).Length);

        // At night: stars over both monitors, one moon on the primary, upright in the north.
        s.WeatherSync = true;
        s.SyncIsDay = false;
        var scene = new RainScene(2);
        frame = Run(scene, s, g, 30f, dt: 0.05f);
        var stars = Of(frame, Kinds.Star);
        Assert.True(stars.Length > 100, $"{stars.Length} stars");
        Assert.Contains(stars, st => st.Pos.X > 1280f);
        var moon = Assert.Single(Of(frame, Kinds.Moon));
        Assert.InRange(moon.Pos.X, 0f, 1280f);
        Assert.InRange(moon.Dir.Y, 0f, 1f);   // the phase
        Assert.Equal(1f, moon.Len);

        // Overcast or other weather hides the sky; it fades rather than vanishing at once.
        s.SkyCover = SkyCover.Overcast;
        frame = Run(scene, s, g, 0.5f, dt: 0.05f);
        Assert.NotEmpty(Of(frame, Kinds.Moon));
        Assert.True(Of(frame, Kinds.Moon)[0].Alpha < moon.Alpha);
        frame = Run(scene, s, g, 30f, dt: 0.05f);
        Assert.Empty(Of(frame, Kinds.Star));
        Assert.Empty(Of(frame, Kinds.Moon));

        // South of the equator the moon is turned; a switched-off monitor gets no stars.
        s.SkyCover = SkyCover.PartlyCloudy;
        s.SyncLatitude = -33.9;
        g.SetDisabledMonitors(["\\\\.\\DISPLAY2"]);
        frame = Run(new RainScene(2), s, g, 30f, dt: 0.05f);
        Assert.Equal(-1f, Assert.Single(Of(frame, Kinds.Moon)).Len);
        Assert.NotEmpty(Of(frame, Kinds.Star));
        Assert.All(Of(frame, Kinds.Star), st => Assert.True(st.Pos.X < 1280f));
    }
}
