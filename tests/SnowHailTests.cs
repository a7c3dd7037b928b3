namespace DesktopRain.Tests;

// Snow and hail driven as Overlay drives them: RainScene.Update with the settings and a laid-out
// ScreenGeometry every frame, then Build, reading what the renderer would be given.
public class SnowHailTests
{
    const float Dt = 1f / 60f;
    const float FloorY = 760f;      // the work area ends above a 40-pixel taskbar

    // One 1280 x 800 monitor, as the program's Xvfb screen.
    static ScreenGeometry Desktop()
    {
        var g = new ScreenGeometry();
        var screen = new Native.RECT(0, 0, 1280, 800);
        g.SetLayout(screen, [(screen, new Native.RECT(0, 0, 1280, (int)FloorY), true, "\\\\.\\DISPLAY1")]);
        return g;
    }

    // Puts one window on the screen as RefreshWindows records it: its top is the ledge of every
    // bucket whose middle it covers.
    static void Window(ScreenGeometry g, int left, int top, int right)
    {
        for (int b = 0; b < g.Buckets; b++)
        {
            int x = b * ScreenGeometry.Bucket + ScreenGeometry.Bucket / 2;
            g.Ledge[b] = x >= left && x < right ? top : float.PositiveInfinity;
        }
    }

    static void Run(RainScene scene, Settings s, ScreenGeometry g, float seconds, Action? eachFrame = null)
    {
        for (int i = 0; i < (int)(seconds / Dt); i++)
        {
            scene.Update(Dt, s, g, true);
            eachFrame?.Invoke();
        }
    }

    static Instance[] Drawn(RainScene scene, Settings s, ScreenGeometry g, float kind)
    {
        scene.Build(s, g);
        return scene.Instances.ToArray().Where(i => i.Kind == kind).ToArray();
    }

    static RainScene Started()
    {
        var scene = new RainScene(7);
        scene.SkipRamp();
        return scene;
    }

    [Fact]
    public void SnowPilesOnTheFloorAndWindowTopSlidesOffWhenTheWindowMovesAndClears()
    {
        var g = Desktop();
        Window(g, 300, 300, 700);
        var s = new Settings { Weather = Weather.Snow };
        var scene = Started();
        Run(scene, s, g, 20f);

        Assert.NotEmpty(Drawn(scene, s, g, Kinds.Flake));
        var piles = Drawn(scene, s, g, Kinds.Pile);
        // Every drift sits on its bucket's surface: the floor, or the window's top over the window.
        Assert.All(piles, p => Assert.True(p.Pos.Y == FloorY || p.Pos.Y == 300f && p.Pos.X >= 296f && p.Pos.X < 700f,
            $"drift at {p.Pos}"));
        Assert.All(piles, p => Assert.True(p.Len > 0f && p.Width > 0f && p.Dir.X == ScreenGeometry.Bucket));
        Assert.True(piles.Count(p => p.Pos.Y == FloorY) > g.Buckets * 3 / 4);
        Assert.True(piles.Count(p => p.Pos.Y == 300f) > 40);

        // The window moves: its snow drops off at once and builds again on the new top.
        Window(g, 800, 200, 1100);
        scene.Update(Dt, s, g, true);
        Assert.DoesNotContain(Drawn(scene, s, g, Kinds.Pile), p => p.Pos.Y == 300f);
        Run(scene, s, g, 10f);
        Assert.Contains(Drawn(scene, s, g, Kinds.Pile), p => p.Pos.Y == 200f && p.Pos.X >= 792f);

        // Clear: what still falls is pulled down and the drifts melt.
        s = new Settings { Weather = Weather.Clear };
        Run(scene, s, g, 30f);
        Assert.Empty(Drawn(scene, s, g, Kinds.Flake));
        Assert.Empty(Drawn(scene, s, g, Kinds.Pile));
    }

