// Stand-in for the Vortice Direct3D 11 / DXGI / DirectComposition bindings, which these machines
// lack: a swap chain that shows nothing. Present keeps a display's pace, and writes what the frame
// drew to the render log when DESKTOP_RAIN_RENDER_LOG names a file.
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using DesktopRain;
using SharpGen.Runtime;
using Vortice.Direct3D11;

namespace Vortice.DXGI;

internal sealed class IDXGIDevice1 : ComObject
{
    public void SetMaximumFrameLatency(uint maxLatency)
    {
    }

    public IDXGIAdapter GetAdapter() => new();
}

internal sealed class IDXGIAdapter : ComObject
{
    public T GetParent<T>() where T : ComObject, new() => new();
}

internal sealed class IDXGIFactory2 : ComObject
{
    public IDXGISwapChain1 CreateSwapChainForComposition(ID3D11Device device, SwapChainDescription1 description)
        => new(device.ImmediateContext);
}

internal sealed class IDXGISwapChain1(ID3D11DeviceContext context) : ComObject
{
    /// <summary>A display refreshing at 60 Hz.</summary>
    private const double RefreshSeconds = 1.0 / 60.0;

    private readonly Stopwatch _clock = Stopwatch.StartNew();
    /// <summary>When the last frame was due on the display, in seconds of _clock.</summary>
    private double _shown;

    /// <summary>Waits for the vertical blank the sync interval asks for, as a flip-model present does.</summary>
    public Result Present(uint syncInterval)
    {
        RenderLog.Presented(context);
        double due = _shown + syncInterval * RefreshSeconds;
        double now = _clock.Elapsed.TotalSeconds;
        if (due > now)
        {
            Thread.Sleep(TimeSpan.FromSeconds(due - now));
            _shown = due;
        }
        else
        {
            // A frame that comes late goes out at once, and the pace starts again from it.
            _shown = now;
        }
        return default;
    }

    public T GetBuffer<T>(uint index) where T : ComObject, new() => new();

    public Result ResizeBuffers(uint bufferCount, uint width, uint height, Format newFormat) => default;
}

/// <summary>
/// Writes, at most once a second, how many instances of each kind the last presented frame drew,
/// one "Kind count" line each after a line with the frame's number and time.
/// </summary>
internal static class RenderLog
{
    private static readonly string? Path = Environment.GetEnvironmentVariable("DESKTOP_RAIN_RENDER_LOG") is { Length: > 0 } p ? p : null;

    /// <summary>The names of the kinds, from the constants in <see cref="Kinds"/>.</summary>
    private static readonly Dictionary<int, string> Names = typeof(Kinds)
        .GetFields(BindingFlags.Public | BindingFlags.Static)
        .Where(f => f.IsLiteral)
        .ToDictionary(f => (int)(float)f.GetRawConstantValue()!, f => f.Name);

    private static readonly Stopwatch Clock = Stopwatch.StartNew();
    private static long _frames;
    private static double _next;

    /// <summary>
    /// Called as each frame is presented. Only the frame after one that found the log due is
    /// counted, so the other frames cost nothing.
    /// </summary>
    public static void Presented(ID3D11DeviceContext context)
    {
        _frames++;
        if (Path == null) return;
        double now = Clock.Elapsed.TotalSeconds;
        if (context.Tally != null)
        {
            var lines = new List<string> { FormattableString.Invariant($"frame {_frames} at {now:0.0} s") };
            foreach (var drawn in context.Tally.Counts)
                lines.Add($"{(Names.TryGetValue(drawn.Key, out var name) ? name : $"Kind{drawn.Key}")} {drawn.Value}");
            File.WriteAllLines(Path, lines);
            context.Tally = null;
            _next = now + 1;
        }
        else if (now >= _next)
        {
            context.Tally = new InstanceTally();
        }
    }
}

internal readonly struct SampleDescription
{
    /// <summary>Nothing is sampled here, so the count and quality are not kept.</summary>
    public SampleDescription(uint count, uint quality)
    {
    }
}

internal struct SwapChainDescription1
{
    public uint Width, Height;
    public Format Format;
    public SampleDescription SampleDescription;
    public Usage BufferUsage;
    public uint BufferCount;
    public Scaling Scaling;
    public SwapEffect SwapEffect;
    public AlphaMode AlphaMode;
}

// The enum values are DXGI's own.

internal enum Format
{
    R32G32B32A32_Float = 2,
    R32G32_Float = 16,
    B8G8R8A8_UNorm = 87,
}

[Flags]
internal enum Usage
{
    RenderTargetOutput = 0x20,
}

internal enum Scaling
{
    Stretch = 0,
}

internal enum SwapEffect
{
    FlipSequential = 3,
}

internal enum AlphaMode
{
    Premultiplied = 1,
}
