// Falling snow and the drifts it leaves. Flakes enter from the top edge or
// from the upwind side, drift with the wind, sway as they sink and ride the
// slow eddies of the air. With piling on, each flake that lands adds its share
// to a drift along the floor of the work area or, when settling on windows,
// along the top of a window. Drifts slump into their neighbours where they
// grow steep and spill off the ends of a window top. A window that moves away
// from under its snow drops it as clumps that fall to the floor, and drifts
// melt once nothing feeds them.
//
// Each flake has a depth factor K, as leaves do. Its size, speeds and sway
// scale with K, and deeper flakes are fainter.
namespace DesktopRain;

internal sealed class SnowFall
{
    public const int MaxFlakes = 6000;

    readonly Flake[] _flakes = new Flake[MaxFlakes];
    int _count;
    float[] _floor = Array.Empty<float>();     // drift height on the floor, per bucket
    float[] _ledge = Array.Empty<float>();     // drift height on a window top, per bucket
    float[] _ledgeAt = Array.Empty<float>();   // the window top that drift lies on
    bool _anyDrift;
    uint _rng = 0x5A0F_1A4E;

    const float PixelsPerMetre = 450f;
    const float FloorDepth = 34f, LedgeDepth = 14f;   // deepest drifts, in pixels at scale 1

    public bool IsEmpty => _count == 0 && !_anyDrift;

    public void Clear()
    {
        _count = 0;
        Array.Clear(_floor);
        Array.Clear(_ledge);
        _anyDrift = false;
    }

    // Target airborne flakes per unit of monitor area at full rate. Scaled
    // by the monitor's megapixels over the squared scale, and capped at
    // MaxFlakes; fine powder comes in more flakes, big crystals in fewer.
    static float DensityFor(SnowIntensity intensity, FlakeSize size) => (intensity switch
    {
        SnowIntensity.Flurries => 120f,
        SnowIntensity.Light => 350f,
        SnowIntensity.Heavy => 1500f,
        SnowIntensity.Blizzard => 2400f,
        _ => 800f,
    }) * (size == FlakeSize.Fine ? 1.5f : size == FlakeSize.Large ? 0.6f : 1f);

    /// <summary>
    /// The drift arrays follow the bucket count. A new layout comes with a
    /// cleared scene, so nothing worth keeping is lost here.
    /// </summary>
    void Ensure(ScreenGeometry g)
    {
        if (_floor.Length == g.Buckets) return;
        _floor = new float[g.Buckets];
        _ledge = new float[g.Buckets];
        _ledgeAt = new float[g.Buckets];
        _anyDrift = false;
    }

    /// <param name="gravity">Extra pull, already scaled to the display. Once
    /// snow is no longer wanted it brings down what is still in the air, at
    /// this many metres per second squared, and it hastens the melt of drifts
    /// that nothing feeds.</param>
    public void Update(float dt, float time, float wind, float rate, float gravity,
        SnowIntensity intensity, FlakeSize size, bool settleOnWindows, bool pileUp, ScreenGeometry g)
    {
        Ensure(g);
        bool feeding = pileUp && rate > 0f;
        UpdateDrifts(dt, wind, gravity, feeding, feeding && settleOnWindows, g);

        float scaleFactor = g.MonitorMegapixels / (g.Scale * g.Scale);
        int target = (int)MathF.Min(MaxFlakes, DensityFor(intensity, size) * scaleFactor * rate);
        int deficit = target - _count;
        if (deficit > 0)
        {
            // At most half the target per second, plus one per frame, so the
            // sky fills gradually as the snow starts.
            int spawn = Math.Min(deficit, (int)(target * dt * 0.5f) + 1);
            for (int i = 0; i < spawn && _count < MaxFlakes; i++)
                Spawn(ref _flakes[_count++], g, wind, size, 0.5f * g.Height);
        }

        // Gravity only pulls once snow has stopped; while it falls the flakes
        // keep their own gentle pace.
        float pull = rate > 0f ? 0f : gravity * PixelsPerMetre;
        float margin = 0.05f * g.Width;
        for (int i = 0; i < _count; i++)
        {
            if (UpdateFlake(ref _flakes[i], dt, time, wind, pull, settleOnWindows, pileUp, margin, g))
                _flakes[i--] = _flakes[--_count];        // swap-remove; order is not kept
        }

        bool any = false;
        for (int b = 0; b < g.Buckets && !any; b++) any = _floor[b] > 0f || _ledge[b] > 0f;
        _anyDrift = any;
    }

