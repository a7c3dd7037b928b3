// Hail, and sleet's ice pellets. Stones enter above the top edge and fall
// fast, only slowly bent by the wind. They bounce off the floor and, when
// bouncing on windows, off window tops, losing most of their speed each time;
// the umbrella always throws them aside. Once spent, a stone lies where it
// landed when piling is on, or is gone. Lying stones follow the floor, drop
// from a window that moves away, and melt, shrinking and fading, when the
// weather changes or their time is up. Sleet's pellets are small and never lie.
//
// Each stone has a depth factor K, as raindrops do. Its speeds scale with K,
// and deeper stones are smaller and fainter.
namespace DesktopRain;

internal sealed class HailFall
{
    public const int MaxStones = 2400;
    const int MaxLying = 1000;

    readonly Stone[] _stones = new Stone[MaxStones];
    int _count, _airborne, _lying;   // airborne = falling or bouncing
    uint _rng = 0x4A11_57AB;

    const float PixelsPerMetre = 450f;
    const float Gravity = 9.81f;
    const float MeltTime = 3f;       // seconds a stone takes to melt away

    public bool IsEmpty => _count == 0;
    public void Clear() { _count = _airborne = _lying = 0; }

    // Target airborne stones per unit of monitor area at full rate. Big
    // stones come fewer, sleet's pellets many; scaled by the monitor's
    // megapixels over the squared scale.
    static float DensityFor(HailIntensity intensity, HailSize size, bool pellets) => (intensity switch
    {
        HailIntensity.Light => 25f,
        HailIntensity.Severe => 140f,
        _ => 60f,
    }) * (pellets ? 2.5f : size switch { HailSize.Pea => 1.3f, HailSize.GolfBall => 0.5f, _ => 1f });

    /// <summary>Stone diameters in millimetres, smallest to largest.</summary>
    static (float Min, float Max) DiameterFor(HailSize size, bool pellets) => pellets ? (1.5f, 4f) : size switch
    {
        HailSize.Pea => (5f, 9f),
        HailSize.GolfBall => (28f, 44f),
        _ => (12f, 20f),
    };

    public void Update(float dt, float wind, float rate, bool stopping, HailIntensity intensity,
        HailSize size, bool pellets, bool bounceOnWindows, bool pileUp, ScreenGeometry g)
    {
        float scaleFactor = g.MonitorMegapixels / (g.Scale * g.Scale);
        int target = (int)MathF.Min(MaxStones - MaxLying, DensityFor(intensity, size, pellets) * scaleFactor * rate);
        int deficit = target - _airborne;
        if (deficit > 0)
        {
            // Stones spend well under a second in the air, so the pool refills
            // quickly: up to six times the target per second, plus one a frame.
            int spawn = Math.Min(deficit, (int)(target * dt * 6f) + 1);
            for (int i = 0; i < spawn && _count < MaxStones; i++)
                Spawn(ref _stones[_count++], g, wind, size, pellets);
        }

        float margin = 0.05f * g.Width;
        // The counts are rebuilt on every pass; while the loop runs, _lying
        // counts only the stones handled so far, and a landing reads it as such.
        _lying = _airborne = 0;
        // Stones that lie melt once lying is no longer wanted: the weather changed, even to
        // sleet, whose pellets never lie, or piling was turned off.
        bool lie = pileUp && !pellets && !stopping;
        for (int i = 0; i < _count; i++)
        {
            ref Stone s = ref _stones[i];
            bool remove = s.Lying
                ? UpdateLying(ref s, dt, !lie, g)
                : UpdateFalling(ref s, dt, wind, bounceOnWindows, lie, margin, g);
            if (remove)
            {
                _stones[i--] = _stones[--_count];     // swap-remove; order is not kept
                continue;
            }
            if (s.Lying) _lying++; else _airborne++;
        }
    }

    bool UpdateFalling(ref Stone s, float dt, float wind, bool bounceOnWindows, bool lie,
        float margin, ScreenGeometry g)
    {
        // Heavy stones follow the wind slowly, and gravity brings them back
        // to their fall speed after a bounce.
        s.Vx += (wind * s.K - s.Vx) * MathF.Min(1f, dt / 1.5f);
        s.Vy = MathF.Min(s.Fall, s.Vy + Gravity * s.K * dt);

        // A ledge or the umbrella only catches a stone whose bottom was above
        // it before this step's move.
        float bottom = s.Y + s.Radius;
        s.X += s.Vx * dt;
        s.Y += s.Vy * dt;
        if (s.X < -margin && s.Vx <= 0f || s.X > g.Width + margin && s.Vx >= 0f)
            return true;
        if (s.Vy <= 0f)
            return false;

        int b = g.BucketOf(s.X);
        float surface = g.Floor[b];
        bool onLedge = false, onRoof = false;
        if (s.HitsLedges && bounceOnWindows && g.Ledge[b] < surface && bottom <= g.Ledge[b])
        {
            surface = g.Ledge[b];
            onLedge = true;
        }
        if (s.HitsLedges && g.UmbrellaTop(s.X, out float roof) && roof < surface && bottom <= roof)
        {
            surface = roof;
            onRoof = true;
        }
        if (s.Y + s.Radius < surface)
            return false;

        // Bounce: most of the speed is lost, and the stone glances off at a
        // random angle.
        s.Y = surface - s.Radius;
        s.Vy *= -s.Restitution;
        s.Vx = 0.5f * s.Vx + (Rand() - 0.5f) * 0.8f * s.Vy;
        if (onRoof)
        {
            // Thrown off the canopy away from its centre; from here it can
            // only come down on the floor.
            s.Vx = (s.X < g.UmbrellaCentre.X ? -1f : 1f) * 1.5f * s.K;
            s.HitsLedges = false;
            return false;
        }
        // A bounce too weak to lift the stone clear spends it.
        if (-s.Vy > 0.8f * s.K)
            return false;
        if (!lie)
            return true;

        s.Lying = true;
        s.OnLedge = onLedge;
        s.Ground = surface;
        s.Vx = s.Vy = 0f;
        s.Age = 0f;
        // _lying is read partway through the pass, so the MaxLying limit is
        // checked against the stones counted so far.
        s.Life = _lying < MaxLying
            ? 25f + 35f * Rand()           // 25 to 60 s
            : MeltTime;                    // melts straight away when too many lie
        return false;
    }

