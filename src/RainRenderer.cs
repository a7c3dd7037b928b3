/*
 * Renders a RainScene's instance list onto a transparent render target with Direct3D 11. Each
 * instance becomes one four-vertex quad, and one HLSL source is compiled into a vertex shader and
 * three pixel shaders. Each Draw uploads the instances into a single dynamic vertex buffer, then
 * builds up to three offscreen layers: clouds and fog at quarter size, frost at half size and only
 * when it has changed, and lightning at full size with max blending. It then walks the buffer in
 * order, drawing ordinary instances with the main pixel shader and swapping in the layer shaders
 * for the cloud and frost runs, while skipping the bolt run. Per-pass values and occluder
 * rectangles reach the shaders through one constant buffer, rewritten before each pass.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using Vortice.D3DCompiler;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace DesktopRain;

/// <summary>Draws <see cref="RainScene"/>'s instances with instanced Direct3D 11 draw calls.</summary>
internal sealed partial class RainRenderer : IDisposable
{
    /// <summary>
    /// The instance vertex buffer is sized for exactly this many instances, and Draw silently drops
    /// any instances past it, so the scene's own maximum and this buffer stay in step.
    /// </summary>
    public const int Capacity = RainScene.MaxInstances;

    /// <summary>
    /// All four shaders are compiled from this one source. VSMain builds each quad from SV_VertexID
    /// alone and picks its shape by the kind in p.w, rounded so that 4.9 reads as 5. It maps
    /// full-resolution pixel positions to clip space through ViewSize. PSMain branches on the same
    /// kind and returns premultiplied colour. The cbuffer must match FrameConstants followed by 64
    /// float4 occluders, and t0 to t2 must match the views Draw binds.
    /// </summary>
    private const string Hlsl = """
        cbuffer Frame : register(b0)
        {
            float2 ViewSize;
            float Flash;
            uint OccluderCount;
            float4 CloudLight;      // thin-cloud colour, coverage
            float4 CloudDark;       // thick-cloud colour, noise cell size in pixels
            float4 CloudMotion;     // drift offset (cells), time, lightning strike x
            uint LayerPass;         // 0: the scene; 1: generating clouds and fog; 2: generating frost
            float3 FramePad;
            float4 Occluders[64];   // rectangles the weather stays behind (windows, switched-off monitors)
        };

        Texture2D CloudTex : register(t0);
        Texture2D BoltTex : register(t1);
        Texture2D FrostTex : register(t2);
        SamplerState Smooth : register(s0);

        struct VSIn
        {
            float2 pos : POSITION;
            float2 dir : TEXCOORD0;
            float4 p   : TEXCOORD1;     // len, width, alpha, kind
            uint   vid : SV_VertexID;
        };

        struct PSIn
        {
            float4 svpos : SV_Position;
            float2 local : TEXCOORD0;
            float4 p     : TEXCOORD1;
            float2 size  : TEXCOORD2;
            float2 world : TEXCOORD3;   // full-resolution screen position, whatever the target size
        };

        PSIn VSMain(VSIn i)
        {
            float2 corner = float2((i.vid & 1u) != 0 ? 1.0 : -1.0, (i.vid & 2u) != 0 ? 1.0 : -1.0);
            float2 uv = corner * 0.5 + 0.5;
            int kind = (int)(i.p.w + 0.5);
            float2 world;
            float2 local;
            if (kind == 0 || kind == 5 || kind == 8)
            {
                // Streak, lightning segment or hailstone: local.x runs backwards from the head (0)
                // to the tail (len), local.y across. Lightning needs room for its glow.
                float w = max(i.p.y, 1.0);
                float pad = kind == 0 ? w * 1.8 + 1.0 : kind == 5 ? w * 8.0 + 10.0 : w * 0.6 + 2.0;
                float2 axis = i.dir;
                float2 perp = float2(-axis.y, axis.x);
                float s = corner.y > 0 ? i.p.x + pad : -pad;
                float c = corner.x * pad;
                world = i.pos - axis * s + perp * c;
                local = float2(s, c);
            }
            else if (kind == 3 || kind == 4 || kind == 6 || kind == 16)
            {
                // Sky flash, cloud or fog band, lightning layer, frost: a rectangle from its top-left.
                local = uv * i.dir;
                world = i.pos + local;
            }
            else if (kind >= 9 && kind <= 11)
            {
                // A layer lying on a surface (snow, water, ice): x across, y = height above the surface.
                float hmax = max(i.p.x, i.p.y) + 2.0;
                local = float2(uv.x * i.dir.x, uv.y * hmax - 1.0);
                world = float2(i.pos.x + local.x, i.pos.y - local.y);
            }
            else if (kind == 12)
            {
                // Icicle hanging from pos: x across, y down to its tip.
                float halfW = i.dir.x * 0.5 + 1.5;
                local = float2(corner.x * halfW, uv.y * (i.p.x + 2.0) - 1.0);
                world = i.pos + local;
            }
            else if (kind == 13)
            {
                // Rainbow: centred below the ground, reaching up from it.
                float r = i.dir.x * 1.4;
                local = float2(corner.x * r, lerp(-r, i.dir.y, uv.y));
                world = i.pos + local;
            }
            else if (kind == 14)
            {
                // Umbrella: canopy around pos, handle down to the mouse pointer.
                float r = i.dir.x;
                local = float2(corner.x * (r + 3.0), lerp(-0.6 * r - 3.0, i.dir.y + 3.0, uv.y));
                world = i.pos + local;
            }
            else
            {
                // Centred shapes: splash ring, mist puff, snowflake, drop on the glass, leaf, star, moon.
                float2 ext;
                if (kind == 7) ext = max(i.p.y, 0.8) * 1.3 + 1.5;
                else if (kind == 15) ext = float2(i.dir.x + 1.5, i.dir.x * i.dir.y + 1.5);
                else if (kind == 17) ext = length(i.dir) * 1.15 + 1.5;   // turned any way, stalk included
                else if (kind == 19) ext = i.dir.x * 4.0 + 2.0;          // the moon and its glow
                else ext = i.dir + (kind == 1 ? i.p.x * 3.0 + 1.5 : 0.0);
                local = corner * ext;
                world = i.pos + local;
            }

            PSIn o;
            o.svpos = float4(world.x / ViewSize.x * 2.0 - 1.0, 1.0 - world.y / ViewSize.y * 2.0, 0.0, 1.0);
            o.local = local;
            o.p = i.p;
            o.size = i.dir;
            o.world = world;
            return o;
        }

        float Hash(int2 c)
        {
            uint h = asuint(c.x) * 0x8da6b343u ^ asuint(c.y) * 0xd8163841u;
            h ^= h >> 13;
            h *= 0x85ebca6bu;
            h ^= h >> 16;
            return (h & 0xffffffu) / 16777215.0;
        }

        float ValueNoise(float2 p)
        {
            float2 cell = floor(p);
            float2 f = p - cell;
            float2 u = f * f * (3.0 - 2.0 * f);
            int2 c = (int2)cell;
            return lerp(lerp(Hash(c), Hash(c + int2(1, 0)), u.x),
                        lerp(Hash(c + int2(0, 1)), Hash(c + int2(1, 1)), u.x), u.y);
        }

        float Fbm(float2 p, int octaves)
        {
            float v = 0.0;
            float amp = 0.5;
            [unroll(5)]
            for (int k = 0; k < octaves; k++)
            {
                v += amp * ValueNoise(p);
                p = float2(p.x * 1.6 - p.y * 1.2, p.x * 1.2 + p.y * 1.6) + 7.3;   // rotate and double
                amp *= 0.5;
            }
            return v;
        }

        float4 Over(float4 below, float3 col, float a)
        {
            return float4(col * a, a) + below * (1.0 - a);
        }

        float4 Cloud(PSIn i)
        {
            float2 px = i.world;
            float h = i.local.y / i.size.y;            // 0 at the top of the screen, 1 at the bottom of the band
            float2 q = px / CloudDark.w + CloudMotion.xy;
            float t = CloudMotion.z;

            // Warping the noise by more noise makes billows that churn and reshape as they drift.
            float2 warp = float2(Fbm(q * 0.5 + float2(t * 0.020, 1.7), 3),
                                 Fbm(q * 0.5 + float2(5.2, -t * 0.017), 3)) - 0.47;
            float n = Fbm(q + warp * 0.9 + float2(0.0, t * 0.01), 5);

            // Solid overcast at the top, breaking into ragged billows that hang lower down.
            float body = (CloudLight.w - h * 0.9) * 2.2 + (n - 0.47) * 5.0;
            float density = saturate(body) * saturate((1.0 - h) * 5.0);

            // We see the underside: thin edges let daylight through, thick cores are dark.
            float3 col = lerp(CloudLight.rgb, CloudDark.rgb, saturate(body * 0.45));

            // Lightning lights the cloud from inside, brightest around the strike.
            float dx = (px.x - CloudMotion.w) / (CloudDark.w * 1.6);
            float glow = Flash * (0.3 + 0.7 * exp(-dx * dx));
            col = lerp(col, float3(0.86, 0.88, 1.0), saturate(glow * (0.4 + 0.6 * density)));

            float a = density * i.p.z;
            return float4(col * a, a);
        }

        float4 Fog(PSIn i)
        {
            // Fog lies along the ground: densest at the bottom, rolling and thinning upwards.
            float h = 1.0 - i.local.y / i.size.y;      // 0 at the ground, 1 at the top of the band
            float2 q = i.world / (CloudDark.w * 1.4) * float2(0.45, 1.0) + float2(CloudMotion.x * 0.7, 0.0);
            float t = CloudMotion.z;
            float n = Fbm(q + float2(t * 0.012, t * 0.004), 4);
            float density = saturate(1.15 - h * 1.35 + (n - 0.47) * 2.4);
            float3 col = lerp(CloudLight.rgb, float3(1.0, 1.0, 1.0), 0.25) * (0.92 + 0.08 * n);
            float a = density * i.p.z;
            return float4(col * a, a);
        }

        float CellEdges(float2 p);

        float4 Frost(PSIn i)
        {
            // Frost creeps in from the edges of the glass, furthest from the corners, with a ragged
            // front; inside it, ridged noise makes branching, needle-like ice crystals.
            float2 p = i.local;
            float2 size = i.size;
            float amount = i.p.x;
            float scale = CloudDark.w / 380.0;
            float span = min(size.x, size.y);
            float edge = min(min(p.x, size.x - p.x), min(p.y, size.y - p.y));
            float corner = length(min(p, size - p));
            float along = (p.x + p.y * 1.7) / (90.0 * scale);
            float reach = amount * 0.16 * span * (0.5 + 0.7 * ValueNoise(float2(along, 3.7)));
            reach *= 1.0 + 1.3 * exp(-corner / (0.22 * span));
            if (edge > reach) return 0;
            float depth = saturate((reach - edge) / max(reach, 1.0));   // 0 at the frost's front, 1 at the frame

            // Needles grow inwards from the nearest edge of the frame, each tilted its own way, with
            // side branches at an angle like the fronds of a fern.
            float2 inward = edge == p.x ? float2(1.0, 0.0) : edge == size.x - p.x ? float2(-1.0, 0.0)
                          : edge == p.y ? float2(0.0, 1.0) : float2(0.0, -1.0);
            float2 across = float2(-inward.y, inward.x);
            float tilt = (ValueNoise(p / (140.0 * scale)) - 0.5) * 1.2;
            float2 dir = normalize(inward + across * tilt);
            float2 perp = float2(-dir.y, dir.x);
            float needles = pow(1.0 - abs(2.0 * ValueNoise(float2(dot(p, perp) / (5.0 * scale), dot(p, dir) / (45.0 * scale))) - 1.0), 12.0);
            float2 bdir = normalize(dir + perp * 0.9);
            float2 bperp = float2(-bdir.y, bdir.x);
            float branches = pow(1.0 - abs(2.0 * ValueNoise(float2(dot(p, bperp) / (4.0 * scale), dot(p, bdir) / (22.0 * scale)) + 17.0) - 1.0), 14.0);
            // Straight-sided ice plates: the edges of a cellular pattern.
            float facets = CellEdges(p / (16.0 * scale));
            float a = depth * (0.08 + 0.3 * depth)
                    + (needles * 0.6 + branches * 0.35) * smoothstep(0.0, 0.3, depth)
                    + facets * 0.22 * depth;
            a = saturate(a);
            return float4(float3(0.9, 0.94, 1.0) * a, a);
        }

        float CellEdges(float2 p)
        {
            float2 cell = floor(p);
            float2 f = p - cell;
            float f1 = 8.0;
            float f2 = 8.0;
            [unroll]
            for (int y = -1; y <= 1; y++)
            {
                [unroll]
                for (int x = -1; x <= 1; x++)
                {
                    int2 c = (int2)cell + int2(x, y);
                    float2 jitter = float2(Hash(c), Hash(c + int2(17, 31)));
                    float d = length(float2(x, y) + jitter - f);
                    if (d < f1)
                    {
                        f2 = f1;
                        f1 = d;
                    }
                    else if (d < f2)
                    {
                        f2 = d;
                    }
                }
            }
            return 1.0 - smoothstep(0.0, 0.08, f2 - f1);
        }

        float3 Spectrum(float t)
        {
            // From red (0) through orange, yellow, green and blue to violet (1).
            return saturate(float3(
                1.0 - smoothstep(0.25, 0.55, t) + 0.5 * smoothstep(0.85, 1.0, t),
                smoothstep(0.05, 0.3, t) * (1.0 - smoothstep(0.55, 0.8, t)),
                smoothstep(0.45, 0.75, t)));
        }

        float3 LeafColour(float t)
        {
            // Autumn: yellow-green, gold, orange, scarlet and brown.
            float3 c0 = float3(0.72, 0.70, 0.18), c1 = float3(0.95, 0.72, 0.12), c2 = float3(0.92, 0.42, 0.08);
            float3 c3 = float3(0.74, 0.14, 0.07), c4 = float3(0.47, 0.27, 0.12);
            t *= 4.0;
            return t < 1.0 ? lerp(c0, c1, t) : t < 2.0 ? lerp(c1, c2, t - 1.0) : t < 3.0 ? lerp(c2, c3, t - 2.0) : lerp(c3, c4, t - 3.0);
        }

        // A pointed oval along the x axis from x0 to x1, at most w either side: the overlap of two
        // discs. Returns how far outside it p is, and the direction that grows fastest in.
        float Lens(float2 p, float x0, float x1, float w, out float2 grad)
        {
            float h = 0.5 * (x1 - x0);
            float sum = h * h / w;   // the discs' radius plus their offset from the axis
            float radius = 0.5 * (sum + w), offset = 0.5 * (sum - w);
            float2 a = p - float2(x0 + h, offset);
            float2 b = p - float2(x0 + h, -offset);
            float la = max(length(a), 0.0001), lb = max(length(b), 0.0001);
            grad = la > lb ? a / la : b / lb;
            return max(la, lb) - radius;
        }

        // One lobe of a maple leaf, reaching out from its centre at the given angle.
        void MapleLobe(float2 o, float angle, float len, float width, inout float d, inout float2 grad, inout float vein)
        {
            float cs = cos(angle), sn = sin(angle);
            float2 q = float2(o.x * cs + o.y * sn, o.y * cs - o.x * sn);   // o turned to lie along the lobe
            float2 g;
            float l = Lens(q, -0.1, len, width, g);
            if (l < d)
            {
                d = l;
                grad = float2(g.x * cs - g.y * sn, g.x * sn + g.y * cs);
            }
            vein = max(vein, exp(-q.y * q.y / 0.0006) * step(0.0, q.x) * saturate(1.1 - q.x / len));
        }

        // A leaf's outline, in leaf units running from the stalk end (-1) to the tip (+1): returns how
        // far outside it p is (negative inside) and that value's gradient, which the caller uses to
        // turn it into pixels, and how close p is to one of the leaf's veins.
        float LeafBlade(float2 p, float shape, out float2 grad, out float vein)
        {
            if (shape < 0.5)
            {
                // Beech or birch: a blade pointed at both ends, its base rounded off by a disc.
                float d = Lens(p, -0.85, 1.05, 0.4, grad);
                if (-0.35 - p.x > d)
                {
                    d = -0.35 - p.x;
                    grad = float2(-1.0, 0.0);
                }
                float2 c = p - float2(-0.35, 0.0);
                float lc = max(length(c), 0.0001);
                if (lc - 0.33 < d)
                {
                    d = lc - 0.33;
                    grad = c / lc;
                }
                // A midrib, and side veins sweeping forwards from it.
                float side = (0.5 - abs(frac((p.x - abs(p.y) * 1.3) * 4.0) - 0.5)) / 4.0;
                vein = max(exp(-p.y * p.y / 0.0006), 0.6 * exp(-side * side / 0.0005));
                return d;
            }

            // Maple: five broad lobes, each coming to a point, spreading from where the veins meet.
            // It's the same on both sides of the midrib, so only one side is worked out.
            float2 o = p - float2(-0.15, 0.0);
            float side = o.y < 0.0 ? -1.0 : 1.0;
            o.y = abs(o.y);
            float lc = max(length(o), 0.0001);
            float d = lc - 0.38;
            grad = o / lc;
            vein = 0.0;
            MapleLobe(o, 0.0, 1.15, 0.42, d, grad, vein);
            MapleLobe(o, 1.05, 0.95, 0.36, d, grad, vein);
            MapleLobe(o, 2.1, 0.55, 0.22, d, grad, vein);
            grad.y *= side;
            return d;
        }

        // One of the moon's darker seas: a soft-edged oval on the disc.
        float Sea(float2 q, float2 centre, float2 radii)
        {
            float2 d = (q - centre) / radii;
            return saturate((1.0 - dot(d, d)) * 1.6);
        }

        float4 Moon(PSIn i)
        {
            // The moon in its phase. The lit part shows the seas of the side that always faces us,
            // upside down south of the equator, and darkens a little towards the rim; the rest of
            // the disc is just visible by earthshine; and a soft glow, brighter the fuller it is,
            // surrounds it.
            float r = i.size.x;
            float2 q = i.local / r * i.p.x;
            float d = length(q);
            float phase = i.size.y;                   // 0 new, 0.25 first quarter, 0.5 full, 0.75 last quarter
            float x = phase < 0.5 ? q.x : -q.x;       // waxing, the right-hand side is lit; waning, the left
            float turn = 6.2832 * (phase < 0.5 ? phase : 1.0 - phase);
            float terminator = cos(turn) * sqrt(saturate(1.0 - q.y * q.y));
            float lit = smoothstep(-0.04, 0.04, x - terminator);
            float disc = saturate((1.0 - d) * r + 0.5);

            // Warping the disc a little with noise gives the seas ragged shores that run into each other.
            float2 w = q + (float2(ValueNoise(q * 5.0 + 3.7), ValueNoise(q * 5.0 + 11.1)) - 0.5) * 0.24;
            float seas = Sea(w, float2(-0.55, -0.05), float2(0.3, 0.55))    // Ocean of Storms
                       + Sea(w, float2(-0.3, -0.45), float2(0.27, 0.25))    // Sea of Rains
                       + Sea(w, float2(0.12, -0.38), float2(0.16, 0.15))    // Sea of Serenity
                       + Sea(w, float2(0.28, -0.1), float2(0.2, 0.18))      // Sea of Tranquillity
                       + Sea(w, float2(0.68, -0.28), float2(0.1, 0.12))     // Sea of Crises
                       + Sea(w, float2(0.55, 0.14), float2(0.12, 0.15))     // Sea of Fertility
                       + Sea(w, float2(0.33, 0.27), float2(0.09, 0.09))     // Sea of Nectar
                       + Sea(w, float2(-0.22, 0.33), float2(0.18, 0.15))    // Sea of Clouds
                       + Sea(w, float2(-0.05, -0.72), float2(0.42, 0.08));  // Sea of Cold
            seas = saturate(seas) * (0.7 + 0.5 * ValueNoise(q * 11.0));
            float3 ground = float3(1.0, 0.98, 0.93) * (1.0 - 0.24 * seas) * (1.0 - 0.07 * ValueNoise(q * 23.0)) * (1.0 - 0.15 * d * d);

            float full = 0.5 - 0.5 * cos(turn);
            float glow = exp(-max(d - 1.0, 0.0) * 1.8) * (1.0 - disc) * 0.2 * full;
            float4 acc = Over(float4(0.0, 0.0, 0.0, 0.0), float3(0.78, 0.84, 1.0), glow);
            acc = Over(acc, float3(0.13, 0.15, 0.21), disc * 0.5);
            acc = Over(acc, ground, disc * lit);
            return acc * saturate(i.p.z);
        }

        void Occlude(float2 px)
        {
            [loop]
            for (uint o = 0; o < OccluderCount; o++)
            {
                float4 r = Occluders[o];
                if (px.x >= r.x && px.y >= r.y && px.x < r.z && px.y < r.w) discard;
            }
        }

        float4 PSMain(PSIn i) : SV_Target
        {
            int kind = (int)(i.p.w + 0.5);
            // Things on the glass (the umbrella, drops, frost) are in front of every window.
            if (kind < 14 || kind > 16) Occlude(i.svpos.xy);

            float alpha = i.p.z;
            float3 col = float3(1.0, 1.0, 1.0);
            float a = 0.0;

            if (kind == 0)
            {
                // A motion-blurred drop: a capsule with a Gaussian profile. Thinner-than-a-pixel drops
                // are drawn a pixel wide with their light spread out, which keeps them stable in motion.
                float len = i.p.x;
                float w = max(i.p.y, 1.0);
                float energy = pow(saturate(i.p.y / w), 0.7);
                float s = i.local.x;
                float c = i.local.y;
                float ds = s < 0.0 ? s : max(s - len, 0.0);
                float d2 = ds * ds + c * c;
                float sigma = w * 0.42;
                float k = 1.0 / (2.0 * sigma * sigma);
                float t = saturate(s / max(len, 0.001));
                float strength = alpha * energy * lerp(1.0, 0.3, t * t);
                // A drop is a tiny lens: it gathers light into a bright core and darkens its edges.
                // That is why rain looks light against a dark scene and grey against a bright sky,
                // and drawing both lets it read over any wallpaper or window.
                float core = exp(-d2 * k * 1.6) * strength;
                float halo = exp(-d2 * k * 0.45) * strength * 0.6;
                a = core + halo * (1.0 - core);
                col = (float3(0.90, 0.93, 0.97) * core + float3(0.20, 0.24, 0.29) * halo * (1.0 - core)) / max(a, 0.0001);
            }
            else if (kind == 1)
            {
                // Splash ring: a thin, flattened ellipse spreading over the surface.
                float2 rad = max(i.size, 0.5);
                float2 q = i.local / rad;
                float r = length(q);
                float grad = length(q / rad) / max(r, 0.0001);
                float d = (r - 1.0) / max(grad, 0.0001);
                float sigma = max(i.p.x, 0.6) * 0.5;
                a = exp(-d * d / (2.0 * sigma * sigma)) * alpha;
                col = float3(0.85, 0.9, 0.95);
            }
            else if (kind == 2)
            {
                float2 q = i.local / max(i.size, 1.0);
                a = exp(-4.0 * dot(q, q)) * alpha;
                col = float3(0.80, 0.83, 0.88);
            }
            else if (kind == 3)
            {
                // Lightning lights the sky first, so the flash fades towards the bottom of the screen.
                float y = i.world.y / ViewSize.y;
                a = alpha * (1.0 - 0.6 * y);
                col = float3(0.86, 0.9, 1.0);
            }
            else if (kind == 4)
            {
                // Clouds and fog are soft, so they are generated at low resolution here, then scaled
                // up by PSCloudLayer.
                return i.p.x > 0.5 ? Fog(i) : Cloud(i);
            }
            else if (kind == 5)
            {
                // Lightning: a white-hot channel inside a violet-blue glow of ionised air.
                float len = i.p.x;
                float w = max(i.p.y, 1.0);
                float s = i.local.x;
                float ds = s < 0.0 ? s : max(s - len, 0.0);
                float d2 = ds * ds + i.local.y * i.local.y;
                float core = exp(-d2 / (2.0 * w * w * 0.36));
                float glow = exp(-sqrt(d2) / (w * 2.5 + 3.0)) * 0.55;
                float cover = core + glow * (1.0 - core);
                a = saturate(cover * alpha);
                col = (float3(1.0, 1.0, 1.0) * core + float3(0.62, 0.66, 1.0) * glow * (1.0 - core)) / max(cover, 0.0001);
                return float4(col * a, a);
            }
            else if (kind == 6)
            {
                // The finished lightning layer, laid over the scene pixel for pixel.
                return BoltTex.Load(int3(i.svpos.xy, 0));
            }
            else if (kind == 7)
            {
                // Snowflake: a soft round flake or, when big and in focus, a six-armed crystal.
                // Tiny distant flakes are drawn at least a pixel wide with their light spread out.
                float r0 = max(i.p.y, 0.8);
                float energy = saturate(i.p.y / r0);
                float2 q = i.local / r0;
                float r = length(q);
                float body = exp(-r * r * 2.2);
                if (i.p.x > 0.01)
                {
                    float ang = atan2(q.y, q.x) - atan2(i.size.y, i.size.x);
                    float arm = abs(sin(3.0 * ang));   // zero along each of the six arms
                    float arms = exp(-pow(r * arm * 4.0, 2.0)) * saturate((1.05 - r) * 4.0);
                    body = lerp(body, max(arms, exp(-r * r * 14.0)), i.p.x);
                }
                a = saturate(body * alpha * energy * energy);
                // A faint grey edge lets white flakes show against white windows.
                col = lerp(float3(0.66, 0.71, 0.79), float3(0.97, 0.98, 1.0), saturate(body * 1.8));
            }
            else if (kind == 8)
            {
                // Hailstone: an icy ball at the head and, while it falls, a motion-blurred trail.
                float len = i.p.x;
                float rad = max(i.p.y * 0.5, 0.7);
                float s = i.local.x;
                float c = i.local.y;
                float head = length(float2(s, c));
                float ball = saturate(rad - head + 0.5);
                float ds = s < 0.0 ? s : max(s - len, 0.0);
                float trailDist = sqrt(ds * ds + c * c);
                float trail = saturate(rad * 0.6 - trailDist + 0.5) * (1.0 - saturate(s / max(len, 0.001))) * 0.45;
                // Solid ice lit from above: bright on top, blue-grey shadow underneath, and a glint.
                float2 axis = i.size;
                float2 offset = float2(-axis.x * s - axis.y * c, -axis.y * s + axis.x * c) / rad;
                float lit = saturate(0.55 - offset.y * 0.45 - offset.x * 0.15);
                col = lerp(float3(0.58, 0.64, 0.75), float3(0.97, 0.98, 1.0), lit);
                float2 glint = offset - float2(-0.35, -0.4);
                col = lerp(col, float3(1.0, 1.0, 1.0), exp(-dot(glint, glint) * 18.0) * ball);
                a = saturate(max(ball, trail) * alpha);
            }
            else if (kind >= 9 && kind <= 11)
            {
                float top = lerp(i.p.x, i.p.y, saturate(i.local.x / max(i.size.x, 0.001)));
                float up = i.local.y;
                float inside = saturate(top - up + 0.5);
                float crest = exp(-pow((top - up) / 0.9, 2.0));
                if (kind == 9)
                {
                    // Snow drift: lit from above, fading to blue-grey shadow lower down, with a crisp
                    // top edge so it reads even against a white window.
                    float depth = saturate(up / max(top, 0.5));
                    col = lerp(float3(0.70, 0.76, 0.86), float3(0.97, 0.98, 1.0), sqrt(depth));
                    col = lerp(col, float3(0.58, 0.64, 0.74), crest * 0.35);
                    a = inside * alpha;
                }
                else if (kind == 10)
                {
                    // Puddle: a thin sheet of water, mostly see-through, its surface catching the
                    // light in a bright line that shimmers as ripples cross it.
                    float shimmer = 0.5 + 0.5 * sin(i.world.x * 0.11 + CloudMotion.z * 2.3) * sin(i.world.x * 0.031 - CloudMotion.z * 1.1);
                    col = lerp(float3(0.42, 0.5, 0.6), float3(0.92, 0.96, 1.0), crest * (0.6 + 0.4 * shimmer));
                    a = inside * alpha * (0.28 + 0.5 * crest * (0.5 + 0.5 * shimmer));
                }
                else
                {
                    // Glaze from freezing rain: clear ice with a glossy top.
                    col = lerp(float3(0.72, 0.8, 0.9), float3(0.98, 0.99, 1.0), crest);
                    a = inside * alpha * (0.35 + 0.45 * crest);
                }
            }
            else if (kind == 12)
            {
                // Icicle: a tapering cone of clear ice with a highlight running down one side.
                float len = max(i.p.x, 0.5);
                float t = saturate(i.local.y / len);
                float halfW = i.size.x * 0.5 * pow(1.0 - t, 0.85);
                float across = i.local.x / max(halfW, 0.3);
                float shine = exp(-pow((across + 0.35) / 0.25, 2.0));
                a = saturate(halfW - abs(i.local.x) + 0.5) * saturate(i.local.y + 0.5) * saturate(len - i.local.y + 0.5);
                col = lerp(float3(0.7, 0.8, 0.92), float3(0.97, 0.99, 1.0), saturate(0.4 + shine + t * 0.2));
                a *= alpha * (0.55 + 0.35 * shine);
            }
            else if (kind == 13)
            {
                // Rainbow: red outside, violet inside; a fainter secondary bow outside it with the
                // colours reversed; and the sky inside the main bow a touch brighter.
                float radius = i.size.x;
                float d = length(i.local) / radius;
                float above = saturate((i.size.y - i.local.y) / (0.04 * radius));
                float width = 0.075;
                float tp = (1.0 - d) / width;
                float primary = saturate(tp * 6.0) * saturate((1.0 - tp) * 6.0);
                float ts = (d - 1.21) / (width * 1.2);
                float secondary = saturate(ts * 6.0) * saturate((1.0 - ts) * 6.0) * 0.35;
                float inner = saturate((1.0 - width - d) * 8.0) * 0.1;
                float3 premul = Spectrum(saturate(tp)) * primary + Spectrum(saturate(ts)) * secondary + float3(1.0, 1.0, 1.0) * inner;
                float total = primary + secondary + inner;
                a = saturate(total * alpha * above);
                col = premul / max(total, 0.0001);
            }
            else if (kind == 14)
            {
                // Umbrella: a scalloped dome on ribs, and a handle down to the pointer.
                float r = i.size.x;
                float2 q = i.local;
                float x = q.x / r;
                float top = -sqrt(saturate(1.0 - x * x)) * 0.55 * r;
                float hem = 0.1 * r * (1.0 - abs(sin(x * 6.2832)));
                float canopy = saturate(q.y - top + 0.5) * saturate(hem - q.y + 0.5) * saturate((1.0 - abs(x)) * r + 0.5);
                float rib = exp(-pow((frac(x * 2.0 + 0.5) - 0.5) * r * 0.5, 2.0) * 2.0);
                float lit = saturate(0.75 - (q.y - top) / (0.7 * r) - x * 0.15);
                float3 cloth = lerp(float3(0.09, 0.22, 0.48), float3(0.3, 0.55, 0.92), lit);
                cloth = lerp(cloth, float3(0.06, 0.14, 0.3), rib * 0.5);
                float handle = saturate(1.1 * (r / 32.0) - abs(q.x) + 0.5) * step(hem, q.y) * saturate(i.size.y - q.y + 0.5);
                a = saturate(max(canopy * 0.9, handle * 0.95)) * alpha;
                col = canopy > handle ? cloth : float3(0.2, 0.2, 0.22);
                return float4(col * a, a);
            }
            else if (kind == 15)
            {
                // A drop of water on the glass is a lens: it shows the scene upside down, so it's
                // darker on top and lighter underneath, with a dark refracting rim, a sharp glint near
                // the top and a soft caustic of focused light near the bottom.
                float radius = max(i.size.x, 0.5);
                float2 q = i.local / float2(radius, radius * i.size.y);
                float r = length(q);
                float cover = saturate((1.0 - r) * radius + 0.5);
                float4 acc = float4(0.0, 0.0, 0.0, 0.0);
                acc = Over(acc, lerp(float3(0.1, 0.12, 0.15), float3(0.88, 0.92, 0.97), 0.5 + 0.5 * q.y), 0.2);
                float rim = smoothstep(0.45, 1.0, r);
                acc = Over(acc, float3(0.03, 0.05, 0.08), 0.6 * rim * rim);
                float2 cq = q - float2(0.12, 0.48);
                acc = Over(acc, float3(0.95, 0.98, 1.0), 0.5 * exp(-dot(cq, cq) * 7.0));
                float2 gq = q - float2(-0.33, -0.4);
                acc = Over(acc, float3(1.0, 1.0, 1.0), 0.95 * exp(-dot(gq, gq) * 16.0));
                return acc * cover * saturate(alpha);
            }
            else if (kind == 16)
            {
                // Frost is generated at half resolution here, then scaled up by PSFrostLayer.
                return Frost(i);
            }
            else if (kind == 17)
            {
                // A leaf, turned and foreshortened as it rocks and tumbles, showing its paler
                // underside when it flips over. Veined, blotched where it's drying out, shaded when
                // tilted away from the light, and darker at the rim so it reads over a white window.
                float size = max(length(i.size), 0.5);
                float2 ax = i.size / size;
                float2 l = float2(dot(i.local, ax), dot(i.local, float2(-ax.y, ax.x)));
                float face = i.p.y;
                float squash = max(abs(face), 0.06);
                float2 p = float2(l.x, l.y / squash) / size;
                float shape = floor(i.p.x);
                float hue = i.p.x - shape;

                float2 grad;
                float vein;
                float blade = LeafBlade(p, shape, grad, vein);
                float bladePx = blade * size / length(float2(grad.x, grad.y / squash));
                float stalkPx = length(float2(l.x - clamp(l.x, -1.08 * size, -0.3 * size), l.y)) - max(0.5, 0.03 * size);
                float bladeA = saturate(0.5 - bladePx);
                float stalkA = saturate(0.5 - stalkPx) * 0.9;

                float3 leaf = LeafColour(hue) * (0.82 + 0.3 * ValueNoise(p * 2.7 + hue * 157.0));
                if (face < 0.0) leaf = lerp(leaf, float3(0.82, 0.74, 0.55), 0.35);
                float detail = saturate((size * squash - 5.0) / 10.0);
                leaf = lerp(leaf, saturate(leaf * 1.3 + 0.05), vein * detail * 0.6);
                leaf *= 1.0 - 0.3 * saturate(1.0 + bladePx / 1.6);
                leaf *= 0.7 + 0.3 * squash;
                col = bladeA >= stalkA ? leaf : float3(0.4, 0.27, 0.14);
                a = max(bladeA, stalkA) * alpha;
            }
            else if (kind == 18)
            {
                // A star: a point of light tinted from blue-white to orange by how hot it is, the
                // brightest with faint spikes. Tiny ones are drawn a pixel wide with their light spread out.
                float r0 = max(i.p.x, 0.8);
                float energy = saturate(i.p.x / r0);
                float2 q = i.local / r0;
                float core = exp(-dot(q, q) * 1.6);
                float spikes = (exp(-abs(q.x) * 5.0 - abs(q.y) * 0.7) + exp(-abs(q.y) * 5.0 - abs(q.x) * 0.7)) * 0.3 * saturate(i.p.x - 1.0);
                a = saturate((core + spikes) * alpha * energy);
                col = lerp(float3(0.74, 0.82, 1.0), float3(1.0, 0.84, 0.66), saturate(i.p.y * 0.5 + 0.5));
                col = lerp(col, float3(1.0, 1.0, 1.0), core * 0.5);
            }
            else if (kind == 19)
            {
                return Moon(i);
            }

            col = saturate(col * (1.0 + Flash * 0.8));
            a = saturate(a * (1.0 + (kind == 3 ? 0.0 : Flash * 1.5)));
            return float4(col * a, a);
        }

        // The cloud and frost layers are laid over whole screens, so rather than going through all
        // of PSMain for every pixel, their quads get these small shaders.
        float4 PSCloudLayer(PSIn i) : SV_Target
        {
            Occlude(i.svpos.xy);
            return CloudTex.SampleLevel(Smooth, i.world / ViewSize, 0.0);
        }

        float4 PSFrostLayer(PSIn i) : SV_Target
        {
            float4 frost = FrostTex.SampleLevel(Smooth, i.world / ViewSize, 0.0);
            if (frost.a < 0.002) discard;   // most of the screen is clear: don't spend a blend on it
            return frost * saturate(i.p.z);
        }
        """;

    /// <summary>
    /// The cloud and fog layer is a quarter of the screen's width and height, so it has a sixteenth
    /// of the pixels. For example, 1920 by 1080 gives 480 by 270, which the linear sampler then
    /// stretches back up.
    /// </summary>
    private const int CloudDownscale = 4;
    /// <summary>
    /// The frost layer is half the width and height, a quarter of the pixels. For example, 1920 by
    /// 1080 gives 960 by 540.
    /// </summary>
    private const int FrostDownscale = 2;

    /// <summary>
    /// The vertex shader builds every quad on every pass, including the offscreen layers.
    /// </summary>
    private readonly ID3D11VertexShader _vs;
    /// <summary>
    /// The main pixel shader handles every kind. It also runs the layer generation passes, because
    /// it is the pixel shader bound while DrawLayer and the bolt draw happen.
    /// </summary>
    private readonly ID3D11PixelShader _ps;
    /// <summary>
    /// This shader only samples the finished cloud layer and applies the occluders, and it is used
    /// for the cloud quads in the final pass.
    /// </summary>
    private readonly ID3D11PixelShader _cloudLayerPs;
    /// <summary>
    /// This shader only samples the finished frost layer, and it is used for the frost quads in the
    /// final pass.
    /// </summary>
    private readonly ID3D11PixelShader _frostLayerPs;
    /// <summary>
    /// The input layout feeds the three per-instance attributes of each Instance to the vertex
    /// shader.
    /// </summary>
    private readonly ID3D11InputLayout _layout;
    /// <summary>
    /// The dynamic vertex buffer is rewritten with WriteDiscard at the start of each Draw and holds
    /// the instances for the whole frame.
    /// </summary>
    private readonly ID3D11Buffer _instances;
    /// <summary>
    /// The dynamic constant buffer holds FrameConstants followed by 64 occluder rectangles, and it
    /// is remapped before each pass.
    /// </summary>
    private readonly ID3D11Buffer _constants;
    /// <summary>
    /// This blend state does premultiplied alpha over, and it is used for everything except the
    /// bolt layer.
    /// </summary>
    private readonly ID3D11BlendState _blend;
    /// <summary>
    /// This blend state keeps the per-channel maximum, and it is used only while drawing lightning
    /// segments into their layer.
    /// </summary>
    private readonly ID3D11BlendState _maxBlend;
    /// <summary>
    /// The rasterizer state has culling off, so each quad is drawn whichever way round its corners
    /// end up.
    /// </summary>
    private readonly ID3D11RasterizerState _raster;
    /// <summary>
    /// The linear clamp sampler that the two layer shaders use to scale their layers up.
    /// </summary>
    private readonly ID3D11SamplerState _sampler;
    /// <summary>
    /// The quarter-size target that clouds and fog are generated into. It is created or resized
    /// lazily by Ensure.
    /// </summary>
    private readonly Layer _clouds = new();
    /// <summary>
    /// The full-size target that lightning segments are gathered into. PSMain's kind 6 loads it
    /// pixel for pixel, so it must match the frame exactly.
    /// </summary>
    private readonly Layer _bolts = new();
    /// <summary>
    /// The half-size frost target. Its picture is kept across frames and redrawn only when Draw
    /// decides it has changed.
    /// </summary>
    private readonly Layer _frost = new();
    /// <summary>
    /// The frost growth value the frost layer was last drawn with. It starts at -1, below any
    /// growth value, so the first comparison can't match.
    /// </summary>
    private float _frostAmount = -1f;
    /// <summary>
    /// The number of frost quads the frost layer was last drawn with. A change in this number
    /// forces a redraw.
    /// </summary>
    private int _frostQuads;

    /// <summary>
    /// The device that owns every resource created here. It is disposed last, after all of them.
    /// </summary>
    public ID3D11Device Device { get; }
    /// <summary>
    /// Every state change, map and draw in this class goes through this one context.
    /// </summary>
    public ID3D11DeviceContext Context { get; }

    /// <summary>
    /// The constructor compiles the shaders and creates every fixed resource up front. Layer
    /// targets wait until Draw knows the screen size.
    /// </summary>
    public RainRenderer()
    {
        (Device, Context) = CreateDevice();
        // The vertex shader bytecode is kept as an array because CreateInputLayout below needs it
        // to match the layout against VSMain's input signature.
        byte[] vsCode = Compiler.Compile(Hlsl, "VSMain", "rain.hlsl", "vs_4_0").Span.ToArray();
        // Every pixel shader uses the ps_4_0 profile, the same shader model as the vertex shader.
        byte[] psCode = Compiler.Compile(Hlsl, "PSMain", "rain.hlsl", "ps_4_0").Span.ToArray();
        _vs = Device.CreateVertexShader(vsCode);
        _ps = Device.CreatePixelShader(psCode);
        // The same source is compiled again for each entry point, so a syntax error anywhere in
        // Hlsl fails all four compilations.
        _cloudLayerPs = Device.CreatePixelShader(Compiler.Compile(Hlsl, "PSCloudLayer", "rain.hlsl", "ps_4_0").Span.ToArray());
        _frostLayerPs = Device.CreatePixelShader(Compiler.Compile(Hlsl, "PSFrostLayer", "rain.hlsl", "ps_4_0").Span.ToArray());
        // There are three per-instance elements at byte offsets 0, 8 and 16, so Instance must
        // begin with two float2 and a float4 in that order. A step rate of 1 advances one Instance
        // per quad. SV_VertexID is generated by the hardware and needs no element.
        _layout = Device.CreateInputLayout(new[]
        {
            new InputElementDescription("POSITION", 0, Format.R32G32_Float, 0, 0, InputClassification.PerInstanceData, 1),
            new InputElementDescription("TEXCOORD", 0, Format.R32G32_Float, 8, 0, InputClassification.PerInstanceData, 1),
            new InputElementDescription("TEXCOORD", 1, Format.R32G32B32A32_Float, 16, 0, InputClassification.PerInstanceData, 1),
        }, vsCode);

        // The buffer is Dynamic with CPU write access so that Draw can map it with WriteDiscard
        // each frame. Its size is Capacity times the same stride passed to IASetVertexBuffer.
        _instances = Device.CreateBuffer(
            new BufferDescription((uint)(Capacity * Unsafe.SizeOf<Instance>()), BindFlags.VertexBuffer, ResourceUsage.Dynamic, CpuAccessFlags.Write));
        // The buffer is sized as FrameConstants plus room for all 64 occluders, which matches
        // Occluders[64] in the cbuffer. Every WriteConstants call fills the occluder count and
        // only the rectangles it counts.
        _constants = Device.CreateBuffer(new BufferDescription(
            (uint)(Unsafe.SizeOf<FrameConstants>() + 64 * Unsafe.SizeOf<Vector4>()),
            BindFlags.ConstantBuffer, ResourceUsage.Dynamic, CpuAccessFlags.Write));

        // Each colour channel comes out as source plus destination times one minus source alpha,
        // which suits the shaders' premultiplied output. For example, with a=0.25 over a 1.0
        // destination, the result is col*0.25 plus 0.75.
        _blend = Device.CreateBlendState(new BlendDescription(Blend.One, Blend.InverseSourceAlpha));
        // This starts from a plain description, then replaces render target 0 with a max blend.
        var maxBlend = new BlendDescription(Blend.One, Blend.One);
        // With the Max operation, Direct3D ignores the blend factors and keeps the larger value
        // per channel. Where two segments' glows overlap at 0.3 and 0.4, the pixel keeps 0.4
        // instead of brightening to 0.7.
        maxBlend.RenderTarget[0] = new RenderTargetBlendDescription
        {
            BlendEnable = true,
            SourceBlend = Blend.One, DestinationBlend = Blend.One, BlendOperation = BlendOperation.Max,
            SourceBlendAlpha = Blend.One, DestinationBlendAlpha = Blend.One, BlendOperationAlpha = BlendOperation.Max,
            RenderTargetWriteMask = ColorWriteEnable.All,
        };
        // The max blend state is bound only for the bolt draw and swapped back to _blend right
        // after.
        _maxBlend = Device.CreateBlendState(maxBlend);
        // Culling is off because triangle winding depends on each instance's direction and sizes.
        // With culling on, some quads would vanish.
        _raster = Device.CreateRasterizerState(RasterizerDescription.CullNone);
        // Linear filtering gives the bilinear scaling that the low-resolution layers rely on.
        // Clamp keeps samples at the screen edges from wrapping to the opposite side.
        _sampler = Device.CreateSamplerState(SamplerDescription.LinearClamp);
    }

    /// <summary>
    /// Clearing to transparent black leaves alpha at zero, so untouched pixels contribute nothing
    /// when the target is composited.
    /// </summary>
    public void Clear(ID3D11RenderTargetView target) => Context.ClearRenderTargetView(target, new Color4(0, 0, 0, 0));

    /// <summary>
    /// Clears the target and draws this frame into it: with transparent pixels wherever neither the
    /// rain nor the weather is, so that they draw nothing there. <paramref name="occluders"/> are
    /// rectangles (left, top, right, bottom, in the target's pixels) that the weather stays behind,
    /// however much it extends past them.
    /// </summary>
    public unsafe void Draw(ID3D11RenderTargetView target, int width, int height, RainScene scene, ReadOnlySpan<Vector4> occluders)
    {
        // Only the instances up to Capacity reach the GPU. The range lookups below are resolved
        // against that clamped count.
        var instances = scene.Instances;
        // For example, a scene of Capacity plus 10 instances draws only the first Capacity.
        int count = Math.Min(instances.Length, Capacity);
        // The target is cleared before the empty check, so a scene with no instances still leaves
        // a fully transparent frame.
        Clear(target);
        // With nothing to draw, the early return also skips every layer, so the frost cache fields
        // stay as they were.
        if (count == 0) return;

        // WriteDiscard hands back fresh memory, so the GPU can keep reading last frame's
        // instances. Only the first count slots are written, and only those are ever drawn.
        var mapped = Context.Map(_instances, MapMode.WriteDiscard);
        // The CPU copy lands directly in the mapped memory, laid out exactly as the input layout
        // expects.
        instances.Slice(0, count).CopyTo(new Span<Instance>((void*)mapped.DataPointer, count));
        // The buffer must be unmapped before any draw can read it.
        Context.Unmap(_instances, 0);

        // This pipeline state is set once and then shared by every pass below. DrawLayer changes
        // only the render target, viewport and constants, so the passes depend on it being set
        // here first.
        Context.OMSetBlendState(_blend);
        // The rasterizer state is set here only, before any draw.
        Context.RSSetState(_raster);
        // With a triangle strip, vertex IDs 0 to 3 give the corners (-1,-1), (1,-1), (-1,1) and
        // (1,1), which form two triangles covering one quad.
        Context.IASetPrimitiveTopology(PrimitiveTopology.TriangleStrip);
        // The input layout is set once here for every draw in the frame.
        Context.IASetInputLayout(_layout);
        // The stride must equal the Instance size, or each instance after the first would read
        // shifted fields.
        Context.IASetVertexBuffer(0, _instances, (uint)Unsafe.SizeOf<Instance>(), 0);
        // The vertex shader is set once and used for every draw in the frame.
        Context.VSSetShader(_vs);
        // The vertex shader reads ViewSize from the same constant buffer the pixel shaders use.
        Context.VSSetConstantBuffer(0, _constants);
        // This shader stays bound through the cloud, frost and bolt layer passes, which draw
        // through PSMain. DrawInstances replaces it only in the final pass.
        Context.PSSetShader(_ps);
        // The pixel shaders read the same constant buffer as the vertex shader.
        Context.PSSetConstantBuffer(0, _constants);
        // The sampler is set once here for the two layer shaders.
        Context.PSSetSampler(0, _sampler);
        // Each layer's shader reads the layer itself, so a view left over from the previous frame
        // has to be gone before the layer is rebuilt.
        for (uint slot = 0; slot < 3; slot++) Context.PSSetShaderResource(slot, null);

        // Fog and clouds are soft, so they're generated at low resolution and scaled up with bilinear
        // filtering; frost is generated at half resolution. Lightning is crisp, so it's rendered at
        // full size into its own layer and laid over the scene.

        var clouds = scene.Clouds;
        // This is the cloud and fog run, as an offset and length within the uploaded instances.
        var (cloudStart, cloudCount) = scene.CloudInstances.GetOffsetAndLength(count);
        // When there are no cloud quads, the cloud layer is neither created nor redrawn. An
        // existing one is still bound later but not sampled.
        if (cloudCount > 0)
        {
            // Rounding up keeps the layer covering the whole screen. For example, a width of 1921
            // gives (1921 + 3) / 4 = 481 texels, not 480.
            _clouds.Ensure(Device, (width + CloudDownscale - 1) / CloudDownscale, (height + CloudDownscale - 1) / CloudDownscale);
            // Pass 1 renders the cloud quads through PSMain's kind 4 branch into the small target.
            DrawLayer(_clouds, 1, cloudStart, cloudCount, width, height, scene.Flash, in clouds);
        }
        // This is the frost run, resolved the same way as the cloud run.
        var (frostStart, frostCount) = scene.FrostInstances.GetOffsetAndLength(count);
        // When there are no frost quads, the frost layer and its cache fields are left as they
        // are.
        if (frostCount > 0)
        {
            // Ensure reports true only when it has just made a new, blank target, which forces the
            // redraw below.
            bool fresh = _frost.Ensure(Device, (width + FrostDownscale - 1) / FrostDownscale, (height + FrostDownscale - 1) / FrostDownscale);
            // Frost grows and melts slowly, so it's only redrawn when the layer has no picture yet
            // (a resize), when the number of its quads has changed, or once its growth has moved on
            // by a noticeable step.
            float amount = instances[frostStart].Len;
            // A step of more than 0.004 triggers a redraw. For example, growth going from 0.500 to
            // 0.503 keeps the old picture, while 0.505 redraws it. The -1 starting value and a
            // zero quad count make the first frost frame redraw as well.
            if (fresh || frostCount != _frostQuads || Math.Abs(amount - _frostAmount) > 0.004f)
            {
                // Pass 2 renders the frost quads through PSMain's kind 16 branch. Frost also needs
                // the cloud parameters because its pattern scale comes from CloudDark.w.
                DrawLayer(_frost, 2, frostStart, frostCount, width, height, scene.Flash, in clouds);
                // The amount and quad count are recorded only after a redraw, so small changes
                // accumulate until together they pass the threshold.
                _frostAmount = amount;
                // The quad count is remembered so that the next frame can tell whether the number
                // of frost quads changed.
                _frostQuads = frostCount;
            }
        }

        // Lightning layer at full size, rebuilt on every frame that has a strike.
        WriteConstants(width, height, scene.Flash, in clouds, occluders, 0);
        // The layer passes left a smaller viewport behind. The bolt layer and the final frame need
        // the full size again, using the pass 0 constants with occluders that were just written.
        Context.RSSetViewport(new Viewport(width, height));

        // This is the lightning segment run. The segments are drawn only into their layer and
        // skipped in the final pass.
        var (boltStart, boltCount) = scene.BoltInstances.GetOffsetAndLength(count);
        // Without any segments the bolt layer is not touched, so its picture from the last strike
        // remains.
        if (boltCount > 0)
        {
            // The bolt layer must be exactly the frame's size, because kind 6 reads it with Load
            // at each pixel's position instead of sampling it.
            _bolts.Ensure(Device, width, height);
            // No depth buffer is bound, so draw order alone decides what covers what.
            Context.OMSetRenderTargets(_bolts.Target, null);
            // The layer is cleared on each frame with a strike, so segments from an earlier frame
            // never linger in it.
            Context.ClearRenderTargetView(_bolts.Target, new Color4(0, 0, 0, 0));
            // Max blending lets overlapping segments and glows keep their brightest value instead
            // of adding up into a saturated blob.
            Context.OMSetBlendState(_maxBlend);
            // The segments are drawn with PSMain, which is still bound, and its kind 5 branch.
            // Occluders apply here because the constants now carry them.
            Context.DrawInstanced(4, (uint)boltCount, 0, (uint)boltStart);
            // The usual blend state is restored before the final pass.
            Context.OMSetBlendState(_blend);
        }

        // Rebinding the real target also unbinds the bolt layer as a render target, which it must
        // not be while it is read as a shader resource.
        Context.OMSetRenderTargets(target, null);
        // Slot t0 is CloudTex for PSCloudLayer. A view from an earlier frame stays valid, so a
        // layer not redrawn this frame still shows its last picture.
        if (_clouds.View != null) Context.PSSetShaderResource(0, _clouds.View);
        // Slot t1 is BoltTex, which PSMain's kind 6 branch loads.
        if (_bolts.View != null) Context.PSSetShaderResource(1, _bolts.View);
        // Slot t2 is FrostTex. When frost was not redrawn this frame, the picture from its last
        // redraw is what gets laid down.
        if (_frost.View != null) Context.PSSetShaderResource(2, _frost.View);

        // Everything in the picture comes out of one instance buffer, in its draw order. The cloud
        // and frost quads are drawn in their place through their layer shaders, the lightning
        // segments (already in their layer) are skipped, and the rest is drawn as it is.
        int at = 0;
        // Worked example with count 100, clouds at 0..2, bolts at 40..45 and frost at 98..99.
        // Nothing is drawn before the clouds, then the clouds go through the cloud shader and at
        // becomes 2.
        DrawRun(ref at, cloudStart, cloudCount, _cloudLayerPs);
        // Continuing the example: 2..40 go through PSMain, the bolts at 40..45 are skipped because
        // their shader is null, and at becomes 45.
        DrawRun(ref at, boltStart, boltCount, null);
        // Continuing the example: 45..98 go through PSMain, then the frost quad at 98 goes through
        // the frost layer shader, and at becomes 99.
        DrawRun(ref at, frostStart, frostCount, _frostLayerPs);
        // Finishing the example: whatever follows the last run, here 99..100, goes through PSMain.
        DrawInstances(at, count, _ps);
    }

    /// <summary>
    /// Draws the run of instances from <paramref name="at"/> up to <paramref name="start"/> as what
    /// they are, then those from <paramref name="start"/> to its end through
    /// <paramref name="shader"/>, or skips them when there is none. A run with nothing left to draw
    /// doesn't move it.
    /// </summary>
    private void DrawRun(ref int at, int start, int length, ID3D11PixelShader shader)
    {
        // The runs must lie in the buffer in the order the calls come. A run starting before at,
        // or an empty run, is skipped without moving at, so no instance goes through two draw
        // calls.
        if (length == 0 || start < at) return;
        // This draws the instances between the cursor and the run with the main shader. It draws
        // nothing when the run begins right at the cursor.
        DrawInstances(at, start, _ps);
        // A null shader is how the bolt run is left out of the final pass. Its instances are still
        // passed over because at moves past them.
        if (shader != null) DrawInstances(start, start + length, shader);
        // The cursor moves past the run whether or not the run was drawn.
        at = start + length;
    }

    /// <summary>Draws one run of the frame's instances, with the given pixel shader, in the order they're laid out.</summary>
    private void DrawInstances(int start, int end, ID3D11PixelShader shader)
    {
        // An empty or reversed range draws nothing and leaves the bound pixel shader unchanged.
        if (end <= start) return;
        // The shader stays bound after this call, so later layer passes rely on Draw resetting it
        // first.
        Context.PSSetShader(shader);
        // Four vertices per instance, with the start instance offset into the shared buffer, so
        // the per-instance data begins at the run's first Instance.
        Context.DrawInstanced(4, (uint)(end - start), 0, (uint)start);
    }

    /// <summary>Draws one weather layer full screen into its own small render target, at its own size.</summary>
    private void DrawLayer(Layer layer, uint pass, int start, int count, int width, int height, float flash,
        in CloudParams clouds)
    {
        // The layer is generated without occluders; they apply when it's laid over the frame.
        WriteConstants(width, height, flash, in clouds, [], pass);
        // The constants were just written with the full width and height while the viewport below
        // is the layer's size. So the full-screen quad fills the small target, and world stays in
        // full-resolution pixels.
        Context.OMSetRenderTargets(layer.Target, null);
        // The viewport matches the layer's own texel size, such as 480 by 270 for clouds on a 1920
        // by 1080 screen.
        Context.RSSetViewport(new Viewport(layer.Width, layer.Height));
        // The layer is cleared each time it is regenerated, so only this pass's quads end up in
        // it.
        Context.ClearRenderTargetView(layer.Target, new Color4(0, 0, 0, 0));
        // This draws with whatever pixel shader is bound, which in Draw is always PSMain at this
        // point.
        Context.DrawInstanced(4, (uint)count, 0, (uint)start);
    }

    /// <summary>Writes the frame's constants, with its pass flag, render area and occluder rectangles.</summary>
    private unsafe void WriteConstants(int width, int height, float flash, in CloudParams clouds,
        ReadOnlySpan<Vector4> occluders, uint pass)
    {
        // At most 64 rectangles fit the shader's array. With 70 occluders, the first 64 are copied
        // and OccluderCount is 64.
        int capped = Math.Min(occluders.Length, 64);
        // Each WriteConstants call maps with WriteDiscard, so draws already issued keep the
        // constants they were recorded with, even though the buffer is rewritten several times per
        // frame.
        var constants = Context.Map(_constants, MapMode.WriteDiscard);
        // The struct is written at offset 0 with Pad left at zero. Its field order must mirror the
        // cbuffer's ViewSize, Flash, OccluderCount, cloud vectors, LayerPass and FramePad.
        Unsafe.Write((void*)constants.DataPointer, new FrameConstants
        {
            ViewSize = new Vector2(width, height),
            Flash = flash,
            OccluderCount = (uint)capped,
            Clouds = clouds,
            LayerPass = pass,
        });
        // The occluders are placed right after FrameConstants, which must therefore end exactly
        // where Occluders begins in the cbuffer. Slots past capped keep stale contents, but the
        // shader reads only OccluderCount of them.
        occluders.Slice(0, capped).CopyTo(new Span<Vector4>((void*)(constants.DataPointer + Unsafe.SizeOf<FrameConstants>()), capped));
        // The buffer must be unmapped before the next draw reads it.
        Context.Unmap(_constants, 0);
    }

    /// <summary>
    /// Dispose releases everything this renderer created, roughly in reverse order of creation,
    /// with the context and device last.
    /// </summary>
    public void Dispose()
    {
        // ClearState unbinds every shader, buffer, view and state from the pipeline before they
        // are released.
        Context.ClearState();
        // Flush submits any commands still queued on the context before their resources are
        // released.
        Context.Flush();
        // The layers release their own texture, target and view. A layer never created has nothing
        // to release.
        _clouds.Dispose();
        _bolts.Dispose();
        _frost.Dispose();
        _sampler.Dispose();
        _maxBlend.Dispose();
        _raster.Dispose();
        _blend.Dispose();
        _constants.Dispose();
        _instances.Dispose();
        _layout.Dispose();
        _frostLayerPs.Dispose();
        _cloudLayerPs.Dispose();
        _ps.Dispose();
        _vs.Dispose();
        Context.Dispose();
        Device.Dispose();
    }

    /// <summary>A small render target that one weather layer is drawn into full screen, and the shader view used to composite it onto the frame.</summary>
    private sealed class Layer : IDisposable
    {
        /// <summary>
        /// The backing texture, which is both drawn into and sampled. It is null until the first
        /// Ensure.
        /// </summary>
        public ID3D11Texture2D Texture;
        /// <summary>
        /// The render target view that layer passes draw into.
        /// </summary>
        public ID3D11RenderTargetView Target;
        /// <summary>
        /// The shader resource view bound to t0, t1 or t2 for the final pass.
        /// </summary>
        public ID3D11ShaderResourceView View;
        /// <summary>
        /// The size the texture was created at, which Ensure compares against and DrawLayer uses
        /// for its viewport.
        /// </summary>
        public int Width, Height;

        /// <summary>Makes sure the target is exactly the size given, replacing it if it isn't (the window was resized). Returns whether it was replaced.</summary>
        public bool Ensure(ID3D11Device device, int width, int height)
        {
            // When a texture of the requested size already exists, nothing is recreated and false
            // is returned, so the caller knows the old picture is still there.
            if (Texture != null && width == Width && height == Height) return false;
            // The old views and texture are released first, which also covers the first call, when
            // all three are null.
            Dispose();
            // There is one mip level and no multisampling, and the texture is bound both as a
            // render target and as a shader resource so it can be drawn into and sampled.
            Texture = device.CreateTexture2D(new Texture2DDescription
            {
                Width = (uint)width, Height = (uint)height,
                MipLevels = 1, ArraySize = 1,
                Format = Format.B8G8R8A8_UNorm,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Default,
                BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource,
            });
            // The render target view is what layer passes and the bolt draw write through.
            Target = device.CreateRenderTargetView(Texture);
            // The shader resource view is what Draw binds for the final pass.
            View = device.CreateShaderResourceView(Texture);
            // The size is recorded only after creation succeeds, so a failed creation leaves
            // Texture null and forces another attempt on the next call.
            Width = width;
            Height = height;
            // Returning true tells Draw's frost cache that the new texture is blank.
            return true;
        }

        /// <summary>
        /// Releasing the views before the texture they were made from mirrors the order they were
        /// created in.
        /// </summary>
        public void Dispose()
        {
            // Null-conditional calls make Dispose harmless on a layer that was never created or is
            // already disposed.
            View?.Dispose();
            Target?.Dispose();
            Texture?.Dispose();
            // The fields are reset to null so that Ensure sees an empty layer and rebuilds it.
            View = null;
            Target = null;
            Texture = null;
        }
    }

    /// <summary>Padded to 16-byte multiples, as Direct3D constant buffers require. The occluder rectangles follow this struct; <see cref="WriteConstants"/> copies its array behind it.</summary>
    private struct FrameConstants
    {
        /// <summary>
        /// Together with Flash and OccluderCount, ViewSize fills the first 16-byte row of the
        /// cbuffer.
        /// </summary>
        public Vector2 ViewSize;
        /// <summary>
        /// Flash brightens the instances in PSMain and lights the clouds around the strike.
        /// </summary>
        public float Flash;
        /// <summary>
        /// This count is the number of rectangles actually copied, so it never exceeds 64.
        /// </summary>
        public uint OccluderCount;
        /// <summary>
        /// The cloud parameters must take exactly the three float4 rows CloudLight, CloudDark and
        /// CloudMotion, or every field after them is misaligned.
        /// </summary>
        public CloudParams Clouds;
        /// <summary>
        /// The pass number is 0 for the scene, 1 for clouds and fog, and 2 for frost, as passed by
        /// Draw and DrawLayer.
        /// </summary>
        public uint LayerPass;
        /// <summary>
        /// Pad fills out LayerPass's row to 16 bytes, matching FramePad, so the occluder array that
        /// follows starts on a row boundary.
        /// </summary>
        public Vector3 Pad;
    }
}