    void UpdateDrifts(float dt, float wind, float gravity, bool feedFloor, bool feedLedges, ScreenGeometry g)
    {
        int n = g.Buckets;
        // A window top that moved or vanished by more than 1.5 px drops its
        // snow; bare buckets track the current top, so drifts on one top can
        // tell their neighbours by it.
        for (int b = 0; b < n; b++)
        {
            if (_ledge[b] > 0f && !(MathF.Abs(g.Ledge[b] - _ledgeAt[b]) <= 1.5f))
                SlideOff(b, wind, g);
            if (_ledge[b] <= 0f) _ledgeAt[b] = g.Ledge[b];
        }

        // Unfed snow melts, faster under the pull that rain brings.
        float melt = (1.2f * g.Scale + 2f * gravity) * dt;
        float step = 3f * g.Scale;                 // steepest rise from one bucket to the next
        float ease = MathF.Min(1f, dt * 2f);
        for (int b = 0; b < n; b++)
        {
            if (!feedFloor && _floor[b] > 0f) _floor[b] = MathF.Max(0f, _floor[b] - melt);
            if (!feedLedges && _ledge[b] > 0f) _ledge[b] = MathF.Max(0f, _ledge[b] - melt);
            if (b + 1 < n && MathF.Abs(g.Floor[b] - g.Floor[b + 1]) <= 1.5f)
                Share(_floor, b, b + 1, step, ease);
            if (_ledge[b] <= 0f && (b + 1 >= n || _ledge[b + 1] <= 0f)) continue;
            // NaN and infinity fail the test, so a bucket with no window top
            // is never the same top.
            bool left = b > 0 && MathF.Abs(_ledgeAt[b - 1] - _ledgeAt[b]) <= 1.5f;
            bool right = b + 1 < n && MathF.Abs(_ledgeAt[b + 1] - _ledgeAt[b]) <= 1.5f;
            if (right) Share(_ledge, b, b + 1, step, ease);
            // At the end of a window top the excess spills over the edge.
            if ((!left || !right) && _ledge[b] > step) _ledge[b] -= (_ledge[b] - step) * ease;
        }
    }

    /// <summary>Moves snow from the higher of two neighbours to the lower
    /// until the rise between them is no steeper than a step.</summary>
    static void Share(float[] h, int a, int b, float step, float ease)
    {
        float d = h[a] - h[b];
        if (MathF.Abs(d) <= step) return;
        float move = (d - MathF.CopySign(step, d)) * 0.5f * ease;
        h[a] -= move;
        h[b] += move;
    }

    /// <summary>The snow on a window top that has gone breaks into a few clumps
    /// that fall to the floor.</summary>
    void SlideOff(int b, float wind, ScreenGeometry g)
    {
        float h = _ledge[b];
        int clumps = Math.Min(4, 1 + (int)(h / (3f * g.Scale)));
        for (int i = 0; i < clumps && _count < MaxFlakes; i++)
        {
            ref Flake f = ref _flakes[_count++];
            f = default;
            f.K = PixelsPerMetre * g.Scale;
            f.Size = (1.5f + 1.5f * Rand()) * g.Scale;
            f.X = (b + Rand()) * ScreenGeometry.Bucket;
            f.Y = _ledgeAt[b] - Rand() * h;
            f.Vx = 0.3f * wind * f.K;
            f.Fall = (1.2f + 0.4f * Rand()) * f.K;
            f.Alpha = 0.9f;
            f.Freq = 2f;
            f.Rot = Rand() * 6.2832f;
            f.HitsLedges = false;                    // they come to rest on the floor
        }
        _ledge[b] = 0f;
    }

