using System.Numerics;

namespace DesktopRain;

/// <summary>
/// What hangs off the horizontal surfaces. <b>Icicles</b> grow while it freezes and melt back
/// otherwise, dripping as they go; a window moved away from under an icicle tears it off and it
/// falls. <b>Drips</b> hang from the edge for a moment, then fall to the surface below.
/// </summary>
internal sealed class Eaves
{
    private const float PixelsPerMetre = 450f;
    private const float Gravity = 9.81f;

    public Action<float, float, float>? Landed;

    public bool IsEmpty => _dripCount == 0 && !_anyIcicle;

    public void Clear()
    {
        _dripCount = 0;
        Array.Clear(_icicle);
        _anyIcicle = false;
    }

    /// <summary>
    /// Arrays are rebuilt only when the bucket count changes; caps come from a hash of the bucket
    /// index, so they stay the same across rebuilds.
    /// </summary>
    private void Ensure(ScreenGeometry g)
    {
        if (_icicle.Length == g.Buckets) return;
        _icicle = new float[g.Buckets];
        _icicleCap = new float[g.Buckets];
        _icicleBase = new float[g.Buckets];
        for (int b = 0; b < g.Buckets; b++)
        {
            float h = Hash(b, 31);
            // About 32% of buckets get a cap; the product of two hashes skews lengths short, from
            // 6 up to 32 pixels before scaling.
            _icicleCap[b] = h < 0.32f ? (6f + 26f * Hash(b, 37) * Hash(b, 41)) * g.Scale : 0f;
        }
        _anyIcicle = false;
    }

    /// <summary>
    /// <paramref name="freeze"/> is this step's frost in [0, 1]: above zero icicles grow towards their
    /// cap, at zero they melt back and drip, and wet surfaces drip on their own.
    /// </summary>
    public void Update(float dt, float wet, float freeze, bool enabled, ScreenGeometry g)
    {
        Ensure(g);

        // --- icicles: grow while cold, melt back (and drip) when not ---
        bool any = false;
        for (int b = 0; b < g.Buckets; b++)
        {
            float surface = g.Eave[b];
            // a surface that moved away from where this icicle was mounted tears it off
            if (_icicle[b] > 0f && MathF.Abs(surface - _icicleBase[b]) > 1.5f) { Break(b, g); continue; }

            // An infinite surface marks a bucket with no edge, and nothing grows or drips there.
            if (float.IsInfinity(surface)) continue;

            if (enabled && g.BucketOn[b])
            {
                if (freeze > 0f && _icicleCap[b] > 0f)
                {
                    if (_icicle[b] <= 0f) _icicleBase[b] = surface;   // a fresh icicle mounts at the current surface
                    // Growth rate is 0.15 scaled pixels per second at full frost, capped per
                    // bucket.
                    _icicle[b] = MathF.Min(_icicleCap[b], _icicle[b] + freeze * 0.15f * g.Scale * dt);
                }
                else if (_icicle[b] > 0f)
                {
                    _icicle[b] = MathF.Max(0f, _icicle[b] - 0.05f * g.Scale * dt);
                    // A melting icicle drips from its tip, about once every four seconds on
                    // average.
                    if (Rand() < 0.25f * dt) StartDrip(b, surface + _icicle[b], g);
                }
                any |= _icicle[b] > 0f;
                if (freeze <= 0f && wet > 0f && Rand() < 0.05f * wet * dt) StartDrip(b, surface, g);
            }
        }
        _anyIcicle = any;

        // --- drips: hanging first, then falling with gravity ---
        for (int i = 0; i < _dripCount; i++)
        {
            ref Drip d = ref _drips[i];
            d.Age += dt;
            bool gone = false;
            if (!d.Falling)
            {
                int b = g.BucketOf(d.X);
                // A hanging drop falls once its hang time is up or when the surface it hangs from
                // moves away; the expected surface is the drop's height minus the icicle length.
                if (d.Age >= d.Hang || float.IsInfinity(g.Eave[b]) || MathF.Abs(g.Eave[b] - (d.Y - IcicleAt(b))) > 1.5f)
                    d.Falling = true;
            }
            else
            {
                // K converts metres to pixels, so gravity acts in pixels per second squared.
                d.Vy += Gravity * d.K * dt;
                d.Y += d.Vy * dt;
                float floor = g.Floor[g.BucketOf(d.X)];
                if (d.Y >= floor)
                {
                    // a torn-off icicle lands with a fixed size
                    Landed?.Invoke(d.X, floor, d.IceLength > 0f ? 1.5f : d.Size);
                    gone = true;
                }
            }
            // Swap-remove with the last drip, then recheck this index, since it now holds the
            // moved one.
            if (gone) { _drips[i] = _drips[--_dripCount]; i--; }
        }
    }

