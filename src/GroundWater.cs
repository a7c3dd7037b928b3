// Standing water: rain that lands on the floor of the work area or on a
// window ledge collects there, bucket by bucket, as puddles, or as a glaze of
// clear ice while the rain is freezing. The floor is not quite flat: each
// bucket holds only as much as the dip it lies in, taken from a smooth noise
// along the screen, so puddles come in patches with dry ground between them.
// A ledge is flat and holds a thin, even film. Water dries once the rain
// stops, glaze thaws into water once the rain stops or is no longer
// freezing, and water or ice on a ledge goes with it when its window moves.
//
// Levels run 0…1, where 1 is a full puddle; WaterAt reads the floor's level,
// which is what turns a splash into a puddle splash.
namespace DesktopRain;

internal sealed class GroundWater
{
    float[] _water = Array.Empty<float>(), _glaze = Array.Empty<float>();   // on the floor
    float[] _ledgeWater = Array.Empty<float>(), _ledgeGlaze = Array.Empty<float>();
    float[] _ledgeAt = Array.Empty<float>();   // the ledge height the ledge's water sits at
    float[] _dip = Array.Empty<float>();       // how much each floor bucket can hold, 0…1
    bool _any;

    // Levels added per landing drop at size 1, and lost per second.
    const float Fill = 0.012f, IceFill = 0.006f;
    const float Dry = 0.011f, Thaw = 0.008f;
    const float LedgeHolds = 0.35f;

    public bool IsEmpty => !_any;

    public void Clear()
    {
        Array.Clear(_water);
        Array.Clear(_glaze);
        Array.Clear(_ledgeWater);
        Array.Clear(_ledgeGlaze);
        _any = false;
    }

    // The arrays are rebuilt only when the bucket count changes. The dips come
    // from a hash of the bucket index, so they are the same after a rebuild.
    void Ensure(ScreenGeometry g)
    {
        if (_water.Length == g.Buckets) return;
        _water = new float[g.Buckets];
        _glaze = new float[g.Buckets];
        _ledgeWater = new float[g.Buckets];
        _ledgeGlaze = new float[g.Buckets];
        _ledgeAt = new float[g.Buckets];
        _dip = new float[g.Buckets];
        for (int b = 0; b < g.Buckets; b++)
        {
            // Value noise with a cell of 14 buckets, about 110 px: a third or so of
            // the floor stays dry, and the deepest dips hold a full puddle.
            float x = b / 14f;
            int i = (int)x;
            float t = x - i, smooth = t * t * (3f - 2f * t);
            float n = Hash(i) + (Hash(i + 1) - Hash(i)) * smooth;
            _dip[b] = Math.Clamp(1.5f * n - 0.4f, 0f, 1f);
        }
        _any = false;
    }

    /// <summary>One drop reaching the floor or a ledge in <paramref name="bucket"/>; <paramref name="size"/> runs 0…1.8.</summary>
    public void Landed(int bucket, bool onLedge, float size, bool freezing, bool puddles, ScreenGeometry g)
    {
        Ensure(g);
        // Nothing collects with puddles turned off, nor on a switched-off monitor.
        if (!puddles || !g.BucketOn[bucket]) return;
        if (onLedge)
        {
            // A ledge that has moved since its water landed takes the old water away.
            if (MathF.Abs(_ledgeAt[bucket] - g.Ledge[bucket]) > 1.5f)
                _ledgeWater[bucket] = _ledgeGlaze[bucket] = 0f;
            _ledgeAt[bucket] = g.Ledge[bucket];
            // Glaze coats a ledge evenly; water runs off it past a thin film.
            if (freezing) _ledgeGlaze[bucket] = MathF.Min(1f, _ledgeGlaze[bucket] + IceFill * size);
            else _ledgeWater[bucket] = MathF.Min(LedgeHolds, _ledgeWater[bucket] + Fill * size);
        }
        // Freezing rain glazes the whole floor; rain fills each dip to its brim.
        else if (freezing) _glaze[bucket] = MathF.Min(1f, _glaze[bucket] + IceFill * size);
        else _water[bucket] = MathF.Min(_dip[bucket], _water[bucket] + Fill * size);
        _any = true;
    }

    public float WaterAt(int bucket) => bucket < _water.Length ? _water[bucket] : 0f;