    bool UpdateLying(ref Stone s, float dt, bool melt, ScreenGeometry g)
    {
        s.Age += dt;
        // When the weather changes every stone melts within a few seconds,
        // not all at once.
        if (melt && s.Life - s.Age > MeltTime + 1.5f)
            s.Life = s.Age + MeltTime + 1.5f * Rand();

        int b = g.BucketOf(s.X);
        if (s.OnLedge)
        {
            // A ledge that moves or disappears by more than 1.5 px drops the stone.
            if (!(MathF.Abs(g.Ledge[b] - s.Ground) <= 1.5f))
                Fall(ref s);
        }
        else if (g.Floor[b] > s.Ground + 1.5f)
        {
            Fall(ref s);                                 // floor dropped away
        }
        else if (g.Floor[b] < s.Ground - 1.5f)
        {
            s.Y += g.Floor[b] - s.Ground;                // floor rose underneath
            s.Ground = g.Floor[b];
        }
        // A stone that has just started falling is not removed, even if its
        // life has run out.
        return s.Lying && s.Age >= s.Life;
    }

    static void Fall(ref Stone s)
    {
        s.Lying = false;
        s.OnLedge = false;
        s.HitsLedges = false;        // rest on the floor next time
        s.Vy = 0f;
    }

    void Spawn(ref Stone s, ScreenGeometry g, float wind, HailSize size, bool pellets)
    {
        s = default;
        // Depth as for rain: between 1.2 and 10, skewed toward near stones.
        float depth = 1.2f + 8.8f * MathF.Pow(Rand(), 1.3f);
        s.K = PixelsPerMetre * g.Scale / depth;
        var (min, max) = DiameterFor(size, pellets);
        float mm = min + (max - min) * Rand();
        // Fall speed grows with the root of the diameter: about 10 m/s for a
        // pea, 15 for a marble and 23 for a golf ball.
        s.Fall = 12f * MathF.Sqrt(mm / 10f) * s.K;
        // Drawn size falls off more slowly than true perspective, so distant
        // stones still read as ice rather than vanishing.
        s.Radius = 0.3f * mm * g.Scale / MathF.Pow(depth, 0.75f);
        s.Alpha = (pellets ? 0.75f : 0.9f) * MathF.Exp(-(depth - 1f) / 14f) * (0.8f + 0.2f * Rand());
        s.Restitution = (pellets ? 0.2f : 0.25f) + 0.15f * Rand();
        s.HitsLedges = depth < 4.5f;   // the deepest stones pass behind a sill
        s.Vx = wind * s.K;
        s.Vy = s.Fall;

        float x = 0f;
        for (int attempt = 0; attempt < 4; attempt++)
        {
            x = (Rand() * 1.1f - 0.05f) * g.Width;
            if (g.SpawnAllowed(x)) break;
        }
        int b = g.BucketOf(x);
        // Staggered above the ceiling by up to a tenth of a second's fall, so
        // stones spawned together don't arrive in a row.
        s.Y = g.Ceil[b] - 2f * s.Radius - 0.1f * s.Fall * Rand();
        // Shifted back along the slant so the stone crosses the middle
        // height near x, keeping wind-blown hail over the spawn area.
        float mid = 0.5f * (g.Ceil[b] + g.Floor[b]);
        s.X = x - s.Vx / s.Vy * (mid - s.Y);
    }

    /// <summary>
    /// Each stone: the ball at Pos with its diameter in Width; the trail it
    /// leaves back up Dir (its unit heading) in Len, none when lying; melting
    /// stones shrink and fade.
    /// </summary>
    public void Build(Instance[] inst, ref int n, float exposure, float vis)
    {
        for (int i = 0; i < _count && n < inst.Length; i++)
        {
            ref Stone s = ref _stones[i];
            if (s.Y < -s.Radius * 2f) continue;
            float speed = MathF.Sqrt(s.Vx * s.Vx + s.Vy * s.Vy);
            var dir = speed > 1f
                ? new System.Numerics.Vector2(s.Vx / speed, s.Vy / speed)
                : new System.Numerics.Vector2(0f, 1f);
            float melt = s.Lying ? Math.Clamp((s.Life - s.Age) / MeltTime, 0f, 1f) : 1f;
            inst[n++] = new Instance
            {
                Pos = new System.Numerics.Vector2(s.X, s.Y),
                Dir = dir,
                Len = s.Lying ? 0f : speed * exposure,
                Width = 2f * s.Radius * (0.35f + 0.65f * melt),
                Alpha = MathF.Min(1f, s.Alpha * vis) * melt,
                Kind = Kinds.Hail,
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

    struct Stone
    {
        public float X, Y, Vx, Vy;         // position and velocity in pixels
        public float K, Fall, Radius;       // depth factor; fall speed; radius in pixels
        public float Alpha, Restitution;    // opacity; share of speed kept in a bounce
        public float Ground, Age, Life;     // resting surface, age and lifetime
        public bool HitsLedges, Lying, OnLedge;
    }
}
