// What the weather leaves on the glass itself: drops and frost. Drops stick
// to the screen and run down it. While the rain washes over the glass, drops
// land on the enabled monitors and a drop landing on another merges into it.
// They also grow slowly as the wet air condenses on them. Once a drop is heavy
// enough it breaks away and runs down in fits and starts, sweeping up the drops
// in its path and leaving a trail of tiny ones behind, until it runs off the
// bottom of its monitor. When the rain ends the drops dry off, small ones first.
//
// Frost creeps in from the edges of the screen: the amount eases slowly toward
// the target it is given and melts back, faster, when the target falls.
// RainScene draws the frost quads from Frost; the drops are built here.
namespace DesktopRain;

internal sealed class GlassLayer
{
    public const int MaxDrops = 800;

    readonly Drop[] _drops = new Drop[MaxDrops];
    int _count;
    uint _rng = 0x61A5_5D0F;
    float _spawn;          // fractional drops carried over to the next frame

    /// <summary>How far the frost has crept in, 0…1; the frost quads' length.</summary>
    public float Frost { get; private set; }

    public bool IsEmpty => _count == 0 && Frost <= 0f;

    public void Clear() { _count = 0; Frost = 0f; _spawn = 0f; }

    /// <summary>
    /// <paramref name="wash"/> is how hard the rain is wetting the glass, 0 when it isn't;
    /// <paramref name="frost"/> is how far the frost should take hold.
    /// </summary>
    public void Update(float dt, float time, float wash, float frost, ScreenGeometry g)
    {
        // Frost takes about half a minute to creep in and a dozen seconds to
        // melt. The ease only approaches its target, so it snaps to zero once
        // faint and unwanted, letting IsEmpty become true.
        Frost += (frost - Frost) * MathF.Min(1f, dt / (frost > Frost ? 30f : 12f));
        if (Frost < 0.003f && frost <= 0f) Frost = 0f;

        float s = g.Scale;
        if (wash > 0f)
        {
            // Landings per second scale with the glass area at this scale: a
            // 1080p monitor gets about 14 a second in moderate rain, and is full
            // within a minute. Harder rain lands more and grows the drops
            // faster, so they run sooner.
            _spawn += wash * 12f * g.MonitorMegapixels / (s * s) * dt;
            for (; _spawn >= 1f; _spawn--) Land(g);
        }
        else _spawn = 0f;

        for (int i = 0; i < _count; i++)
        {
            ref Drop d = ref _drops[i];
            d.Age += dt;
            // Condensation while it rains; drying after, each drop at its own
            // pace, the radius shrinking by a pixel in five to twelve seconds.
            d.R += (wash > 0f ? wash * 0.04f : -d.Dry) * s * dt;
            // Too small to see, or swept up by a running drop.
            if (d.R < 0.5f * s) { _drops[i--] = _drops[--_count]; continue; }

            if (!d.Running && d.R > d.Hold * s)
            {
                d.Running = true;
                d.Phase = Rand() * 6.2832f;
            }
            if (!d.Running)
            {
                d.Stretch += (d.Rest - d.Stretch) * MathF.Min(1f, dt * 4f);
                continue;
            }

            // Running: stick-slip, surging and stalling as the drop wets the
            // glass ahead of it, faster the bigger it is.
            float surge = 0.5f + 0.5f * MathF.Sin(time * 2.6f + d.Phase);
            float speed = (60f + 25f * (d.R / s - d.Hold)) * s * (0.2f + 0.8f * surge);
            d.Y += speed * dt;
            d.X += d.Wander * speed * dt;
            d.Wander += (Rand() - 0.5f) * 4f * dt;
            d.Wander = Math.Clamp(d.Wander, -0.25f, 0.25f);
            d.Stretch += (1f + MathF.Min(0.7f, speed / (120f * s)) - d.Stretch) * MathF.Min(1f, dt * 8f);
            if (d.Y - d.R > d.Bottom) { _drops[i--] = _drops[--_count]; continue; }

            // Leaves a tiny drop behind now and then, losing its volume.
            d.Trail -= speed * dt;
            if (d.Trail <= 0f)
            {
                d.Trail = (20f + 50f * Rand()) * s;
                float r = (0.5f + 0.4f * Rand()) * s;
                if (_count < MaxDrops && d.R > d.Hold * 0.7f * s)
                {
                    d.R = MathF.Pow(d.R * d.R * d.R - r * r * r, 1f / 3f);
                    // Set just clear of the drop, so it isn't swept straight back up.
                    _drops[_count++] = NewDrop(d.X + (Rand() - 0.5f) * d.R, d.Y - d.R * d.Stretch - r, r, d.Bottom, s);
                }
            }
            // Sweeps up the resting drops it runs into. A swept drop is left with
            // no radius, and goes when its own turn in the loop comes.
            for (int j = 0; j < _count; j++)
            {
                ref Drop o = ref _drops[j];
                if (j == i || o.Running || o.R <= 0f) continue;
                float dx = o.X - d.X, dy = o.Y - d.Y, reach = (o.R + d.R) * 0.9f;
                if (dx * dx + dy * dy > reach * reach) continue;
                d.R = MathF.Pow(d.R * d.R * d.R + o.R * o.R * o.R, 1f / 3f);
                o.R = 0f;
            }
        }
    }