    bool UpdateFlake(ref Flake f, float dt, float time, float wind, float pull,
        bool settleOnWindows, bool pileUp, float margin, ScreenGeometry g)
    {
        // Horizontal speed relaxes toward the wind over about half a second.
        f.Vx += (wind * f.K - f.Vx) * MathF.Min(1f, dt / 0.5f);
        f.Vy = pull > 0f ? f.Vy + pull * dt : f.Vy + (f.Fall - f.Vy) * MathF.Min(1f, dt / 0.5f);

        // Sway on the flake's own rhythm, plus slow eddies shared by the
        // flakes nearby, so the snow swirls together rather than jittering.
        f.Phase += f.Freq * dt;
        f.Rot += f.Spin * dt;
        float ex = f.X / (260f * g.Scale), ey = f.Y / (310f * g.Scale);
        float swayVx = f.Sway * f.Freq * MathF.Cos(f.Phase)
            + 0.35f * f.K * MathF.Sin(0.6f * time + ex) * MathF.Sin(0.23f * time - ey);
        float swayVy = 0.12f * f.K * MathF.Cos(0.5f * time + ex + ey);

        // A ledge only catches a flake whose bottom was above it before this
        // step's move.
        float bottom = f.Y + f.Size;
        f.X += (f.Vx + swayVx) * dt;
        f.Y += (f.Vy + swayVy) * dt;
        if (f.X < -margin - f.Size && f.Vx <= 0f || f.X > g.Width + margin + f.Size && f.Vx >= 0f)
            return true;
        if (f.Vy + swayVy <= 0f)
            return false;

        int b = g.BucketOf(f.X);
        float surface = g.Floor[b] - _floor[b];
        bool onLedge = false;
        if (f.HitsLedges && settleOnWindows && g.Ledge[b] - _ledge[b] < surface && bottom <= g.Ledge[b] - _ledge[b])
        {
            surface = g.Ledge[b] - _ledge[b];
            onLedge = true;
        }
        // Flakes that meet the umbrella melt on it.
        if (f.HitsLedges && g.UmbrellaTop(f.X, out float roof) && roof < surface && bottom <= roof)
            return f.Y + f.Size >= roof;
        if (f.Y + f.Size < surface)
            return false;
        // Flakes past the side edges land in the edge buckets' columns but
        // leave no snow there.
        if (pileUp && f.X >= 0f && f.X < g.Width)
        {
            // Bigger flakes bring more snow, though the many fine ones of a
            // powder still build a drift; the deepest drifts rise and fall
            // gently along the surface.
            float add = 1.5f * f.Size / ScreenGeometry.Bucket;
            float wave = 0.75f + 0.25f * MathF.Sin(b * 0.37f) * MathF.Sin(b * 0.089f + 1.3f);
            if (onLedge) _ledge[b] = MathF.Min(_ledge[b] + add, LedgeDepth * g.Scale * wave);
            else _floor[b] = MathF.Min(_floor[b] + add, FloorDepth * g.Scale * wave);
        }
        return true;
    }

    void Spawn(ref Flake f, ScreenGeometry g, float wind, FlakeSize size, float jitter)
    {
        f = default;
        // depth lies between 0.7 and 7, skewed toward near flakes; at
        // scale 1, depth 1 gives K = 450.
        float depth = 0.7f + 6.3f * MathF.Pow(Rand(), 1.3f);
        f.K = PixelsPerMetre * g.Scale / depth;
        // Radius at depth 1 and fall speed, by the flake size: fine powder is
        // small and slow, large crystals big and quicker.
        float u = Rand();
        (float radius, float fall) = size switch
        {
            FlakeSize.Fine => (0.7f + 0.9f * u, 0.5f + 0.3f * Rand()),
            FlakeSize.Large => (3f + 4f * u, 0.8f + 0.5f * Rand()),
            _ => (1.2f + 2.8f * u * u, 0.6f + 0.5f * Rand()),
        };
        f.Size = radius * f.K / PixelsPerMetre;
        f.Fall = fall * f.K;
        // Big flakes in focus show their six arms; the nearest are blurred.
        float arms = size == FlakeSize.Large ? 1f : size == FlakeSize.Mixed ? 0.6f : 0f;
        f.Crystal = arms * Math.Clamp((f.Size / g.Scale - 2.5f) / 2.5f, 0f, 1f) * (depth < 0.9f ? 0.3f : 1f);
        f.Alpha = 0.95f * MathF.Exp(-(depth - 1f) / 9f) * (0.75f + 0.25f * Rand()) * (depth < 0.9f ? 0.7f : 1f);
        f.HitsLedges = depth < 4.5f;   // the deepest flakes pass behind a sill

        f.Phase = Rand() * 6.2832f;
        f.Freq = 1.5f + 2.5f * Rand();
        f.Sway = (0.01f + 0.03f * Rand()) * f.K;
        f.Rot = Rand() * 6.2832f;
        f.Spin = (Rand() - 0.5f) * 2f;
        f.Vx = wind * f.K;
        f.Vy = f.Fall;

        // Entry edge from the motion: from above the top edge or from the
        // upwind side, in proportion to the flow through each edge.
        float topFlow = f.Vy * g.Width, sideFlow = MathF.Abs(f.Vx) * g.Height;
        if (Rand() * (topFlow + sideFlow) < topFlow)
        {
            float sx = 0f;
            for (int attempt = 0; attempt < 4; attempt++)
            {
                sx = (Rand() * 1.1f - 0.05f) * g.Width;
                if (g.SpawnAllowed(sx)) break;
            }
            int b = g.BucketOf(sx);
            f.Y = g.Ceil[b] - 2f * f.Size - jitter * Rand();
            // Moves X back along the fall line, so the flake crosses the
            // ceiling at sx.
            f.X = sx - f.Vx / f.Vy * (g.Ceil[b] - f.Y);
        }
        else
        {
            int b = f.Vx > 0f ? 0 : g.Buckets - 1;
            f.Y = g.Ceil[b] + Rand() * (g.Floor[b] - g.Ceil[b]);
            // Side entries start outside the edge and move inward, so the
            // removal test, which fires only for outward motion, spares them.
            float lag = 2f * f.Size + jitter * Rand() * MathF.Abs(f.Vx) / f.Vy;
            f.X = f.Vx > 0f ? -lag : g.Width + lag;
        }
    }