    [Fact]
    public void HailBouncesLiesOnTheFloorAndWindowTopThenMeltsOnClear()
    {
        var g = Desktop();
        Window(g, 300, 300, 700);
        var s = new Settings { Weather = Weather.Hail };
        var scene = Started();
        bool bounced = false;
        Run(scene, s, g, 15f, () => bounced |= Drawn(scene, s, g, Kinds.Hail).Any(h => h.Len > 0f && h.Dir.Y < 0f));
        Assert.True(bounced, "no stone went back up");

        // Lying stones have no trail and rest on the floor or on the window's top.
        var lying = Drawn(scene, s, g, Kinds.Hail).Where(h => h.Len == 0f).ToArray();
        bool OnFloor(Instance h) => h.Pos.Y <= FloorY && h.Pos.Y > FloorY - 10f;
        bool OnLedge(Instance h) => h.Pos.Y <= 300f && h.Pos.Y > 290f && h.Pos.X >= 296f && h.Pos.X < 704f;
        Assert.All(lying, h => Assert.True(OnFloor(h) || OnLedge(h), $"stone lying at {h.Pos}"));
        Assert.True(lying.Count(OnFloor) > 100);
        Assert.True(lying.Count(OnLedge) > 20);

        // Clear: the lying stones shrink as they melt, and are gone within a few seconds.
        float before = lying.Average(h => h.Width);
        s = new Settings { Weather = Weather.Clear };
        Run(scene, s, g, 3.5f);
        var melting = Drawn(scene, s, g, Kinds.Hail).Where(h => h.Len == 0f).ToArray();
        Assert.NotEmpty(melting);
        Assert.True(melting.Average(h => h.Width) < 0.8f * before);
        Run(scene, s, g, 2f);
        Assert.Empty(Drawn(scene, s, g, Kinds.Hail));
    }

    [Fact]
    public void SleetBringsSmallPelletsAndRainThatNeverLieAndMeltsLyingHail()
    {
        var g = Desktop();
        Window(g, 300, 300, 700);
        var s = new Settings { Weather = Weather.Hail };
        var scene = Started();
        Run(scene, s, g, 10f);
        Assert.Contains(Drawn(scene, s, g, Kinds.Hail), h => h.Len == 0f);

        // Sleet is a change of weather: the hail that lay melts, though hail's own kind still falls.
        s = new Settings { Weather = Weather.Sleet };
        Run(scene, s, g, 6f);
        var pellets = Drawn(scene, s, g, Kinds.Hail);
        Assert.NotEmpty(pellets);
        Assert.DoesNotContain(pellets, h => h.Len == 0f);
        Assert.All(pellets, h => Assert.True(h.Width < 2f, $"pellet {h.Width} px wide"));
        Assert.NotEmpty(Drawn(scene, s, g, Kinds.Streak));
        Run(scene, s, g, 6f);
        Assert.DoesNotContain(Drawn(scene, s, g, Kinds.Hail), h => h.Len == 0f);

        s = new Settings { Weather = Weather.Clear };
        Run(scene, s, g, 8f);
        Assert.Empty(Drawn(scene, s, g, Kinds.Hail));
        Assert.Empty(Drawn(scene, s, g, Kinds.Flake));
    }

    [Fact]
    public void SnowSettlesOnlyWhereTheSwitchesAllow()
    {
        var g = Desktop();
        Window(g, 300, 300, 700);

        // Not settling on windows: snow falls past the window's top and drifts only on the floor.
        var s = new Settings { Weather = Weather.Snow, SplashOnWindows = false };
        var scene = Started();
        Run(scene, s, g, 15f);
        var piles = Drawn(scene, s, g, Kinds.Pile);
        Assert.NotEmpty(piles);
        Assert.All(piles, p => Assert.Equal(FloorY, p.Pos.Y));

        // Not piling up: flakes fall, nothing gathers.
        s = new Settings { Weather = Weather.Snow, PileUp = false };
        scene = Started();
        Run(scene, s, g, 15f);
        Assert.NotEmpty(Drawn(scene, s, g, Kinds.Flake));
        Assert.Empty(Drawn(scene, s, g, Kinds.Pile));

        // Hail with piling off bounces and is gone: nothing lies.
        s = new Settings { Weather = Weather.Hail, PileUp = false };
        scene = Started();
        Run(scene, s, g, 10f);
        Assert.NotEmpty(Drawn(scene, s, g, Kinds.Hail));
        Assert.DoesNotContain(Drawn(scene, s, g, Kinds.Hail), h => h.Len == 0f);
    }
}
