// Falling leaves: an optional layer drawn alongside the rain. Leaves enter
// from the top edge or from the upwind side. They either flutter, swinging
// under a pivot, or tumble end over end, and they drift with the wind. They
// come to rest on the floor, on window ledges or on the umbrella top, from
// which they slide off to the floor. Resting leaves slide when the wind beats
// their grip, follow the floor when it rises, fall again when their surface
// goes, and fade out after their lifetime, which is cut short while clearing.
//
// Each leaf has a depth factor K. Its size, speeds and flutter arm scale with
// K, and deeper leaves are fainter.
namespace DesktopRain;

internal sealed class LeafFall
{
    public const int MaxLeaves = 600;
    const int MaxLying = 300;

    readonly Leaf[] _leaves = new Leaf[MaxLeaves];
    int _count, _airborne, _lying;   // airborne = falling or drifting
    uint _rng = 0x1EAF_5EED;

    const float PixelsPerMetre = 450f;

    public bool IsEmpty => _count == 0;
    public void Clear() { _count = _airborne = _lying = 0; }

    // Target airborne leaves per unit of monitor area at full amount, from
    // the Few / Many setting. Scaled by the monitor's megapixels over the
    // squared scale; the total target is capped at MaxLying.
    static float DensityFor(LeafAmount amount) => amount switch
    {
        LeafAmount.Few => 5f,
        LeafAmount.Many => 15f,
        _ => 0f,
    };

    public void Update(float dt, float wind, float amount, bool clearing,
        LeafAmount setting, bool landOnWindows, ScreenGeometry g)
    {
        float scaleFactor = g.MonitorMegapixels / (g.Scale * g.Scale);
        // This is the target number of airborne leaves. For example, Many on an 8.3 MP monitor at
        // scale 1 and full amount gives 15 × 8.3 ≈ 124.
        int target = (int)MathF.Min(MaxLying, DensityFor(setting) * scaleFactor * amount);
        int deficit = target - _airborne;
        if (deficit > 0)
        {
            // Spawning adds at most half the target per second, plus one per frame. With a target
            // of 124 at 60 fps, that is 1 leaf per frame, so a cleared screen fills gradually.
            int spawn = Math.Min(deficit, (int)(target * dt * 0.5f) + 1);
            for (int i = 0; i < spawn && _count < MaxLeaves; i++)
                Spawn(ref _leaves[_count++], g, wind, 0.5f * g.Height);
        }

        float margin = 0.05f * g.Width;
        // The counts are rebuilt on every pass into locals, so while the loop runs _lying still
        // holds the last pass's total, which Land reads and adds its landings to.
        int lying = 0, airborne = 0;
        for (int i = 0; i < _count; i++)
        {
            ref Leaf f = ref _leaves[i];
            bool remove = f.Lying
                ? UpdateLying(ref f, dt, wind, clearing, margin, g)
                : UpdateFalling(ref f, dt, wind, clearing, landOnWindows, margin, g);
            if (remove)
            {
                // Swap-remove: the last leaf moves into slot i, and i-- makes the loop process it
                // in this same pass. Leaf order is not kept.
                _leaves[i--] = _leaves[--_count];
                continue;
            }
            if (f.Lying) lying++; else airborne++;
        }
        _lying = lying;
        _airborne = airborne;
    }