    // A drop of rain hits the glass somewhere over an enabled monitor. One
    // landing on a resting drop merges into it, the two volumes adding up and
    // the merged drop settling between them. Once the glass holds all the
    // drops it can, the nearest drop takes in the new one where it is: a full
    // pane is hit mostly on its drops.
    void Land(ScreenGeometry g)
    {
        float s = g.Scale;
        int m = -1;
        float x = 0f, y = 0f;
        for (int attempt = 0; attempt < 4 && m < 0; attempt++)
        {
            x = Rand() * g.Width;
            y = Rand() * g.Height;
            for (int k = 0; k < g.MonitorRects.Length; k++)
            {
                var r = g.MonitorRects[k];
                if (g.MonitorOn[k] && x >= r.X && x < r.Z && y >= r.Y && y < r.W) { m = k; break; }
            }
        }
        if (m < 0) return;
        // Mostly small, now and then a big one: 0.8 to 3 px at scale 1.
        float radius = (0.8f + 2.2f * Rand() * Rand()) * s;
        int near = -1;
        float best = float.MaxValue;
        for (int i = 0; i < _count; i++)
        {
            ref Drop d = ref _drops[i];
            if (d.Running || d.R <= 0f) continue;
            float dx = d.X - x, dy = d.Y - y;
            if (dx * dx + dy * dy < best) { best = dx * dx + dy * dy; near = i; }
        }
        if (near >= 0)
        {
            ref Drop d = ref _drops[near];
            float reach = d.R + radius;
            bool touching = best <= reach * reach;
            if (touching || _count >= MaxDrops)
            {
                float v0 = d.R * d.R * d.R, v1 = radius * radius * radius;
                if (touching)
                {
                    d.X += (x - d.X) * v1 / (v0 + v1);
                    d.Y += (y - d.Y) * v1 / (v0 + v1);
                }
                d.R = MathF.Pow(v0 + v1, 1f / 3f);
                return;
            }
        }
        if (_count < MaxDrops) _drops[_count++] = NewDrop(x, y, radius, g.MonitorRects[m].W, s);
    }

    Drop NewDrop(float x, float y, float r, float bottom, float s) => new()
    {
        X = x, Y = y, R = r, Bottom = bottom,
        // A drop breaks away at 3.2 to 4.6 px radius at scale 1, its hold on
        // the glass varying with the dirt under it.
        Hold = 3.2f + 1.4f * Rand(),
        Dry = 0.08f + 0.12f * Rand(),
        // At rest a drop sits a little taller or wider than round.
        Rest = 0.88f + 0.24f * Rand(),
        Stretch = 1f,
        Trail = (20f + 50f * Rand()) * s,
    };

    /// <summary>The drops (Kind 15): Dir.x the radius, Dir.y how tall the drop is for its width.</summary>
    public void Build(Instance[] inst, ref int n, float vis)
    {
        for (int i = 0; i < _count && n < inst.Length; i++)
        {
            ref Drop d = ref _drops[i];
            if (d.R <= 0f) continue;   // swept up this frame
            inst[n++] = new Instance
            {
                Pos = new System.Numerics.Vector2(d.X, d.Y),
                Dir = new System.Numerics.Vector2(d.R, d.Stretch),
                // Fades in over its first 0.15 s.
                Alpha = vis * MathF.Min(1f, d.Age / 0.15f),
                Kind = Kinds.GlassDrop,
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

    struct Drop
    {
        public float X, Y, R;              // centre and radius in pixels
        public float Stretch, Rest;        // height over width now, and at rest
        public float Hold, Dry;            // break-away radius (scaled px); drying rate
        public float Wander, Phase, Trail; // running: sideways drift, surge phase, px to the next trail drop
        public float Bottom, Age;          // the bottom of its monitor; seconds on the glass
        public bool Running;
    }
}
