namespace DesktopRain.Tests;

// Leaves driven as Overlay drives them: RainScene.Update with the settings and a laid-out
// ScreenGeometry every frame, then Build, reading what the renderer would be given.
public class LeafTests
{
    [Fact]
    public void NoMoreThanTheLimitRestForLong()
    {
        // Many leaves over three 1920 x 1080 monitors land faster than 300 resting leaves' 40 to
        // 90 seconds of rest can make room, so the limit on resting leaves decides how many lie.
        const int floorY = 1040;
        var g = new ScreenGeometry();
        g.SetLayout(new Native.RECT(0, 0, 5760, 1080), [.. Enumerable.Range(0, 3).Select(m => (
            new Native.RECT(1920 * m, 0, 1920 * (m + 1), 1080), new Native.RECT(1920 * m, 0, 1920 * (m + 1), floorY),
            m == 0, $"\\\\.\\DISPLAY{m + 1}"))]);
        var s = new Settings { Leaves = LeafAmount.Many };
        var scene = new RainScene(7);
        scene.SkipRamp();
        var resting = new List<int>();
        for (int frame = 1; frame <= 240 * 60; frame++)
        {
            scene.Update(1f / 60f, s, g, true);
            if (frame < 60 * 60 || frame % 60 != 0) continue;
            scene.Build(s, g);
            resting.Add(scene.Instances.ToArray().Count(i => i.Kind == Kinds.Leaf && i.Pos.Y > floorY - 40f));
        }
        // Over the limit a leaf that lands rests only 2 to 4 seconds, so only a few more lie at
        // a time, and some that are still falling are near the floor.
        Assert.InRange(resting.Average(), 250, 320);
    }
}