    bool UpdateFalling(ref Leaf f, float dt, float wind, bool clearing,
        bool landOnWindows, float margin, ScreenGeometry g)
    {
        // Horizontal speed relaxes toward the wind over about 0.3 s.
        f.Vx += (wind * f.K - f.Vx) * MathF.Min(1f, dt / 0.3f);

        // Body motion: a tumbling leaf spins and glides sideways, a
        // fluttering leaf swings on its arm and tilts with the swing.
        float bodyVx, bodyVy;
        if (f.Tumbling)
        {
            f.Tumble += f.TumbleRate * dt;
            f.Face = MathF.Cos(f.Tumble);
            f.Rot += f.Spin * dt;
            bodyVx = f.Glide * f.K;
            bodyVy = 0f;
        }
        else
        {
            f.Phase += f.Freq * dt;
            float u = f.Swing * MathF.Sin(f.Phase);
            float du = f.Swing * f.Freq * MathF.Cos(f.Phase);
            // These terms are the time derivative of the arm's swing position, so the leaf traces
            // an arc under its pivot.
            bodyVx = f.Arm * MathF.Cos(u) * du;
            bodyVy = -f.Arm * MathF.Sin(u) * du;
            f.Rot = f.RotBase + 0.8f * u;
            f.Face = Math.Clamp(f.FaceBase + 0.3f * MathF.Sin(f.Phase), -1f, 1f);
        }

        // A ledge or the umbrella only catches a leaf whose tip was above it
        // before this step's move.
        float tipY = f.Y + f.Size * 0.3f;
        f.X += (f.Vx + bodyVx) * dt;
        f.Y += (f.Vy + bodyVy) * dt;
        // A leaf is dropped only once it is past the margin and still heading outward.
        if (f.X < -margin - f.Size && f.Vx <= 0f || f.X > g.Width + margin + f.Size && f.Vx >= 0f)
            return true;
        // A leaf moving up, such as on a flutter upswing, never lands.
        if (f.Vy + bodyVy <= 0f)
            return false;
        int b = g.BucketOf(f.X);
        float surface = g.Floor[b];
        bool onLedge = false, onUmbrella = false;
        // tipY is taken before the move, so a leaf already below a ledge cannot snap up onto it.
        if (f.HitsLedges && landOnWindows && g.Ledge[b] < surface && tipY <= g.Ledge[b])
        {
            surface = g.Ledge[b];
            onLedge = true;
        }
        // The umbrella top catches leaves that hit ledges, whether or not
        // landing on windows is enabled.
        if (f.HitsLedges && g.UmbrellaTop(f.X, out float roof) && roof < surface && tipY <= roof)
        {
            surface = roof;
            onUmbrella = true;
        }
        if (f.Y + f.Size * 0.3f < surface)
            return false;
        if (onUmbrella)
        {
            // Slide off the umbrella away from its centre and fall on to
            // the floor.
            f.HitsLedges = false;
            // The leaf is not landed here. It is sent sideways, and because HitsLedges is now
            // false it can only settle on the floor.
            f.Vx = (f.X < g.UmbrellaCentre.X ? -1f : 1f) * 1.2f * f.K;
            return false;
        }
        Land(ref f, surface, onLedge, clearing, g);
        return false;
    }

    void Land(ref Leaf f, float surface, bool onLedge, bool clearing, ScreenGeometry g)
    {
        f.Lying = true;
        f.OnLedge = onLedge;       // which surface the leaf rests on
        f.Ground = surface;
        f.Vx *= 0.15f;
        f.RotBase = f.Rot = (Rand() < 0.5f ? 0f : MathF.PI) + (Rand() - 0.5f) * 0.4f;
        f.Face = (f.Face < 0f ? -1f : 1f) * (0.3f + 0.25f * Rand());
        f.Y = surface - f.Size * MathF.Abs(f.Face) * 0.35f - Rand() * 1.5f * g.Scale;
        f.Tumble = 0f;
        f.Age = 0f;
        // The MaxLying limit is checked against every leaf lying, whatever its slot.
        f.Life = !clearing && _lying < MaxLying
            ? 40f + 50f * Rand()     // 40 to 90 s
            : 2f + 2f * Rand();      // 2 to 4 s while clearing or when too many lie
        _lying++;
    }

    bool UpdateLying(ref Leaf f, float dt, float wind, bool clearing, float margin, ScreenGeometry g)
    {
        f.Age += dt;
        // While clearing, no leaf keeps more than 3 s of life, which matches the 3 s fade in
        // Build.
        if (clearing && f.Life - f.Age > 3f)
            f.Life = f.Age + 3f;

        // Resting leaves stay put unless the wind beats their grip and
        // drags them down-wind.
        float excess = MathF.Abs(wind) - f.Grip;
        float pushVx = excess > 0f ? MathF.CopySign(0.45f * excess, wind) * f.K : 0f;
        // A held leaf settles at rate 5 and a pushed leaf at rate 2, so gusts start a slide gently
        // and calm stops it quickly.
        f.Vx += (pushVx - f.Vx) * MathF.Min(1f, dt * (excess > 0f ? 2f : 5f));
        f.X += f.Vx * dt;
        f.Tumble += f.Vx / MathF.Max(f.Size, 1f) * dt;
        f.Rot = f.RotBase + 0.3f * MathF.Sin(f.Tumble);
        if (f.X < -margin || f.X > g.Width + margin)
            return true;

        int b = g.BucketOf(f.X);
        if (f.OnLedge)
        {
            // A ledge that moves or disappears by more than 1.5 px drops the leaf.
            if (MathF.Abs(g.Ledge[b] - f.Ground) > 1.5f)
                Fall(ref f);
        }
        else if (g.Floor[b] > f.Ground + 1.5f)
        {
            Fall(ref f);                                 // floor dropped away
        }
        else if (g.Floor[b] < f.Ground - 1.5f)
        {
            // The leaf shifts by the rise, keeping its offset above the floor.
            f.Y += g.Floor[b] - f.Ground;                // floor rose underneath
            f.Ground = g.Floor[b];
        }
        // A leaf that has just started falling is not removed, even if its life has run out.
        return f.Lying && f.Age >= f.Life;
    }

    void Fall(ref Leaf f)
    {
        f.Lying = false;
        f.OnLedge = false;
        f.HitsLedges = false;        // rest on the floor next time
        f.Tumbling = true;
        f.Vy = 1.2f * f.K;
    }