    /// <summary>Water dries while <paramref name="drying"/> (the rain has stopped); ice melts into water while <paramref name="thawing"/> (the rain isn't freezing) or drying.</summary>
    public void Update(float dt, bool drying, bool thawing, ScreenGeometry g)
    {
        Ensure(g);
        if (!_any) return;
        bool any = false;
        for (int b = 0; b < g.Buckets; b++)
        {
            // Water and ice on a ledge that has gone or moved fall away with it.
            if ((_ledgeWater[b] > 0f || _ledgeGlaze[b] > 0f) && MathF.Abs(_ledgeAt[b] - g.Ledge[b]) > 1.5f)
                _ledgeWater[b] = _ledgeGlaze[b] = 0f;
            // Ice stays while freezing rain falls; it melts as soon as either stops.
            if (thawing || drying)
            {
                // Melting ice adds to the water under it, up to what the surface holds.
                float melt = MathF.Min(_glaze[b], Thaw * dt);
                _glaze[b] -= melt;
                _water[b] = MathF.Min(MathF.Max(_water[b], _dip[b]), _water[b] + melt);
                melt = MathF.Min(_ledgeGlaze[b], Thaw * dt);
                _ledgeGlaze[b] -= melt;
                _ledgeWater[b] = MathF.Min(MathF.Max(_ledgeWater[b], LedgeHolds), _ledgeWater[b] + melt);
            }
            if (drying)
            {
                // Ice melts more slowly than water dries, so the melt stands as a
                // puddle until the ice above it has gone, and only then dries.
                // Shallow water goes a little faster than a linear rate would
                // take it, so the last film doesn't linger.
                if (_glaze[b] <= 0f)
                    _water[b] = MathF.Max(0f, _water[b] - Dry * dt * (1f + 0.5f * (1f - _water[b])));
                if (_ledgeGlaze[b] <= 0f)
                    _ledgeWater[b] = MathF.Max(0f, _ledgeWater[b] - Dry * dt * 1.5f);
            }
            any |= _water[b] > 0f || _glaze[b] > 0f || _ledgeWater[b] > 0f || _ledgeGlaze[b] > 0f;
        }
        _any = any;
    }

    /// <summary>Puddles (Kind 10) and glaze (Kind 11), one quad per bucket and surface, ice first.</summary>
    public void Build(Instance[] inst, ref int n, float vis, ScreenGeometry g)
    {
        if (!_any) return;
        float deep = 4f * g.Scale, thick = 2.5f * g.Scale;   // pixel heights at level 1
        for (int b = 0; b < _water.Length; b++)
        {
            if (!g.BucketOn[b]) continue;
            Layer(inst, ref n, _glaze, b, g.Floor, g.Floor, thick, vis, Kinds.Glaze);
            Layer(inst, ref n, _water, b, g.Floor, g.Floor, deep, vis, Kinds.Water);
            if (float.IsInfinity(g.Ledge[b])) continue;
            Layer(inst, ref n, _ledgeGlaze, b, g.Ledge, _ledgeAt, thick, vis, Kinds.Glaze);
            Layer(inst, ref n, _ledgeWater, b, g.Ledge, _ledgeAt, deep, vis, Kinds.Water);
        }
    }

    // One bucket's layer: Pos is its left end on the surface, Dir.x its width,
    // Len and Width its heights at the left and right ends. Each end is the
    // mean with the neighbour on the same surface, so a puddle's top runs on
    // smoothly and tapers at its edges.
    static void Layer(Instance[] inst, ref int n, float[] level, int b, float[] surface, float[] at,
        float height, float vis, float kind)
    {
        float here = level[b];
        if (here <= 0.002f || n >= inst.Length) return;
        float y = surface[b];
        float Side(int i) => i >= 0 && i < level.Length && MathF.Abs(surface[i] - y) < 1.5f
            && MathF.Abs(at[i] - y) < 1.5f ? level[i] : 0f;
        inst[n++] = new Instance
        {
            Pos = new System.Numerics.Vector2(b * ScreenGeometry.Bucket, y),
            Dir = new System.Numerics.Vector2(ScreenGeometry.Bucket, 0f),
            Len = 0.5f * (here + Side(b - 1)) * height,
            Width = 0.5f * (here + Side(b + 1)) * height,
            // A drying film fades out rather than leaving a bright line behind.
            Alpha = MathF.Min(1f, vis) * MathF.Min(1f, here / 0.15f),
            Kind = kind,
        };
    }

    static float Hash(int i)
    {
        uint u = (uint)(i * 374761393 + 668265263);
        u = (u ^ (u >> 13)) * 1274126177;
        u ^= u >> 16;
        // 24 bits mapped onto 0…1.
        return (u & 0xFFFFFF) / 16777215f;
    }
}
