using System.Numerics;
using Vortice.Direct3D11;

namespace DesktopRain.Tests;

// The overlay's path from the scene to the screen, built as Overlay builds it: the geometry read
// from the X display the tests run on (run.sh starts one), RainScene.Update and Build each frame,
// then RainRenderer.Draw. The renderer stand-in draws nothing, but what the draws read out of the
// instance buffer is tallied by kind, which is how the frame is seen here.
public class OverlayTests
{
    static Dictionary<int, int> KindsOf(ReadOnlySpan<Instance> instances)
    {
        var counts = new Dictionary<int, int>();
        foreach (var i in instances)
        {
            counts.TryGetValue((int)i.Kind, out int n);
            counts[(int)i.Kind] = n + 1;
        }
        return counts;
    }

    static Dictionary<int, int> Drawn(RainRenderer renderer, ID3D11RenderTargetView target, RainScene scene, ScreenGeometry g)
    {
        renderer.Context.Tally = new InstanceTally();
        renderer.Draw(target, g.Width, g.Height, scene, g.Occluders.AsSpan(0, g.OccluderCount));
        return new Dictionary<int, int>(renderer.Context.Tally.Counts);
    }

    [Fact]
    public void EveryInstanceOfTheSceneReachesTheDrawCalls()
    {
        var g = new ScreenGeometry();
        Assert.True(g.RefreshMonitors());
        // Freezing rain with lightning and fog puts all three layer runs (cloud, bolt, frost)
        // into one frame, between the plain instances that Draw draws around them.
        var s = new Settings
        {
            Weather = Weather.Sleet, SleetIntensity = SleetIntensity.FreezingRain, Lightning = true,
            Fog = FogLevel.Fog, Clouds = true, GlassEffects = true,
        };
        var scene = new RainScene(3);
        scene.SkipRamp();
        using var renderer = new RainRenderer();
        var target = renderer.Device.CreateRenderTargetView(new ID3D11Texture2D());

        bool allRuns = false;
        for (int frame = 0; frame < 20 * 30 && !allRuns; frame++)
        {
            scene.Update(1 / 30f, s, g, true);
            scene.Build(s, g);
            int count = scene.Instances.Length;
            allRuns = scene.CloudInstances.GetOffsetAndLength(count).Length > 0
                      && scene.BoltInstances.GetOffsetAndLength(count).Length > 0
                      && scene.FrostInstances.GetOffsetAndLength(count).Length > 0;
            Assert.Equal(KindsOf(scene.Instances), Drawn(renderer, target, scene, g));
        }
        Assert.True(allRuns, "no frame had clouds, a bolt and frost together");

        // A frame with nothing in it draws nothing: no instance left over from the last frame.
        scene.Clear();
        scene.Build(s, g);
        Assert.Empty(Drawn(renderer, target, scene, g));
    }

    [Fact]
    public void TheGeometryComesFromTheXScreenAndItsWindows()
    {
        var g = new ScreenGeometry();
        g.RefreshMonitors();

        using var form = new Form
        {
            StartPosition = FormStartPosition.Manual, FormBorderStyle = FormBorderStyle.None,
            Bounds = new Rectangle(200, 300, 400, 200), ShowInTaskbar = false,
        };
        form.Show();
        Application.DoEvents();
        g.RefreshWindows(0);

        // Rain lands on the window's top edge over its columns, and nowhere else.
        Assert.Equal(300f, g.Ledge[g.BucketOf(400)]);
        Assert.True(float.IsPositiveInfinity(g.Ledge[g.BucketOf(100)]));
        Assert.Contains(new Vector4(200, 300, 600, 500), g.Occluders.Take(g.OccluderCount));
    }

    [Fact]
    public void RainAudioPlaysTheSynthesisedRainThroughWinmm()
    {
        // The stand-in winmm writes what it plays to this file, read from the environment when the
        // first device opens with it set.
        string wav = Path.Combine(Path.GetTempPath(), $"rain-audio-{Guid.NewGuid():N}.wav");
        Environment.SetEnvironmentVariable("DESKTOP_RAIN_WAVE_LOG", wav);
        try
        {
            using (var audio = new RainAudio { Intensity = 1, Volume = 1 })
            {
                audio.SetEnabled(true);
                Thread.Sleep(700);
            }

            using var reader = new BinaryReader(File.OpenRead(wav));
            reader.ReadBytes(22);
            Assert.Equal(RainSynth.Channels, reader.ReadInt16());
            Assert.Equal(RainSynth.SampleRate, reader.ReadInt32());
            reader.ReadBytes(6);
            Assert.Equal(RainSynth.BitsPerSample, reader.ReadInt16());
            reader.ReadBytes(4);
            int bytes = reader.ReadInt32();
            // Played at the pace of the format: 0.7 s and the fade, not everything rendered at once.
            Assert.InRange(bytes, RainSynth.SampleRate * RainSynth.BlockAlign / 4, RainSynth.SampleRate * RainSynth.BlockAlign * 2);
            var pcm = new short[bytes / 2];
            Buffer.BlockCopy(reader.ReadBytes(bytes), 0, pcm, 0, bytes);
            double rms = Math.Sqrt(pcm.Average(x => (double)x * x));
            Assert.True(rms > 100, $"the rain is near silent (rms {rms:0})");
        }
        finally
        {
            Environment.SetEnvironmentVariable("DESKTOP_RAIN_WAVE_LOG", null);
            File.Delete(wav);
        }
    }
}
