// The night sky: stars over the enabled monitors, and the moon in its real
// phase for today's date. The sky comes out as night falls under a clear or
// partly cloudy sky and fades with daylight and cloud: the brightest stars
// show first at dusk and go last at dawn. Stars twinkle, and thin out
// towards the bottom of each monitor, where the sky meets the haze.
//
// South of the equator the moon is seen the other way up, so its seas turn
// over and the waxing moon is lit on the left.
using System.Numerics;

namespace DesktopRain;

internal sealed class NightSky
{
    public const int MaxStars = 1500;

    // Stars per megapixel of monitor at scale 1: about 250 on a 1080p screen.
    const float StarsPerMegapixel = 120f;
    // The new moon of 6 January 2000, 18:14 UT, and the mean time from one new
    // moon to the next, in days.
    static readonly DateTime KnownNewMoon = new(2000, 1, 6, 18, 14, 0, DateTimeKind.Utc);
    const double SynodicMonth = 29.530588853;

    readonly Star[] _stars = new Star[MaxStars];
    int _count;
    uint _rng = 0x5747_2A11;
    Vector4[] _rects = Array.Empty<Vector4>();   // the layout the stars were scattered for
    bool[] _on = Array.Empty<bool>();
    float _show;           // 0 hidden … 1 a full night sky
    float _time, _phase;
    bool _southern;

    public bool IsEmpty => _show <= 0f;
    public void Clear() { _show = 0f; }

    /// <param name="night">0 by day … 1 at full night.</param>
    /// <param name="clear">How clear the sky is: 1 clear, less when partly cloudy, 0 overcast or in other weather.</param>
    public void Update(float dt, float night, float clear, bool southern, ScreenGeometry g)
    {
        // Wrapped so the twinkle's float steps stay fine however long it runs.
        _time = (_time + dt) % 3600f;
        float target = night * clear;
        _show += (target - _show) * MathF.Min(1f, dt / 3f);
        // The ease only approaches zero, so it snaps there once faint and
        // unwanted, letting IsEmpty become true.
        if (_show < 0.003f && target <= 0f) _show = 0f;
        if (_show <= 0f) return;

        _southern = southern;
        // 0 new, 0.25 first quarter, 0.5 full, 0.75 last quarter.
        double months = (DateTime.UtcNow - KnownNewMoon).TotalDays / SynodicMonth;
        _phase = (float)(months - Math.Floor(months));
        if (!g.MonitorRects.AsSpan().SequenceEqual(_rects) || !g.MonitorOn.AsSpan().SequenceEqual(_on))
            Scatter(g);
    }

    // Scatters the stars afresh over the enabled monitors, whenever the
    // monitors or the ones switched on change.
    void Scatter(ScreenGeometry g)
    {
        _rects = (Vector4[])g.MonitorRects.Clone();
        _on = (bool[])g.MonitorOn.Clone();
        _count = 0;
        float s = g.Scale;
        for (int m = 0; m < _rects.Length; m++)
        {
            if (!_on[m]) continue;
            var r = _rects[m];
            float w = r.Z - r.X, h = r.W - r.Y;
            int stars = (int)(StarsPerMegapixel * w * h / 1_000_000f / (s * s));
            for (int i = 0; i < stars && _count < MaxStars; i++)
            {
                // Most stars are faint; the fifth power leaves a bright few.
                float b = MathF.Pow(Rand(), 5f);
                float y = Rand();
                _stars[_count++] = new Star
                {
                    X = r.X + Rand() * w,
                    Y = r.Y + y * h,
                    Size = (0.5f + 1.9f * b) * s,
                    Bright = (0.35f + 0.65f * MathF.Sqrt(b)) * (1f - 0.75f * y * y),
                    // Mostly white and blue-white, a few yellow and orange.
                    Heat = Rand() + Rand() - 1.1f,
                    Twinkle = 1.5f + 3f * Rand(),
                    Phase = Rand() * 6.2832f,
                };
            }
        }
    }

    /// <summary>Stars (Kind 18) and the moon (Kind 19), behind everything else.</summary>
    public void Build(Instance[] inst, ref int n, float vis, ScreenGeometry g)
    {
        if (_show <= 0f) return;
        float a0 = MathF.Min(1f, vis);
        for (int i = 0; i < _count && n < inst.Length; i++)
        {
            ref Star st = ref _stars[i];
            // Bright stars are seen in a half-dark sky; faint ones need it full.
            float seen = Math.Clamp(2f * _show - (1f - st.Bright), 0f, 1f);
            if (seen <= 0f) continue;
            float twinkle = 0.8f + 0.2f * MathF.Sin(_time * st.Twinkle + st.Phase);
            // The quad reaches past the core, and further for the spikes of a
            // star over a pixel across.
            float reach = MathF.Max(st.Size, 0.8f) * (st.Size > 1f ? 6f : 2.5f);
            inst[n++] = new Instance
            {
                Pos = new Vector2(st.X, st.Y),
                Dir = new Vector2(reach, reach),
                Len = st.Size, Width = st.Heat,
                Alpha = st.Bright * seen * twinkle * a0,
                Kind = Kinds.Star,
            };
        }

        // The moon rides high on the primary monitor, or the first one on.
        int m = Array.IndexOf(g.MonitorOn, true);
        if (m < 0 || n >= inst.Length) return;
        if (g.PrimaryMonitor < g.MonitorOn.Length && g.MonitorOn[g.PrimaryMonitor]) m = g.PrimaryMonitor;
        var r = g.MonitorRects[m];
        inst[n++] = new Instance
        {
            Pos = new Vector2(r.X + 0.78f * (r.Z - r.X), r.Y + 0.17f * (r.W - r.Y)),
            Dir = new Vector2(18f * g.Scale, _phase),
            // -1 turns the disc half round for the southern hemisphere.
            Len = _southern ? -1f : 1f,
            Alpha = _show * a0,
            Kind = Kinds.Moon,
        };
    }

    float Rand()
    {
        uint x = _rng;
        x ^= x << 13;
        x ^= x >> 17;
        x ^= x << 5;
        _rng = x;
        // The top 24 bits are scaled into [0, 1), and 1 is never returned.
        return (x >> 8) * (1f / (1 << 24));
    }

    struct Star
    {
        public float X, Y, Size;           // position and radius in pixels
        public float Bright, Heat;         // peak alpha; -1 blue-white … 1 orange
        public float Twinkle, Phase;       // twinkle rate and its phase
    }
}