    private float IcicleAt(int b) => b < _icicle.Length ? _icicle[b] : 0f;

    private void StartDrip(int b, float y, ScreenGeometry g)
    {
        // Past MaxDrips new drips are dropped silently.
        if (_dripCount >= MaxDrips) return;
        _drips[_dripCount++] = new Drip
        {
            X = b * ScreenGeometry.Bucket + ScreenGeometry.Bucket * (0.2f + 0.6f * Rand()),
            Y = y,
            K = PixelsPerMetre * g.Scale / 1.3f,
            Hang = 0.8f + 1.7f * Rand(),
            Size = 0.7f + 0.6f * Rand(),
        };
    }

    private void Break(int b, ScreenGeometry g)
    {
        // When the pool is full the icicle still disappears, only without a falling piece.
        if (_dripCount < MaxDrips)
        {
            _drips[_dripCount++] = new Drip
            {
                X = b * ScreenGeometry.Bucket + ScreenGeometry.Bucket / 2,
                Y = _icicleBase[b],
                K = PixelsPerMetre * g.Scale / 1.3f,
                Falling = true,
                IceLength = _icicle[b],
                Size = 1f,
            };
        }
        _icicle[b] = 0f;
    }

    /// <summary>
    /// The eaves themselves — standing icicles hanging where their ice grew, hung drops rounding off
    /// as they form, and torn-off pieces falling.
    /// </summary>
    public void Build(Instance[] inst, ref int n, float vis, float exposure, ScreenGeometry g)
    {
        for (int b = 0; b < _icicle.Length && n < inst.Length; b++)
        {
            float len = _icicle[b];
            // Icicles shorter than half a pixel are not drawn but keep growing.
            if (len < 0.5f) continue;
            inst[n++] = Icicle(b * ScreenGeometry.Bucket + ScreenGeometry.Bucket / 2, _icicleBase[b], len, vis, g);
        }
        for (int i = 0; i < _dripCount && n < inst.Length; i++)
        {
            ref Drip d = ref _drips[i];
            if (d.IceLength > 0f)
            {
                inst[n++] = Icicle(d.X, d.Y, d.IceLength, vis, g);
                continue;
            }
            // A forming drop swells from radius 1.4 to 3.6 scaled pixels over its hang time.
            float age = d.Falling ? 1f : MathF.Min(1f, d.Age / d.Hang);
            float r = (1.4f + 2.2f * age) * d.Size * g.Scale;
            // A falling drop is stretched by its speed times the exposure time, like a motion
            // blur.
            float stretch = d.Falling ? d.Vy * exposure : r * 0.7f;
            inst[n++] = new Instance
            {
                Pos = new Vector2(d.X, d.Y + r),
                Dir = new Vector2(0, 1),
                Len = stretch,
                Width = 2f * r,
                Alpha = MathF.Min(1f, 0.8f * vis),
                Kind = Kinds.Streak,
            };
        }
    }

    private static Instance Icicle(float x, float y, float length, float vis, ScreenGeometry g) => new()
    {
        Pos = new Vector2(x, y),
        Dir = new Vector2((2.2f + length * 0.12f) * g.Scale, 0),
        Len = length,
        Alpha = MathF.Min(1f, 0.85f * vis),
        Kind = Kinds.Icicle,
    };

    private float Rand()
    {
        uint x = _rng;
        // Xorshift32 never reaches zero from a nonzero seed, so the stream never stalls.
        x ^= x << 13; x ^= x >> 17; x ^= x << 5;
        _rng = x;
        // The top 24 bits divided by 2^24 give a value in [0, 1).
        return (x >> 8) * (1f / (1 << 24));
    }

    private static float Hash(int i, int seed)
    {
        int h = i * 374761393 + seed * 668265263;
        int h2 = (h ^ (int)((uint)h >> 13)) * 1274126177;
        return ((h2 ^ (int)((uint)h2 >> 16)) & 0xFFFFFF) / (float)0xFFFFFF;
    }

    public const int MaxDrips = 400;

    private struct Drip
    {
        public float X, Y, Vy, K, Age, Hang, Size, IceLength;
        public bool Falling;
    }

    private readonly Drip[] _drips = new Drip[MaxDrips];
    private float[] _icicle = Array.Empty<float>();
    private float[] _icicleCap = Array.Empty<float>();
    private float[] _icicleBase = Array.Empty<float>();
    private bool _anyIcicle;
    private int _dripCount;
    private uint _rng = 860661u;
}