    void Spawn(ref Leaf f, ScreenGeometry g, float wind, float jitter)
    {
        f = default;
        // Depth: nearer leaves are larger, faster and more opaque.
        // Everything below is a multiple of K.
        float depth = 0.7f + 4.3f * MathF.Pow(Rand(), 1.6f);
        // depth lies between 0.7 and 5.0 and is skewed toward near leaves. At scale 1, depth 1 gives
        // K = 450 and depth 5 gives K = 90.
        f.K = PixelsPerMetre * g.Scale / depth;
        f.Size = (0.03f + 0.025f * Rand()) * f.K;
        // depth 1 gives about 1.0, and depth 5 gives e^-0.4 ≈ 0.67. Near leaves can exceed 1, and
        // Build caps the result.
        f.Alpha = MathF.Exp(-(depth - 1f) / 10f) * (0.85f + 0.15f * Rand());
        // One look falls in 0.08 to 0.98 and the other in 1.08 to 1.98, so the integer part
        // selects the look.
        f.Look = (Rand() < 0.45f ? 1f : 0f) + 0.08f + 0.9f * Rand();   // two looks, varied within each
        f.Tumbling = Rand() < 0.3f;
        f.Vy = (0.8f + 0.6f * Rand()) * f.K * (f.Tumbling ? 1.3f : 1f);
        f.Vx = wind * f.K;
        f.HitsLedges = depth < 4.5f;   // the deepest leaves pass behind a sill

        f.Phase = Rand() * 6.2832f;
        f.Freq = 2.5f + 2.5f * Rand();
        f.Swing = 0.5f + 0.6f * Rand();
        f.Arm = (0.15f + 0.2f * Rand()) * f.K;
        f.RotBase = f.Rot = Rand() * 6.2832f;
        f.FaceBase = f.Face = (0.45f + 0.5f * Rand()) * (Rand() < 0.5f ? -1f : 1f);
        f.Tumble = Rand() * 6.2832f;
        f.TumbleRate = (4f + 6f * Rand()) * (Rand() < 0.5f ? -1f : 1f);
        f.Spin = (Rand() - 0.5f) * 2f;
        f.Glide = (Rand() - 0.5f) * 0.8f;
        f.Grip = 2.5f + 3.5f * Rand();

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
            // This moves X back along the leaf's fall line, so the leaf crosses the ceiling at sx.
            f.X = sx - f.Vx / f.Vy * (g.Ceil[b] - f.Y);
        }
        else
        {
            int b = f.Vx > 0f ? 0 : g.Buckets - 1;
            // The height is uniform between ceiling and floor at the entry edge.
            f.Y = g.Ceil[b] + Rand() * (g.Floor[b] - g.Ceil[b]);
            // Side entries start outside the edge and move inward. The removal test in
            // UpdateFalling only fires for outward motion, so these leaves are not culled on
            // arrival.
            float lag = 2f * f.Size + jitter * Rand() * MathF.Abs(f.Vx) / f.Vy;
            f.X = f.Vx > 0f ? -lag : g.Width + lag;
        }
    }

    public void Build(Instance[] inst, ref int n, float vis)
    {
        for (int i = 0; i < _count && n < inst.Length; i++)
        {
            ref Leaf f = ref _leaves[i];
            // Leaves more than two sizes above the top edge are not drawn. Spawned leaves start
            // there.
            if (f.Y < -f.Size * 2f) continue;
            float alpha = f.Lying
                ? Math.Clamp((f.Life - f.Age) / 3f, 0f, 1f)   // fades over the last 3 s
                : 1f;
            inst[n++] = new Instance
            {
                Pos = new System.Numerics.Vector2(f.X, f.Y),
                Dir = new System.Numerics.Vector2(MathF.Cos(f.Rot), MathF.Sin(f.Rot)) * f.Size,
                Len = f.Look, Width = f.Face,
                Alpha = MathF.Min(1f, f.Alpha * vis) * alpha,
                Kind = Kinds.Leaf,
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

    struct Leaf
    {
        public float X, Y, Vx, Vy;        // position and velocity in pixels
        public float K, Size;              // depth factor; Size in pixels
        public float Alpha, Look;          // opacity; look selector
        public float Phase, Freq, Swing, Arm;   // flutter: oscillation and the arm it swings on
        public float Rot, RotBase, Spin;   // tilt, base tilt, and tilt rate while tumbling
        public float Face, FaceBase;       // plane-normal cosine and its base while fluttering
        public float Tumble, TumbleRate;   // plane-normal axis angle and its turn rate
        public float Glide, Grip;          // lateral glide while tumbling; resting wind limit
        public float Ground, Age, Life;    // resting surface, age and lifetime
        public bool Tumbling, HitsLedges, Lying, OnLedge;
    }
}