    /// <summary>
    /// The drifts, one instance per bucket: x across the bucket from its left
    /// edge, the heights at its two ends in Len and Width, so neighbouring
    /// buckets meet and a window top's drift tapers at its ends.
    /// </summary>
    public void BuildPiles(Instance[] inst, ref int n, float vis, ScreenGeometry g)
    {
        if (!_anyDrift) return;
        int count = Math.Min(g.Buckets, _floor.Length);
        for (int b = 0; b < count && n < inst.Length; b++)
        {
            if (_floor[b] > 0.2f)
            {
                bool left = b > 0 && MathF.Abs(g.Floor[b - 1] - g.Floor[b]) <= 1.5f;
                bool right = b + 1 < count && MathF.Abs(g.Floor[b + 1] - g.Floor[b]) <= 1.5f;
                inst[n++] = Drift(b, g.Floor[b],
                    left ? 0.5f * (_floor[b - 1] + _floor[b]) : _floor[b],
                    right ? 0.5f * (_floor[b + 1] + _floor[b]) : _floor[b], vis);
            }
            if (_ledge[b] > 0.2f && n < inst.Length)
            {
                bool left = b > 0 && MathF.Abs(_ledgeAt[b - 1] - _ledgeAt[b]) <= 1.5f;
                bool right = b + 1 < count && MathF.Abs(_ledgeAt[b + 1] - _ledgeAt[b]) <= 1.5f;
                inst[n++] = Drift(b, _ledgeAt[b],
                    left ? 0.5f * (_ledge[b - 1] + _ledge[b]) : 0.3f * _ledge[b],
                    right ? 0.5f * (_ledge[b + 1] + _ledge[b]) : 0.3f * _ledge[b], vis);
            }
        }
    }

    static Instance Drift(int b, float surface, float leftHeight, float rightHeight, float vis) => new()
    {
        Pos = new System.Numerics.Vector2(b * ScreenGeometry.Bucket, surface),
        Dir = new System.Numerics.Vector2(ScreenGeometry.Bucket, 0f),
        Len = leftHeight, Width = rightHeight,
        Alpha = MathF.Min(1f, vis),
        Kind = Kinds.Pile,
    };

    /// <summary>
    /// The flakes: radius in Width, how much of a six-armed crystal shows in
    /// Len, and the arms' turn as the direction.
    /// </summary>
    public void BuildFlakes(Instance[] inst, ref int n, float vis)
    {
        for (int i = 0; i < _count && n < inst.Length; i++)
        {
            ref Flake f = ref _flakes[i];
            // Flakes still waiting above the top edge are not drawn.
            if (f.Y < -f.Size * 2f) continue;
            inst[n++] = new Instance
            {
                Pos = new System.Numerics.Vector2(f.X, f.Y),
                Dir = new System.Numerics.Vector2(MathF.Cos(f.Rot), MathF.Sin(f.Rot)),
                Len = f.Crystal, Width = f.Size,
                Alpha = MathF.Min(1f, f.Alpha * vis),
                Kind = Kinds.Flake,
            };
        }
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

    struct Flake
    {
        public float X, Y, Vx, Vy;         // position and velocity in pixels
        public float K, Size, Fall;         // depth factor; radius in pixels; settling speed
        public float Alpha, Crystal;        // opacity; how much of the six arms shows
        public float Phase, Freq, Sway;     // sway: oscillation and its reach in pixels
        public float Rot, Spin;             // the arms' turn and its rate
        public bool HitsLedges;
    }
}
