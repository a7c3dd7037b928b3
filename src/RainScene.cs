/*
 * Advances a multi-part weather simulation frame by frame in physical pixels and packs each frame
 * into one flat instance array for a GPU backend. Update takes elapsed time, settings and screen
 * geometry. It derives the weather mix and rain preset, eases intensity, wind, sky, clouds and fog
 * toward targets, and drives the helper systems. It then moves drops, droplets, rings, mist and
 * lightning. Build, called after Update, writes instances in draw order and records the cloud,
 * bolt and frost ranges. Rain drops and eave drips share one splash path, and all randomness comes
 * from a single xorshift state.
 */
using System.Numerics;

namespace DesktopRain;

/// <summary>Simulation state in physical pixels, plus the description of one frame's drawing for the GPU backend to turn into quads.</summary>
internal sealed class RainScene
{
    /// <summary>
    /// Pool sizes: Update clamps the drop target to MaxDrops, and Splash checks the droplet, ring
    /// and mist caps before adding, so those pools stop growing rather than overflow.
    /// </summary>
    public const int MaxDrops = 9000;
    public const int MaxDroplets = 7000;
    public const int MaxRings = 2500;
    public const int MaxMist = 300;
    /// <summary>
    /// Build stops adding cloud-band quads at this many across monitors; fog banks added after them
    /// are not counted against it.
    /// </summary>
    public const int MaxClouds = 16;
    /// <summary>
    /// AddChannel stops walking once the bolt holds this many segments, so a heavily branched bolt
    /// can end short of its target.
    /// </summary>
    public const int MaxBoltSegments = 600;

    private const int MaxEaveInstances = 2500;

    /// <summary>Room in the instance buffer for everything one frame draws.</summary>
    public const int MaxInstances = 54254;

    /// <summary>
    /// Floor on the streak exposure time in seconds; each streak's on-screen length is its speed
    /// times the current exposure.
    /// </summary>
    private const float BaseExposure = 0.02631579f;
    /// <summary>
    /// Screen pixels per metre for a drop at depth 1 and display scale 1; Spawn divides this by
    /// depth.
    /// </summary>
    private const float PixelsPerMetre = 450f;
    /// <summary>
    /// Cloud drift is counted in cells of this many pixels, and the cloud pass receives the cell
    /// size scaled by display scale.
    /// </summary>
    private const float CloudCell = 380f;
    /// <summary>
    /// Fraction of a monitor's height, from its top, covered by the cloud band; Strike also places
    /// bolt origins inside this band.
    /// </summary>
    private const float CloudBand = 0.36f;

    private readonly Drop[] _drops = new Drop[MaxDrops];
    private readonly Droplet[] _droplets = new Droplet[MaxDroplets];
    private readonly Ring[] _rings = new Ring[MaxRings];
    private readonly Mist[] _mist = new Mist[MaxMist];
    private readonly Instance[] _instances = new Instance[MaxInstances];
    private readonly SnowFall _snow = new();
    private readonly HailFall _hail = new();
    private readonly LeafFall _leaves = new();
    private readonly NightSky _night = new();
    private readonly GroundWater _ground = new();
    private readonly Eaves _eaves = new();
    private readonly GlassLayer _glass = new();

    /// <summary>
    /// Each count marks the live prefix of its array. Removal swaps the last live entry into the
    /// hole, so order is not kept and entries past the count are stale.
    /// </summary>
    private int _dropCount, _dropletCount, _ringCount, _mistCount, _instanceCount;
    /// <summary>
    /// Running scene time in seconds; it drives the gust, band and variation noise and the
    /// after-shower timing.
    /// </summary>
    private float _time;
    /// <summary>
    /// Xorshift state; the constructor leaves it at the default for seed 0, since a zero state
    /// would stay zero forever.
    /// </summary>
    private uint _rng = 0x2545F491;

    /// <summary>
    /// Rises from 0 to 1 over 4 s while active and falls back over 2.5 s once inactive.
    /// </summary>
    private float _ramp;              // 0 off … 1 full rain
    private float _wind;
    /// <summary>
    /// Accumulated sideways drift of the density bands that Spawn samples, so bands slide with the
    /// wind.
    /// </summary>
    private float _bandOffset;
    private float _variation = 1f;    // natural-variation factor for the current tuning
    private float _exposure = BaseExposure;

    private Preset _preset;
    private Mix _mix;
    /// <summary>
    /// Last geometry seen by Update, read by the eaves landing callback; while it is null, drips
    /// land without a splash.
    /// </summary>
    private ScreenGeometry? _geometry;

    // Lightning.
    private float _nextStrike = 6f;
    /// <summary>
    /// Negative means no strike is in progress; Strike sets it to 0 and UpdateLightning ages it.
    /// </summary>
    private float _strikeAge = -1f;
    private float _strikeX;
    /// <summary>
    /// Return-stroke times, measured from the strike's start, and their amplitudes; only the first
    /// _pulses entries (1 to 4) are valid.
    /// </summary>
    private readonly float[] _pulseAt = new float[4];
    private readonly float[] _pulseAmp = new float[4];
    private int _pulses;
    private readonly BoltSegment[] _bolt = new BoltSegment[MaxBoltSegments];
    private int _boltCount;
    /// <summary>
    /// True for a mostly horizontal cloud-to-cloud bolt, false for a bolt that reaches toward the
    /// floor.
    /// </summary>
    private bool _cloudBolt;
    /// <summary>
    /// Delay before the first return stroke: 0 for cloud bolts, equal to the reveal time for ground
    /// bolts.
    /// </summary>
    private float _leader;

    // Sky and weather.
    private float _daylight = 1f;
    /// <summary>
    /// Eased cloud look plus the drift (in cells) and time that animate the cloud pass.
    /// </summary>
    private float _cloudShade, _cloudCover, _cloudOpacity, _cloudDrift, _cloudTime;
    /// <summary>
    /// Seconds a bolt takes to reveal fully along its length.
    /// </summary>
    private float _revealTime;
    /// <summary>
    /// Time rain was last above 0.1; starting far in the past keeps an after-shower rainbow from
    /// firing at start-up.
    /// </summary>
    private float _lastRain = -1000f;
    private float _fog;                       // 0…1 horizontal fog-bank strength
    private float _golden;                    // 0…1 low-sun golden hour, dawn or dusk
    /// <summary>
    /// Negative means no rainbow is showing.
    /// </summary>
    private float _rainbowAge = -1f;
    private float _rainbowLife;
    /// <summary>
    /// Countdown to the next chance of a rainbow inside light rain.
    /// </summary>
    private float _nextRainbowChance = 90f;
    /// <summary>
    /// Allows one after-shower rainbow per shower; cleared once rain climbs back above 0.2.
    /// </summary>
    private bool _rainbowThisShower;
    /// <summary>
    /// Packed as centre x, centre y, radius and base y; see StartRainbow.
    /// </summary>
    private Vector4 _rainbow;                 // position and size of the current rainbow

    /// <summary>
    /// Brightness of the sky flash, 0 to 1, summed from the strike's pulses and capped.
    /// </summary>
    public float Flash { get; private set; }
    public float SoundLevel { get; private set; }
    public float HailLevel { get; private set; }

    /// <summary>0 light, 1 heavy stones — what the hail audio runs on.</summary>
    public float HailSoundSize { get; private set; }
    /// <summary>
    /// 0 to 1, from the wind's strength or, in snow, a floor that grows with the snowfall's
    /// loudness.
    /// </summary>
    public float WindStrength { get; private set; }

    /// <summary>What the cloud pass draws with this frame.</summary>
    public CloudParams Clouds { get; private set; }

    // Instance ranges by pass, in draw order. Valid until the next Build.
    public Range CloudInstances { get; private set; }

    public Range BoltInstances { get; private set; }
    public Range FrostInstances { get; private set; }
    /// <summary>
    /// Covers only the prefix Build filled; the next Build overwrites the same array.
    /// </summary>
    public ReadOnlySpan<Instance> Instances => _instances.AsSpan(0, _instanceCount);

    /// <summary>
    /// True only once intensity has ramped to zero and every pool, helper system, flash, rainbow
    /// and fog has emptied, which lets a caller stop updating.
    /// </summary>
    public bool IsIdle => _ramp <= 0f && _dropCount == 0 && _dropletCount == 0 && _ringCount == 0 && _mistCount == 0
        && Flash <= 0f && _snow.IsEmpty && _hail.IsEmpty && _leaves.IsEmpty && _ground.IsEmpty && _eaves.IsEmpty
        && _glass.IsEmpty && _rainbowAge < 0f && _fog <= 0f && _night.IsEmpty;

    /// <summary>Reported each frame a thunderclap is due: seconds until the sound, distance 0 (near) to 1 (far), and the strike's screen x as -1…1 for the sound's placement.</summary>
    public event Action<float, float, float>? Thunder;

    /// <param name="seed">0 keeps the default seed; any other value seeds the generator.</param>
    public RainScene(uint seed = 0)
    {
        // Zero keeps the default state, as xorshift cannot leave a zero state.
        if (seed != 0) _rng = seed;
        // Each drip the eaves report becomes a synthetic drop and splashes with the last preset,
        // as a puddle splash when that bucket's water is above 0.4.
        _eaves.Landed = (x, y, size) =>
        {
            if (_geometry is { } g)
            {
                var drop = DripDrop(size, g);
                Splash(x, y, in drop, _preset, g, _ground.WaterAt(g.BucketOf(x)) > 0.4f);
            }
        };
    }

    /// <summary>
    /// Empties every population and ends any strike, rainbow and fog at once. Time, the random
    /// state, wind, cloud look, daylight and the strike countdown keep their values and ease on
    /// from there.
    /// </summary>
    public void Clear()
    {
        _dropCount = _dropletCount = _ringCount = _mistCount = _instanceCount = 0;
        _ramp = _fog = 0f;
        _strikeAge = _rainbowAge = -1f;
        _boltCount = 0;
        _snow.Clear();
        _hail.Clear();
        _leaves.Clear();
        _night.Clear();
        _ground.Clear();
        _eaves.Clear();
        _glass.Clear();
        Flash = 0f;
        SoundLevel = HailLevel = 0f;
    }

    /// <summary>Jump straight to full rain.</summary>
    public void SkipRamp() => _ramp = 1f;

    // The intensity scale: rate, the drop-size distribution (floor, mean and cap), and how much spray and cloud darkening the level brings.
    private readonly record struct Preset(float Density, float DMin, float DMean, float DMax,
        float Sound, float Mist, float CloudShade, float CloudCover, float CloudOpacity);

    /// <summary>
    /// Density is drops per logical megapixel at full density. For example, Moderate at 480 on a
    /// 1920×1080 screen at scale 1 (2.07 MP) targets about 995 drops. The default arm covers
    /// Thunderstorm and any other value.
    /// </summary>
    private static Preset PresetFor(Intensity intensity) => intensity switch
    {
        Intensity.Drizzle => new(1300, 0.15f, 0.12f, 0.6f, 0.18f, 0.00f, 0.10f, 0.42f, 0.45f),
        Intensity.Light => new(260, 0.40f, 0.45f, 3.0f, 0.35f, 0.05f, 0.30f, 0.50f, 0.52f),
        Intensity.Moderate => new(480, 0.50f, 0.65f, 4.0f, 0.55f, 0.25f, 0.50f, 0.58f, 0.60f),
        Intensity.Heavy => new(850, 0.60f, 0.90f, 5.0f, 0.80f, 0.60f, 0.72f, 0.66f, 0.68f),
        _ => new(1200, 0.70f, 1.10f, 5.5f, 1.00f, 1.00f, 1.00f, 0.74f, 0.75f),
    };

    /// <summary>How the active weather is made up: rain's intensity and share, the snow and hail parts with their shares, and the flags that steer the rest.</summary>
    private readonly record struct Mix(Intensity Rain, float RainShare,
        SnowIntensity Snow, FlakeSize Flakes, float SnowShare,
        HailIntensity Hail, HailSize Stones, bool Pellets, float HailShare,
        bool Freezing, bool Stormy, bool Blizzard);

    /// <summary>
    /// Hail brings a moderate rain share of 0.3, and sleet mixes rain, snow and pellet-size hail
    /// unless it is freezing rain. Stormy is set only for thunderstorm rain and severe hail. Any
    /// other weather, Clear among them, gives zero shares everywhere.
    /// </summary>
    private static Mix MixFor(Settings s) => s.Weather switch
    {
        Weather.Rain => new(s.Intensity, 1, SnowIntensity.Flurries, FlakeSize.Fine, 0, HailIntensity.Light, HailSize.Pea, false, 0, false, s.Intensity == Intensity.Thunderstorm, false),
        Weather.Snow => new(Intensity.Light, 0, s.SnowIntensity, s.FlakeSize, 1, HailIntensity.Light, HailSize.Pea, false, 0, false, false, s.SnowIntensity == SnowIntensity.Blizzard),
        Weather.Hail => new(Intensity.Moderate, 0.3f, SnowIntensity.Flurries, FlakeSize.Fine, 0, s.HailIntensity, s.HailSize, false, 1, false, s.HailIntensity == HailIntensity.Severe, false),
        Weather.Sleet => s.SleetIntensity switch
        {
            SleetIntensity.FreezingRain => new(Intensity.Moderate, 1, SnowIntensity.Flurries, FlakeSize.Fine, 0, HailIntensity.Light, HailSize.Pea, false, 0, true, false, false),
            SleetIntensity.Light => new(Intensity.Light, 0.7f, SnowIntensity.Light, FlakeSize.Mixed, 0.35f, HailIntensity.Light, HailSize.Pea, true, 1, false, false, false),
            SleetIntensity.Heavy => new(Intensity.Heavy, 0.6f, SnowIntensity.Heavy, FlakeSize.Mixed, 0.35f, HailIntensity.Severe, HailSize.Pea, true, 1, false, false, false),
            _ => new(Intensity.Moderate, 0.6f, SnowIntensity.Moderate, FlakeSize.Mixed, 0.35f, HailIntensity.Moderate, HailSize.Pea, true, 1, false, false, false),
        },
        _ => new(Intensity.Light, 0, SnowIntensity.Flurries, FlakeSize.Fine, 0, HailIntensity.Light, HailSize.Pea, false, 0, false, false, false),
    };

    /// <summary>Mean wind and gust strength for a wind setting.</summary>
    private static (float Mean, float Gust) WindFor(WindSetting wind) => wind switch
    {
        WindSetting.BreezeLeft => (-2.5f, 1.3f),
        WindSetting.BreezeRight => (2.5f, 1.3f),
        WindSetting.GustyLeft => (-6.5f, 3.5f),
        WindSetting.GustyRight => (6.5f, 3.5f),
        _ => (0f, 0.5f),
    };

    /// <summary>
    /// Order matters here. Mix and preset come first because everything reads them. UpdateSky runs
    /// before UpdateClouds, which colours by daylight and golden hour. Spawning precedes
    /// UpdateDrops so new drops move in the same frame, and lightning runs last so Flash reflects
    /// this frame.
    /// </summary>
    public void Update(float dt, Settings s, ScreenGeometry g, bool active)
    {
        _geometry = g;
        _time += dt;
        // A floor on the streak exposure, stretched for long frames.
        _exposure = MathF.Max(BaseExposure, dt * 1.05f);
        var mix = _mix = MixFor(s);
        var preset = _preset = PresetFor(mix.Rain);
        // Linear ramp: 4 s from 0 to 1 while active, 2.5 s from 1 to 0 after.
        _ramp = Math.Clamp(_ramp + (active ? dt / 4f : -dt / 2.5f), 0f, 1f);

        // A slow 41-second swell plus a quicker 8.7-second flutter; since Noise stays in -1 to 1,
        // the sum swings about 0.63 to 1.37.
        _variation = s.NaturalVariation
            ? Math.Clamp(1f + 0.25f * Noise(_time / 41f, 11) + 0.12f * Noise(_time / 8.7f, 23), 0.45f, 1.4f)
            : 1f;

        float meanWind, gustScale;
        // Custom wind scales its own gusts; a custom wind of 4 gives a gust scale of 1.8.
        if (s.CustomWind is float customWind)
        {
            meanWind = customWind;
            gustScale = 0.4f + 0.35f * MathF.Abs(customWind);
        }
        else (meanWind, gustScale) = WindFor(s.Wind);
        // A blizzard blows harder and gustier.
        if (mix.Blizzard)
        {
            // Keeps the wind's sign (calm counts as rightward) and raises its size to at least 6
            // and at least 1.5 times itself: calm gives 6, -2.5 gives -6, and -6.5 gives -9.75.
            meanWind = (meanWind < 0f ? -1f : 1f) * MathF.Max(6f, MathF.Abs(meanWind) * 1.5f);
            gustScale = MathF.Max(gustScale, 3.5f) * 1.4f;
        }
        // Mean wind plus two layers of gusting noise.
        _wind = meanWind + gustScale * (0.65f * Noise(_time * 0.21f, 3) + 0.35f * Noise(_time * 0.83f, 7));
        // Rain bands drift with the wind.
        _bandOffset += _wind * 35f * g.Scale * dt;

        // Overall fall density: natural variation times ramp times the user's density scale.
        float density = _variation * _ramp * s.DensityScale;
        float rainNow = mix.RainShare * _variation * _ramp;
        if (rainNow > 0.1f) _lastRain = _time;
        // Snow's loudness is scaled by its share, variation and ramp, and is zero when the mix has
        // no snow.
        float snowNow = mix.SnowShare > 0f ? SnowLoudness(mix.Snow) * _variation * _ramp * mix.SnowShare : 0f;
        SoundLevel = Math.Clamp(preset.Sound * rainNow, 0f, 1f);
        // Pellets, as in sleet, sound half as loud as true hail.
        HailLevel = Math.Clamp(HailLoudness(mix.Hail) * _variation * _ramp * mix.HailShare * (mix.Pellets ? 0.5f : 1f), 0f, 1f);
        // Half the stone-size ordinal, so ordinal 2 gives 1; pellets give 0.
        HailSoundSize = mix.Pellets ? 0f : (int)mix.Stones / 2f;
        // Takes the larger of the wind over 10 and a snow floor of 0.2 plus 0.6 times the snow
        // loudness. For example, wind 4 in a heavy snow at full ramp gives max(0.4, 0.65) = 0.65.
        WindStrength = Math.Clamp(MathF.Max(MathF.Abs(_wind) / 10f, snowNow > 0f ? 0.2f + 0.6f * snowNow : 0f), 0f, 1f);

        UpdateSky(dt, s, rainNow, active, g);
        UpdateClouds(dt, CloudLookFor(s, mix, preset), g);

        // Only clear weather gives this a value: 1 for a clear sky, 0.85 partly cloudy, else 0. It
        // is scaled by ramp and handed to the night sky.
        float fogTarget = s.Weather == Weather.Clear
            ? (s.SkyCover == SkyCover.Clear ? 1f : s.SkyCover == SkyCover.PartlyCloudy ? 0.85f : 0f) : 0f;
        // Night factor is full at daylight 0.15 or below and zero at 0.6 and above; an unset
        // latitude does not match the negative pattern.
        _night.Update(dt, 1f - SmoothStep(0.15f, 0.6f, _daylight), fogTarget * _ramp, s.SyncLatitude is < 0, g);
        float fogDepth = active ? s.Fog switch { FogLevel.Mist => 0.32f, FogLevel.Fog => 0.50f, FogLevel.Dense => 0.72f, _ => 0f } : 0f;
        // Fog eases toward its depth with a 4 s time constant and snaps to zero near the bottom,
        // since the easing alone never reaches zero and IsIdle needs it to.
        _fog += (fogDepth - _fog) * MathF.Min(1f, dt / 4f);
        if (_fog < 0.003f && fogDepth == 0f) _fog = 0f;

        bool snowing = s.Weather == Weather.Snow;
        // Pile-up snow gets zero gravity while active. Otherwise flakes fall at 1.2 if rain is in
        // the mix, or 0.5 alone, times display scale.
        float snowGravity = snowing && active && s.PileUp ? 0f : (mix.RainShare > 0f ? 1.2f : 0.5f) * g.Scale;
        _snow.Update(dt, _time, _wind, mix.SnowShare * density, snowGravity, mix.Snow, mix.Flakes, s.SplashOnWindows, s.PileUp && snowing, g);
        // Hail is told to stop when the mix has no hail or the scene is inactive.
        _hail.Update(dt, _wind, mix.HailShare * density, mix.HailShare <= 0f || !active, mix.Hail, mix.Stones, mix.Pellets, s.SplashOnWindows, s.PileUp && s.Weather == Weather.Hail, g);
        bool windy = active && s.Leaves != LeafAmount.Off;
        // Leaf rate grows with wind from 0.6 and is capped at 1.5; wind 5 gives 0.6 + 0.6 = 1.2,
        // times ramp.
        float leafRate = windy ? _ramp * Math.Clamp(0.6f + 0.12f * MathF.Abs(_wind), 0.6f, 1.5f) : 0f;
        _leaves.Update(dt, _wind, leafRate, !windy, s.Leaves, s.SplashOnWindows, g);

        // While raining this is the rain level; afterwards it falls linearly from 0.4 to 0 over 30
        // s, so 15 s after the rain it is 0.2.
        float surfaceFeed = rainNow > 0.05f ? rainNow : 0.4f * MathF.Max(0f, 1f - (_time - _lastRain) / 30f);
        // Freezing rain freezes fully, piling snow partly; nothing freezes while inactive.
        float freezeFeed = !active ? 0f : mix.Freezing ? 1f : snowing && s.PileUp ? 0.4f * _variation * _ramp : 0f;
        _ground.Update(dt, rainNow < 0.05f, !mix.Freezing, g);
        _eaves.Update(dt, mix.Freezing ? 0f : surfaceFeed, freezeFeed, s.Drips, g);
        // Glass wash scales with rain, with the preset's sound level (floored at 0.25) and with
        // the density setting.
        float wash = s.GlassEffects ? rainNow * MathF.Max(0.25f, preset.Sound) * s.DensityScale : 0f;
        float frost = s.GlassEffects && active ? FrostFor(s, mix) : 0f;
        _glass.Update(dt, _time, wash, frost, g);

        // Counts logical megapixels so higher display scale does not multiply drops: a 3840×2160
        // monitor at scale 2 counts 8.29 / 4 = 2.07.
        float megapixels = g.MonitorMegapixels / (g.Scale * g.Scale);
        int target = (int)MathF.Min(MaxDrops, preset.Density * megapixels * density * mix.RainShare);

        // Spawn gradually while below target; the surplus retires as drops leave.
        int deficit = target - _dropCount;
        // A pool below target grows by at most target·dt·1.5 + 1 per frame. With a target of 1000
        // at 60 fps that is 26 a frame, filling in about 0.65 s. First drops are jittered over 35%
        // of the screen height above the top so they arrive spread out.
        if (deficit > 0)
        {
            int k = Math.Min(deficit, (int)(target * dt * 1.5f) + 1);
            for (int i = 0; i < k; i++) Spawn(ref _drops[_dropCount++], g, preset, s.NaturalVariation, 0.35f * g.Height);
        }

        UpdateDrops(dt, s, mix, g, preset, target);
        UpdateDroplets(dt);
        UpdateRings(dt);
        UpdateMist(dt);
        UpdateLightning(dt, s, mix, g, active);
    }

    /// <summary>How far the window frost should take hold: snow frosts fully (flurries less), freezing rain half as much, anything else not at all.</summary>
    private static float FrostFor(Settings s, in Mix mix) => s.Weather switch
    {
        Weather.Snow => s.SnowIntensity == SnowIntensity.Flurries ? 0.6f : 1f,
        Weather.Sleet => mix.Freezing ? 0.5f : 0f,
        _ => 0f,
    };

    /// <summary>
    /// For each drop: relax its sideways speed toward the wind, move it, sway small drops, and test
    /// once for landing. Landing splashes it and feeds ground water. Once it is off an edge or its
    /// whole streak has passed the landing point, the drop is recycled in place or retired.
    /// </summary>
    private void UpdateDrops(float dt, Settings s, in Mix mix, ScreenGeometry g, Preset preset, int target)
    {
        float offscreen = 0.05f * g.Width;
        for (int i = 0; i < _dropCount; i++)
        {
            ref var d = ref _drops[i];
            // Exponential relaxation with Response as the time constant. A 1 mm drop has a 0.18 s
            // constant and lags gusts; dt above Response snaps it straight to the wind.
            d.Vx += (_wind * d.K - d.Vx) * MathF.Min(1f, dt / d.Response);
            float prevY = d.Y;
            d.X += d.Vx * dt;
            d.Y += d.Vy * dt;
            // Drops under 0.8 mm sway sideways, more as they get smaller and nearer.
            if (d.D < 0.8f) d.X += MathF.Cos(_time * 2.3f + d.Phase) * (0.8f - d.D) * 0.6f * d.K * dt;

            // A NaN LandY means not yet landed. Landing is tested only once; the drop keeps
            // falling afterwards so its streak tail can pass the point.
            if (float.IsNaN(d.LandY))
            {
                int bucket = g.BucketOf(d.X);
                float floor = g.Floor[bucket];
                bool onLedge = false, onUmbrella = false;
                if (d.HitsLedges && s.SplashOnWindows)
                {
                    float ledge = g.Ledge[bucket];
                    // A ledge catches the drop only if the drop was above it last frame, so drops
                    // already below a ledge are not pulled back up onto it.
                    if (ledge < floor && prevY < ledge) { floor = ledge; onLedge = true; }
                }
                if (d.HitsLedges && g.UmbrellaTop(d.X, out float canopy) && canopy < floor && prevY < canopy)
                { floor = canopy; onUmbrella = true; }
                if (d.Y >= floor)
                {
                    d.LandY = floor;
                    bool onSurface = !onLedge && !onUmbrella;
                    // The splash x is traced back along the velocity to where the drop crossed the
                    // surface: the overshoot (Y − floor) divided by Vy, times Vx.
                    Splash(d.X - d.Vx * (d.Y - floor) / d.Vy, floor, in d, in preset, g, onSurface && _ground.WaterAt(bucket) > 0.4f);
                    // Umbrella hits splash but add nothing to the ground water.
                    if (!onUmbrella)
                        _ground.Landed(bucket, onLedge, MathF.Min(1.8f, d.D / 2f), mix.Freezing, s.Puddles, g);
                }
            }

            // Off an edge means past a 5% margin and still moving outward, so a drop blown back in
            // is kept.
            bool offEdge = (d.X < -offscreen && d.Vx <= 0f) || (d.X > g.Width + offscreen && d.Vx >= 0f);
            if (!offEdge && !float.IsNaN(d.LandY))
            {
                // Hidden once the rest of its streak has gone past the landing point.
                float speed = MathF.Sqrt(d.Vx * d.Vx + d.Vy * d.Vy);
                // Vy·exposure is the vertical extent of the streak, so this tests whether its top
                // end has passed the landing line. Vy stays positive from Spawn, so speed is never
                // zero.
                offEdge = d.Y - speed * _exposure * (d.Vy / speed) >= d.LandY;
            }
            if (!offEdge) continue;

            // Keep the pool at target: recycle the spare in place, retire the surplus.
            if (_dropCount > target) { _drops[i] = _drops[--_dropCount]; i--; }
            else Spawn(ref d, g, preset, s.NaturalVariation, 24f * g.Scale);
        }
    }

    /// <summary>
    /// Depth runs 0.75 to 10 and is skewed toward near: a uniform 0.5 gives 0.5^1.35 ≈ 0.39, so
    /// depth ≈ 4.4.
    /// </summary>
    private void Spawn(ref Drop d, ScreenGeometry g, Preset preset, bool bands, float jitter)
    {
        // Each drop sits at a random distance; nearer ones move faster on screen.
        float depth = 0.75f + 9.25f * MathF.Pow(Rand(), 1.35f);
        // Drop diameter: exponential above the preset's floor, capped at its largest.
        float Dmm = MathF.Min(preset.DMax, preset.DMin - preset.DMean * MathF.Log(1f - 0.999f * Rand()));
        // Terminal fall speed in metres per second from the diameter.
        float vt = Math.Max(0.7f, 9.65f - 10.3f * MathF.Exp(-0.6f * Dmm));
        // K turns metres per second into pixels per second at this distance: 450 px per metre at
        // depth 1, scaled by the display scale and divided by distance.
        d.K = PixelsPerMetre * g.Scale / depth;
        d.D = Dmm;
        // Fall speed in px/s with ±5% spread. At depth 4.4 and scale 1, K ≈ 102, so 3.8 m/s is
        // about 390 px/s.
        d.Vy = vt * d.K * (0.95f + 0.1f * Rand());
        d.Vx = _wind * d.K;
        d.Response = 0.06f + 0.12f * Dmm;           // how fast small drops track the wind
        // Only drops nearer than depth 4.5 can land on ledges or the umbrella; farther ones fall
        // past to the floor.
        d.HitsLedges = depth < 4.5f;
        d.LandY = float.NaN;
        d.Phase = Rand() * 6.2832f;

        // Streak width and alpha fall off with distance; the nearest drops get wider and fainter.
        float width = (0.50f + 0.70f * Dmm) * g.Scale / MathF.Pow(depth, 0.75f);
        float alpha = 0.42f * (0.7f + 0.3f * MathF.Min(1, Dmm / 2)) * MathF.Exp(-(depth - 1f) / 14f) * (0.7f + 0.6f * Rand());
        // Drops nearer than depth 1.4 grow wider and fainter. At depth 1 that adds 2 px of width
        // at scale 1 and divides alpha by 2.2.
        if (depth < 1.4f)
        {
            float tiny = 1.4f - depth;
            width += tiny * 5f * g.Scale;
            alpha /= 1f + tiny * 3f;
        }
        d.Width = width;
        d.Alpha = alpha;

        // Up to four tries for an allowed x that passes the band test, whose acceptance runs from
        // 0.1 to 1 along the band noise. When all four fail, the last x is used anyway.
        float x = 0;
        for (int attempt = 0; attempt < 4; attempt++)
        {
            x = (Rand() * 1.1f - 0.05f) * g.Width;
            if (g.SpawnAllowed(x) && (!bands || Rand() < 0.55f + 0.45f * Noise((x - _bandOffset) / (1300f * g.Scale), 5))) break;
        }
        int b = g.BucketOf(x);
        // The drop starts a full streak length above the bucket's ceiling, plus jitter, so its
        // streak enters from out of view.
        float fallLen = MathF.Sqrt(d.Vx * d.Vx + d.Vy * d.Vy) * _exposure;
        float mid = 0.5f * (g.Ceil[b] + g.Floor[b]);
        d.Y = g.Ceil[b] - fallLen - jitter * Rand();
        // Shifts x upwind along the slanted path so the drop crosses the chosen x halfway between
        // ceiling and floor.
        d.X = x - d.Vx / d.Vy * (mid - d.Y);
    }

    /// <summary>A guttering drip as a drop object, so it splashes by the same path as rain.</summary>
    private static Drop DripDrop(float size, ScreenGeometry g) => new()
    {
        D = 2.5f * size,
        K = PixelsPerMetre * g.Scale / 1.3f,
        Width = 1.6f * g.Scale,
        Alpha = 0.35f,
    };

    /// <summary>
    /// Size is half the diameter, capped at 1.8. Drops farther than depth about 6.4 (K under 70 per
    /// unit scale) throw at most one droplet. Otherwise count is size·3.5·rand rounded, so a size-1
    /// drop throws 0 to 3. Puddles cut that to 40%.
    /// </summary>
    private void Splash(float x, float y, in Drop d, in Preset preset, ScreenGeometry g, bool puddle)
    {
        // Bigger drops throw more droplets and leave a ring; far-off ones throw at most one.
        float size = MathF.Min(1.8f, d.D / 2f);
        bool fine = d.K < 70f * g.Scale;
        int count = (int)(size * 3.5f * Rand() * (puddle ? 0.4f : 1f) + 0.5f);
        if (fine) count = Math.Min(count, 1);

        for (int i = 0; i < count && _dropletCount < MaxDroplets; i++)
        {
            ref var dr = ref _droplets[_dropletCount++];
            // Throw speeds are in m/s, grow with the square root of size, and are turned into px/s
            // by the drop's K.
            float vy0 = (0.4f + 1.1f * Rand() * Rand()) * MathF.Sqrt(size);
            float vx0 = (Rand() - 0.5f) * 2.2f * MathF.Sqrt(size);
            dr.X = x; dr.Y = y - 1f;
            dr.Vx = vx0 * d.K + d.Vx * 0.12f;                    // throws carry a little of the drop's sideways motion
            dr.Vy = -vy0 * d.K;
            // Earth gravity in px/s² at the drop's depth.
            dr.G = 9.81f * d.K;
            dr.K = d.K;
            // A droplet is dropped when it falls back through its splash height or after 1.2 s.
            dr.Ground = y;
            dr.Width = MathF.Max(0.9f, d.Width * (0.4f + 0.35f * Rand()));
            dr.Alpha = MathF.Min(0.9f, d.Alpha * (1.6f + 0.8f * Rand()));
            dr.Age = 0;
        }

        // Rings need size above 0.15, a drop of at least 0.3 mm.
        if (_ringCount < MaxRings && size > 0.15f)
        {
            ref var r = ref _rings[_ringCount++];
            r.X = x; r.Y = y;
            // Size 1 at K 100 gives a 2.2 px ring, or 4.8 px in a puddle. Puddle rings also live
            // 0.5 to 0.9 s against 0.12 to 0.22 s.
            r.Radius = (0.01f + 0.012f * size) * d.K * (puddle ? 2.2f : 1f);
            r.Thickness = MathF.Max(0.8f, d.Width * (puddle ? 0.4f : 0.6f));
            r.Alpha = MathF.Min(0.8f, d.Alpha * 1.3f);
            r.Age = 0;
            r.Life = puddle ? 0.5f + 0.4f * Rand() : 0.12f + 0.1f * Rand();
        }

        // Heavier rain kicks up a drifting ground-fog puff now and then.
        if (preset.Mist > 0 && _mistCount < MaxMist && Rand() < preset.Mist * 0.035f * size * MathF.Min(1f, d.K / (300f * g.Scale)))
        {
            // The chance per splash is Mist·0.035·size, scaled down for distant drops; a
            // thunderstorm drop of size 1 at K 300 px/m has a 3.5% chance.
            ref var m = ref _mist[_mistCount++];
            m.X = x; m.Y = y - 4f * g.Scale;
            m.Vx = _wind * 30f * g.Scale * (0.5f + Rand());
            m.Vy = -(4f + 8f * Rand()) * g.Scale;
            m.Rx = (25f + 50f * Rand()) * g.Scale;
            m.Ry = (6f + 10f * Rand()) * g.Scale;
            m.Alpha = 0.05f * preset.Mist * (0.6f + 0.4f * Rand());
            m.Age = 0;
            m.Life = 1.6f + 2f * Rand();
        }
    }

    /// <summary>
    /// Droplets fall under their own gravity and relax toward the wind at rate 3 per second; Build
    /// fades their alpha linearly over the same 1.2 s life.
    /// </summary>
    private void UpdateDroplets(float dt)
    {
        for (int i = 0; i < _dropletCount; i++)
        {
            ref var dr = ref _droplets[i];
            dr.Age += dt;
            dr.Vy += dr.G * dt;
            dr.Vx += (_wind * dr.K - dr.Vx) * MathF.Min(1f, dt * 3f);
            dr.X += dr.Vx * dt;
            dr.Y += dr.Vy * dt;
            // Swap-remove, then revisit this index for the entry swapped in.
            if ((dr.Vy > 0 && dr.Y >= dr.Ground) || dr.Age > 1.2f) { _droplets[i] = _droplets[--_dropletCount]; i--; }
        }
    }

    /// <summary>
    /// Rings only age; their growth and fade are worked out in Build from age over life.
    /// </summary>
    private void UpdateRings(float dt)
    {
        for (int i = 0; i < _ringCount; i++)
        {
            ref var r = ref _rings[i];
            r.Age += dt;
            if (r.Age >= r.Life) { _rings[i] = _rings[--_ringCount]; i--; }
        }
    }

    /// <summary>
    /// Mist puffs drift at a fixed velocity until their life runs out.
    /// </summary>
    private void UpdateMist(float dt)
    {
        for (int i = 0; i < _mistCount; i++)
        {
            ref var m = ref _mist[i];
            m.Age += dt;
            m.X += m.Vx * dt;
            m.Y += m.Vy * dt;
            if (m.Age >= m.Life) { _mist[i] = _mist[--_mistCount]; i--; }
        }
    }

    /// <summary>How loud the wind runs in snow, from a faint flurry to a roaring blizzard.</summary>
    private static float SnowLoudness(SnowIntensity i) => i switch
    {
        SnowIntensity.Flurries => 0.15f,
        SnowIntensity.Light => 0.3f,
        SnowIntensity.Heavy => 0.75f,
        SnowIntensity.Blizzard => 1f,
        _ => 0.5f,
    };

    /// <summary>Light hail ticks; severe hail drums at full level.</summary>
    private static float HailLoudness(HailIntensity i) => i switch
    {
        HailIntensity.Light => 0.35f,
        HailIntensity.Severe => 1f,
        _ => 0.65f,
    };

    /// <summary>Cloud shade, cover and opacity for the weather; rain takes them from its preset.</summary>
    private static (float Shade, float Cover, float Opacity) CloudLookFor(Settings s, in Mix mix, in Preset rain) => s.Weather switch
    {
        Weather.Snow => mix.Snow switch
        {
            SnowIntensity.Flurries => (0.05f, 0.50f, 0.42f),
            SnowIntensity.Light => (0.12f, 0.56f, 0.50f),
            SnowIntensity.Heavy => (0.30f, 0.70f, 0.64f),
            SnowIntensity.Blizzard => (0.42f, 0.78f, 0.72f),
            _ => (0.20f, 0.62f, 0.56f),
        },
        Weather.Hail => mix.Hail switch
        {
            HailIntensity.Light => (0.75f, 0.66f, 0.66f),
            HailIntensity.Severe => (1f, 0.78f, 0.78f),
            _ => (0.88f, 0.72f, 0.72f),
        },
        Weather.Sleet => mix.Freezing ? (0.40f, 0.68f, 0.60f) : (0.45f, 0.66f, 0.62f),
        Weather.Clear => s.SkyCover switch
        {
            SkyCover.Clear => (0f, 0.22f, 0.30f),
            SkyCover.Overcast => (0.22f, 0.70f, 0.58f),
            _ => (0.05f, 0.42f, 0.42f),
        },
        _ => (rain.CloudShade, rain.CloudCover, rain.CloudOpacity),
    };

    /// <summary>
    /// With time of day on, daylight is 0 before 5:54, rises to 1 by 7:06, and falls back to 0
    /// between 17:54 and 19:06 local time. Golden hour peaks at 6:54 and 18:06. Turned off,
    /// daylight stays 1 and golden 0.
    /// </summary>
    private void UpdateSky(float dt, Settings s, float rainNow, bool active, ScreenGeometry g)
    {
        float daylight = 1f, golden = 0f;
        if (s.TimeOfDay)
        {
            var t = DateTime.Now;
            float hour = t.Hour + t.Minute / 60f + t.Second / 3600f;
            daylight = SmoothStep(5.9f, 7.1f, hour) * (1f - SmoothStep(17.9f, 19.1f, hour));
            golden = MathF.Max(Bell(hour, 6.9f, 0.8f), Bell(hour, 18.1f, 0.8f));
            // Synced weather's day/night flag overrides the clock, but only while it is followed.
            if (s.WeatherSync && s.SyncIsDay is bool known) daylight = known ? MathF.Max(daylight, 0.8f) : MathF.Min(daylight, 0.15f);
        }
        // Eases both with a 5 s time constant, so clock and sync changes fade in.
        float k = MathF.Min(1f, dt / 5f);
        _daylight += (daylight - _daylight) * k;        // converges in seconds
        _golden += (golden - _golden) * k;

        // A return of rain re-arms the after-shower rainbow.
        if (rainNow > 0.2f) _rainbowThisShower = false;
        // A showing rainbow's life can only shorten. Heavy rain or dusk allows at most 6 s more,
        // switching off allows 2 s, and the return skips starting another in the same frame.
        if (_rainbowAge >= 0)
        {
            _rainbowAge += dt;
            if (rainNow > 0.6f || _daylight < 0.4f) _rainbowLife = MathF.Min(_rainbowLife, _rainbowAge + 6f);
            if (!active || !s.Rainbows) _rainbowLife = MathF.Min(_rainbowLife, _rainbowAge + 2f);
            if (_rainbowAge >= _rainbowLife) _rainbowAge = -1f;
            return;
        }
        if (!active || !s.Rainbows || _daylight < 0.6f) return;
        // An after-shower rainbow needs rain under 0.08, 2 to 30 s since the last rain, and none
        // yet this shower.
        bool afterShower = !_rainbowThisShower && rainNow < 0.08f && _time - _lastRain is > 2f and < 30f;
        bool inLightRain = false;
        _nextRainbowChance -= dt;
        // Every 90 to 210 s a light-rain rainbow gets a 30% chance, and only while rain is between
        // 0.05 and 0.5.
        if (_nextRainbowChance <= 0f)
        {
            _nextRainbowChance = 90f + 120f * Rand();
            inLightRain = rainNow is > 0.05f and < 0.5f && Rand() < 0.3f;
        }
        if (afterShower || inLightRain) StartRainbow(g);
    }

    /// <summary>
    /// Uses the first enabled monitor unless the primary is enabled, and gives up when none is.
    /// Monitor rects hold left, top, right and bottom in X, Y, Z and W.
    /// </summary>
    private void StartRainbow(ScreenGeometry g)
    {
        int m = Array.IndexOf(g.MonitorOn, true);
        if (m < 0) return;
        if (g.PrimaryMonitor < g.MonitorOn.Length && g.MonitorOn[g.PrimaryMonitor]) m = g.PrimaryMonitor;
        var r = g.MonitorRects[m];
        float workH = g.WorkRects[m].W;                // bottom of the work area
        // A 1080-px-tall monitor gives a 918 px radius with the centre 202 px below the work
        // area's bottom.
        float height = 0.85f * (r.W - r.Y);
        float x = r.X + (r.Z - r.X) * (0.3f + 0.4f * Rand());
        // Packed as centre x, centre y, radius and base y for the rainbow instance in Build; the
        // centre lies below the base, so only the top of the bow rises above it.
        _rainbow = new(x, workH + height * 0.22f, height, workH);
        _rainbowAge = 0;
        _rainbowLife = 50f + 40f * Rand();
        _rainbowThisShower = true;
    }

    /// <summary>Eases the cloud look toward the weather's and sets the cloud pass's colours and motion.</summary>
    private void UpdateClouds(float dt, (float Shade, float Cover, float Opacity) look, ScreenGeometry g)
    {
        // Eases the look over a 3 s time constant; natural variation nudges cover up or down by 6%
        // of its swing.
        float eased = MathF.Min(1f, dt / 3f);
        _cloudShade += (look.Shade - _cloudShade) * eased;
        _cloudCover += (look.Cover + 0.06f * (_variation - 1f) - _cloudCover) * eased;
        _cloudOpacity += (look.Opacity - _cloudOpacity) * eased;

        // Calm air still drifts the clouds at 6 px/s; wind 2 gives 24 px/s, or 0.063 cells a
        // second.
        float wind = 6f + 9f * _wind;                  // px/s the masses drift along the wind
        _cloudDrift += wind / CloudCell * dt;
        // Drift wraps by 4096 cells and time by 50,000 s to keep float precision in the shader
        // inputs.
        if (MathF.Abs(_cloudDrift) > 4096f) _cloudDrift -= MathF.CopySign(4096f, _cloudDrift);
        _cloudTime = (_cloudTime + dt) % 50000f;

        // Lit and dark cloud colours darken with shade and at night; golden hour warms the lit side.
        var lit = Vector3.Lerp(new(0.84f, 0.86f, 0.89f), new(0.44f, 0.46f, 0.52f), _cloudShade);   // storm silvers
        var dark = Vector3.Lerp(new(0.60f, 0.62f, 0.66f), new(0.12f, 0.13f, 0.16f), _cloudShade);  // ash bellies
        // At full night, lit cloud keeps about a third of its colour and dark cloud about half.
        float night = 1f - _daylight;
        lit *= Vector3.Lerp(Vector3.One, new(0.32f, 0.36f, 0.44f), night);
        dark *= Vector3.Lerp(Vector3.One, new(0.5f, 0.52f, 0.6f), night);
        lit = Vector3.Lerp(lit, lit * new Vector3(1.22f, 0.86f, 0.66f), _golden * 0.85f);

        // Light carries colour and cover, Dark carries colour and the scaled cell size, and Motion
        // carries drift, time and the strike x for the glow.
        Clouds = new()
        {
            Light = new(Vector3.Min(lit, Vector3.One), _cloudCover),
            Dark = new(dark, CloudCell * g.Scale),
            Motion = new(_cloudDrift, 0f, _cloudTime, _strikeX),
        };
    }

    /// <summary>
    /// The countdown runs only while lightning is on, the scene active, ramp above 0.6 and no
    /// strike in progress.
    /// </summary>
    private void UpdateLightning(float dt, Settings s, in Mix mix, ScreenGeometry g, bool active)
    {
        if (s.Lightning && active && _ramp > 0.6f && _strikeAge < 0)
        {
            _nextStrike -= dt;
            if (_nextStrike <= 0)
            {
                Strike(g);
                _nextStrike = mix.Stormy ? 5 + 15 * Rand() : 14 + 30 * Rand();       // 5-20 s in a storm, 14-44 s otherwise
            }
        }

        float boost = 0;
        // Pulses add together, so overlapping strokes can top 1; Flash caps the sum. The strike
        // ends 1.2 s after its last pulse and its bolt is cleared.
        if (_strikeAge >= 0)
        {
            _strikeAge += dt;
            for (int i = 0; i < _pulses; i++)
            {
                float since = _strikeAge - _pulseAt[i];
                if (since >= 0)
                {
                    // Near-instant rise, exponential 110 ms decay.
                    boost += _pulseAmp[i] * (since < 0.02f ? since / 0.02f : MathF.Exp(-(since - 0.02f) / 0.11f));
                }
            }
            if (_strikeAge > _pulseAt[_pulses - 1] + 1.2f) { _strikeAge = -1f; _boltCount = 0; }
        }
        Flash = MathF.Min(boost, 1f);
    }

    /// <summary>
    /// Places a strike on a random enabled monitor at a uniform distance, 0 near to 1 far. It
    /// builds the bolt's segments, schedules its return strokes and raises Thunder; with no enabled
    /// monitor it does nothing.
    /// </summary>
    private void Strike(ScreenGeometry g)
    {
        int monitor = PickMonitor(g);
        if (monitor < 0) return;
        var r = g.MonitorRects[monitor];
        float width = r.Z - r.X, cloudBandHeight = (r.W - r.Y) * CloudBand;

        float distance = Rand();
        float size = g.Scale * (1.15f - 0.6f * distance);         // distant bolts render smaller
        // Strikes keep to the middle 84% of the monitor's width.
        float x = r.X + width * (0.08f + 0.84f * Rand());
        // The cloud glow centres on the strike.
        _strikeX = x;
        _boltCount = 0;
        // 40% of strikes are cloud-to-cloud.
        _cloudBolt = Rand() < 0.4f;

        if (_cloudBolt)
        {
            // The bolt starts 20 to 50% down the cloud band and runs 250 to 700 px sideways at
            // distance 0. The x shift afterwards moves only the thunder pan to the run's middle,
            // as the glow already took _strikeX.
            var cloud = new Vector2(x, r.Y + cloudBandHeight * (0.2f + 0.3f * Rand()));
            float run = (250 + 450f * Rand()) * size * (Rand() < 0.5f ? -1f : 1f);
            var ground = cloud + new Vector2(run, (Rand() - 0.4f) * 90f * size);   // mostly horizontal
            x += run * 0.5f;
            AddChannel(cloud, ground, (1.4f - 0.6f * distance) * g.Scale, 0.75f - 0.3f * distance, depth: 0,
                revealStart: 0, revealEnd: 1, size);
            // Cloud bolts reveal over 0.12 to 0.22 s with no leader, so their pulses start at
            // once.
            _revealTime = 0.12f + 0.1f * Rand();
            _leader = 0;
        }
        else
        {
            var cloud = new Vector2(x, r.Y + cloudBandHeight * (0.35f + 0.25f * Rand()));
            // Floor height in the strike's bucket.
            float baseY = g.Floor[g.BucketOf(x)];          // the floor under the strike
            // Farther strikes end higher above the floor. At distance 1 the bolt stops 55% of the
            // way back toward the cloud.
            float end = baseY - (baseY - cloud.Y) * 0.55f * distance;
            // The ground end wanders up to 20% of the bolt's height to either side.
            var ground = new Vector2(x + (Rand() - 0.5f) * 0.4f * (end - cloud.Y), end);
            AddChannel(cloud, ground, (2.4f - 1.5f * distance) * g.Scale, 1f - 0.5f * distance, depth: 0,
                revealStart: 0, revealEnd: 1, size);
            _leader = _revealTime = 0.05f + 0.04f * Rand();              // the return stroke follows the leader
        }

        // One to four return strokes.
        _pulses = Math.Min(4, 1 + (int)(Rand() * 3.5f));
        float at = _leader;                                        // return strokes 50-250 ms apart
        for (int i = 0; i < _pulses; i++)
        {
            _pulseAt[i] = at;
            // The first stroke hits at 0.6 to 1, later ones at 0.35 to 1; a strike at distance 1
            // keeps only 35% of its amplitude.
            _pulseAmp[i] = (1f - 0.65f * distance) * (i == 0 ? 0.6f + 0.4f * Rand() : 0.35f + 0.65f * Rand());
            at += 0.05f + 0.2f * Rand();
        }
        _strikeAge = 0;

        // Sound delay runs from 0.3 s for a near strike up to 5.3 s at distance 1.
        Thunder?.Invoke(0.3f + distance * 5f, distance, Math.Clamp(x / g.Width * 2 - 1, -1f, 1f));
    }

    /// <summary>
    /// Each enabled monitor is equally likely; the modulo keeps the index below the count.
    /// </summary>
    private int PickMonitor(ScreenGeometry g)
    {
        int enabled = 0;
        foreach (bool on in g.MonitorOn) if (on) enabled++;
        if (enabled == 0) return -1;
        int which = (int)(Rand() * enabled) % enabled;
        for (int i = 0; i < g.MonitorOn.Length; i++)
            if (g.MonitorOn[i] && which-- == 0) return i;
        return -1;
    }

    /// <summary>Walks from one end to the other in jagged steps, now and then forking a thinner, dimmer branch by recursion. Each segment records how far along the channel it lies, for the reveal.</summary>
    private void AddChannel(Vector2 from, Vector2 to, float width, float brightness, int depth,
        float revealStart, float revealEnd, float size)
    {
        // Channels shorter than 4 px add nothing, which ends tiny branches.
        float chordLength = Vector2.Distance(from, to);
        if (chordLength < 4) return;
        // Steps are never shorter than 5 px times the bolt's size, so short channels take fewer
        // steps.
        float step = Math.Max(5f * size, chordLength / (depth == 0 ? 38f : 14f));      // about 38 steps for the main channel, 14 for branches
        var p = from;
        float travelled = 0;

        // The 200-step guard and the shared segment cap bound the walk, and recursion stops adding
        // once the cap is reached.
        for (int guard = 0; guard < 200 && _boltCount < MaxBoltSegments; guard++)
        {
            var delta = to - p;
            float remaining = delta.Length();
            var dir = delta / remaining;
            bool arrived = remaining < step * 1.3f;
            // Within 1.3 steps of the end, the walk snaps to it. Otherwise it turns by a Gaussian
            // angle of spread 0.55 rad and steps 0.5 to 1.5 step lengths.
            var next = arrived ? to : p + Rotate(dir, Gaussian() * 0.55f) * (step * (0.5f + Rand()));

            // Progress along the chord, capped at 1 because the jagged path can travel farther
            // than the chord.
            float reveal = Math.Clamp(travelled / chordLength, 0f, 1f);
            _bolt[_boltCount++] = new BoltSegment
            {
                A = p, B = next,
                Width = width,
                Brightness = depth == 0 ? brightness : brightness * (1f - 0.75f * reveal),
                Reveal = revealStart + (revealEnd - revealStart) * reveal,
                Branch = depth > 0,
            };
            travelled += Vector2.Distance(p, next);
            p = next;
            if (arrived) break;

            // The main channel forks with 9% chance per step and branches with 5%, down to two
            // levels.
            if (depth < 2 && Rand() < (depth == 0 ? 0.09f : 0.05f))
            {
                float side = Rand() < 0.5f ? -1f : 1f;
                // Branches leave 0.35 to 0.95 rad off the heading and cover 15 to 50% of the
                // remaining distance, 60% of that on sub-branches.
                var branchEnd = next + Rotate(dir, side * (0.35f + 0.6f * Rand())) * (remaining * (0.15f + 0.35f * Rand()) * (depth == 0 ? 1f : 0.6f));
                // A branch starts revealing where it leaves the parent and runs over 0.4 of the
                // reveal.
                float branchReveal = revealStart + (revealEnd - revealStart) * Math.Clamp(travelled / chordLength, 0f, 1f);
                AddChannel(next, branchEnd, width * 0.55f, brightness * (0.45f + 0.25f * Rand()), depth + 1,
                    branchReveal, Math.Min(1f, branchReveal + 0.4f), size);
            }
        }
    }

    /// <summary>
    /// Counter-clockwise rotation in standard axes, which is clockwise on a y-down screen.
    /// </summary>
    private static Vector2 Rotate(Vector2 v, float angle)
    {
        float c = MathF.Cos(angle), s = MathF.Sin(angle);
        return new(v.X * c - v.Y * s, v.X * s + v.Y * c);
    }

    /// <summary>Roughly standard normal via the Irwin-Hall sum scaled to unit variance.</summary>
    private float Gaussian() => (Rand() + Rand() + Rand() + Rand() - 2f) * 1.73f;

    /// <summary>
    /// Writes instances in draw order: flash, night sky, clouds and fog, bolt segments and bolt
    /// layer, rainbow, mist, piles and ground water, streaks, droplets, rings, eaves, hail, flakes,
    /// leaves, frost, glass and umbrella. The cloud, bolt and frost ranges are recorded as it goes.
    /// Call after Update; Instances and the ranges hold until the next call.
    /// </summary>
    public void Build(Settings s, ScreenGeometry g)
    {
        float opacity = s.Opacity;
        // Past 1, opacity counts a quarter for clouds and fog: opacity 2 gives 1.25.
        float calm = opacity <= 1 ? opacity : 1f + (opacity - 1) * 0.25f;     // for clouds and fog, opacity past 1 counts a quarter

        var instances = _instances;
        int count = 0;

        if (Flash > 0.003f)
        {
            // At full night the flash is 60% stronger, so a full flash peaks at alpha 0.192.
            float plus = 1f + 0.6f * (1f - _daylight);
            // Full-screen flash, stronger at night.
            instances[count++] = new()
            {
                Dir = new(g.Width, g.Height),
                Alpha = Flash * 0.12f * plus,
                Kind = Kinds.Sky,
            };
        }

        _night.Build(instances, ref count, opacity, g);

        // Clouds across each monitor's sky band, then fog banks rising from the bottom of the work area.
        int cloudBase = count;
        // Cloud alpha reaches its full opacity once ramp is 2/3 and never exceeds 0.95.
        float cloudAlpha = Math.Min(0.95f, _cloudOpacity * Math.Min(1f, _ramp * 1.5f) * calm);
        if (s.Clouds && cloudAlpha > 0.005f)
        {
            for (int m = 0; m < g.MonitorRects.Length && count - cloudBase < MaxClouds; m++)
            {
                if (!g.MonitorOn[m]) continue;
                var r = g.MonitorRects[m];
                instances[count++] = new()
                {
                    Pos = new(r.X, r.Y), Dir = new(r.Z - r.X, (r.W - r.Y) * CloudBand),
                    Alpha = cloudAlpha, Kind = Kinds.Cloud,
                };
            }
        }
        if (_fog > 0.003f)
        {
            // Each fog level sets the share of the monitor's height the bank covers; Dense covers
            // 62%.
            float fraction = s.Fog switch { FogLevel.Mist => 0.25f, FogLevel.Dense => 0.62f, _ => 0.42f };
            for (int m = 0; m < g.MonitorRects.Length; m++)
            {
                if (!g.MonitorOn[m]) continue;
                var r = g.MonitorRects[m];
                float workH = g.WorkRects[m].W;
                float height = (r.W - r.Y) * fraction;
                instances[count++] = new()
                {
                    Pos = new(r.X, workH - height), Dir = new(r.Z - r.X, height), Len = 1f,
                    Alpha = Math.Min(0.95f, _fog * calm), Kind = Kinds.Cloud,
                };
            }
        }

        CloudInstances = cloudBase..count;

        int boltBase = count;
        if (_strikeAge >= 0 && _boltCount > 0)
        {
            float age = _strikeAge;
            // With no reveal time the whole bolt shows at once.
            float reveal = _revealTime > 0 ? Math.Min(1f, age / _revealTime) : 1f;     // segments reveal by descent progress
            // A cloud bolt glows at 0.85 while it reveals, then decays with an 80 ms constant. A
            // ground bolt shows a faint 0.22 leader until the first return stroke.
            float channelGlow = _cloudBolt ? (age < _revealTime ? 0.85f : 0.85f * MathF.Exp(-(age - _revealTime) / 0.08f))
                                           : (age < _leader ? 0.22f : 0f);
            float envelope = 0, headEnvelope = 0;
            for (int i = 0; i < _pulses; i++)
            {
                float since = age - _pulseAt[i];
                if (since < 0) continue;
                // Bolt pulses are sharper than the sky flash (12 ms rise, 70 ms decay) and take
                // the strongest pulse rather than the sum.
                float contribution = _pulseAmp[i] * (since < 0.012f ? since / 0.012f : MathF.Exp(-(since - 0.012f) / 0.07f));
                envelope = MathF.Max(envelope, contribution);
                if (i == 0) headEnvelope = contribution;
            }
            float overall = MathF.Min(1f, opacity);
            for (int i = 0; i < _boltCount; i++)
            {
                ref var seg = ref _bolt[i];
                if (seg.Reveal > reveal) continue;
                // Branches light mainly with the first stroke, plus 30% of the strongest.
                float lit = seg.Branch ? MathF.Max(headEnvelope + 0.3f * envelope, channelGlow) : MathF.Max(envelope, channelGlow);
                float alpha = MathF.Min(1f, lit * seg.Brightness * overall * 1.6f);
                if (alpha < 0.01f) continue;
                var delta = seg.B - seg.A;
                float len = delta.Length();
                if (len < 0.01f) continue;
                instances[count++] = new()
                {
                    Pos = seg.B, Dir = delta / len, Len = len, Width = seg.Width,
                    Alpha = alpha, Kind = Kinds.Bolt,
                };
            }
        }
        BoltInstances = boltBase..count;

        // The strike's brief frame highlight.
        if (count > boltBase)
        {
            instances[count++] = new()
            {
                Dir = new(g.Width, g.Height),
                Alpha = 1f, Kind = Kinds.BoltLayer,
            };
        }

        // The rainbow, fading in over its first seconds and out over its last.
        if (_rainbowAge >= 0)
        {
            // Fades in over 5 s and out over the last 8 s: a 60 s rainbow at age 56 is at half
            // strength.
            float envelope = MathF.Min(1, _rainbowAge / 5f) * MathF.Min(1, (_rainbowLife - _rainbowAge) / 8f);
            instances[count++] = new()
            {
                Pos = new(_rainbow.X, _rainbow.Y), Dir = new(_rainbow.Z, _rainbow.W - _rainbow.Y),
                Alpha = MathF.Max(0f, 0.17f * envelope * _daylight * Math.Min(1.3f, opacity)), Kind = Kinds.Rainbow,
            };
        }

        // Ground mist puffs behind the spray, growing as they fade in and out.
        for (int i = 0; i < _mistCount; i++)
        {
            ref var m = ref _mist[i];
            float life = m.Age / m.Life;
            instances[count++] = new()
            {
                // Direction carries the x/y radii.
                Pos = new(m.X, m.Y), Dir = new(m.Rx * (0.7f + 0.6f * life), m.Ry * (0.8f + 0.4f * life)),
                Alpha = m.Alpha * MathF.Sin(MathF.PI * life) * opacity, Kind = Kinds.Mist,
            };
        }

        // Settled snow piles, then the ground water.
        float settled = MathF.Min(1f, 0.95f * opacity);
        _snow.BuildPiles(instances, ref count, settled, g);
        _ground.Build(instances, ref count, settled, g);

        for (int i = 0; i < _dropCount; i++)
        {
            ref var d = ref _drops[i];
            // Skip drops still well above the screen; a landed one keeps only the part of its streak above the impact point.
            if (d.Y < -2 * d.Width) continue;
            float speed = MathF.Sqrt(d.Vx * d.Vx + d.Vy * d.Vy);
            float ux = d.Vx / speed, uy = d.Vy / speed;
            float len = speed * _exposure;
            float x = d.X, y = d.Y;
            // A landed streak is trimmed along its direction to end on the landing line, and
            // dropped if half a pixel or less is left.
            if (!float.IsNaN(d.LandY) && y > d.LandY)
            {
                float over = (y - d.LandY) / uy;
                x -= ux * over;
                y = d.LandY;
                len -= over;
                if (len <= 0.5f) continue;
            }
            instances[count++] = new()
            {
                Pos = new(x, y), Dir = new(ux, uy), Len = len,
                Width = d.Width, Alpha = d.Alpha * opacity, Kind = Kinds.Streak,
            };
        }

        for (int i = 0; i < _dropletCount; i++)
        {
            ref var dr = ref _droplets[i];
            float speed = MathF.Sqrt(dr.Vx * dr.Vx + dr.Vy * dr.Vy);
            // Near-still droplets point straight down to avoid dividing by a tiny speed.
            var u = speed > 1 ? new Vector2(dr.Vx / speed, dr.Vy / speed) : new Vector2(0, 1);
            instances[count++] = new()
            {
                Pos = new(dr.X, dr.Y), Dir = u, Len = speed * _exposure * 0.8f,
                Width = dr.Width, Alpha = dr.Alpha * opacity * (1 - dr.Age / 1.2f), Kind = Kinds.Streak,
            };
        }

        for (int i = 0; i < _ringCount; i++)
        {
            ref var r = ref _rings[i];
            float p = r.Age / r.Life;
            // Halfway through its life a ring is at 75% of its ease, so 81% of full radius.
            float ease = 1 - (1 - p) * (1 - p);                      // ease-out
            float radius = r.Radius * (0.25f + 0.75f * ease);
            instances[count++] = new()
            {
                Pos = new(r.X, r.Y),
                Dir = new(radius, radius * 0.28f),                   // the 3.6:1 ground-perspective foreshortening
                Len = r.Thickness,
                Alpha = r.Alpha * (1 - p) * (1 - p) * opacity, Kind = Kinds.Ring,
            };
        }

        _eaves.Build(instances, ref count, opacity, _exposure, g);
        _hail.Build(instances, ref count, _exposure, opacity);
        _snow.BuildFlakes(instances, ref count, opacity);
        _leaves.Build(instances, ref count, opacity);

        // Frost over each monitor, on top of what falls.
        int frostBase = count;
        // One frost quad per enabled monitor, carrying the frost amount in Len.
        if (_glass.Frost > 0.005f)
        {
            for (int m = 0; m < g.MonitorRects.Length; m++)
            {
                if (!g.MonitorOn[m]) continue;
                var r = g.MonitorRects[m];
                instances[count++] = new()
                {
                    Pos = new(r.X, r.Y), Dir = new(r.Z - r.X, r.W - r.Y), Len = _glass.Frost,
                    Alpha = MathF.Min(1f, opacity), Kind = Kinds.Frost,
                };
            }
        }
        FrostInstances = frostBase..count;

        _glass.Build(instances, ref count, MathF.Min(1.2f, opacity));

        // The umbrella fades in over the first half of the ramp.
        if (g.UmbrellaUp && _ramp > 0)
        {
            instances[count++] = new()
            {
                Pos = g.UmbrellaCentre, Dir = new(g.UmbrellaRadius, 16f * g.Scale),
                Alpha = MathF.Min(1f, _ramp * 2f), Kind = Kinds.Umbrella,
            };
        }

        // Publishes the filled prefix through Instances.
        _instanceCount = count;
    }

    /// <summary>
    /// Hermite ease between a and b: with 5.9 to 7.1 and hour 6.5, t is 0.5 and the result is 0.5.
    /// </summary>
    private static float SmoothStep(float a, float b, float x)
    {
        float t = Math.Clamp((x - a) / (b - a), 0, 1);
        return t * t * (3 - 2 * t);
    }

    /// <summary>
    /// Gaussian bump peaking at 1; one width from the centre it is e^−1 ≈ 0.37.
    /// </summary>
    private static float Bell(float x, float centre, float width)
    {
        float d = (x - centre) / width;
        return MathF.Exp(-d * d);
    }

    /// <summary>
    /// Xorshift32 with shifts 13, 17 and 5. The top 24 bits over 2^24 give a value in [0, 1) that
    /// never reaches 1.
    /// </summary>
    private float Rand()
    {
        uint x = _rng;
        x ^= x << 13; x ^= x >> 17; x ^= x << 5;
        _rng = x;
        return (x >> 8) * 1f / (1 << 24);
    }

    /// <summary>Smooth 1-D value noise in -1…1, for bands and gusts.</summary>
    private static float Noise(float x, int seed)
    {
        // Floor, not truncation, so negative inputs such as a band position left of the offset
        // blend the right lattice pair.
        int i0 = (int)MathF.Floor(x);
        float t = x - i0;
        float smooth = t * t * (3 - 2 * t);
        float a = Hash(i0, seed), b = Hash(i0 + 1, seed);
        return a * (1 - smooth) + b * smooth;
    }

    private static float Hash(int i, int seed)
    {
        // Integer overflow wraps in the default unchecked context. The low 24 bits map linearly
        // onto -1 to 1, with 0 giving -1 and all ones giving 1.
        uint u = (uint)(i * 374761393 + seed * 668265263);
        u = (u ^ (u >> 13)) * 1274126177;
        u ^= u >> 16;
        return (u & 0xFFFFFF) / 8388607.5f - 1f;
    }

    /// <summary>
    /// One straight piece of a bolt from A to B. Reveal is where it lies along the reveal from 0 to
    /// 1, and Branch marks a forked channel.
    /// </summary>
    private struct BoltSegment
    {
        public Vector2 A;
        public Vector2 B;
        public float Width;
        public float Brightness;
        public float Reveal;
        public bool Branch;
    }

    /// <summary>
    /// K is pixels per metre at the drop's depth, D the diameter in mm, Response the wind time
    /// constant in seconds and Phase the sway offset. LandY is NaN until the drop lands.
    /// </summary>
    private struct Drop
    {
        public float X;
        public float Y;
        public float Vx;
        public float Vy;
        public float K;
        public float D;
        public float Width;
        public float Alpha;
        public float Response;
        public float Phase;
        public float LandY;
        public bool HitsLedges;
    }

    /// <summary>
    /// G is gravity in px/s², K the parent drop's pixels per metre, and Ground the splash height
    /// the droplet is removed at.
    /// </summary>
    private struct Droplet
    {
        public float X;
        public float Y;
        public float Vx;
        public float Vy;
        public float G;
        public float K;
        public float Ground;
        public float Width;
        public float Alpha;
        public float Age;
    }

    /// <summary>
    /// Rx and Ry are the puff's horizontal and vertical radii, which Build grows with age.
    /// </summary>
    private struct Mist
    {
        public float X;
        public float Y;
        public float Vx;
        public float Vy;
        public float Rx;
        public float Ry;
        public float Alpha;
        public float Age;
        public float Life;
    }

    /// <summary>
    /// Radius is the full radius reached at end of life and Thickness the line width; Build derives
    /// growth and fade from Age over Life.
    /// </summary>
    private struct Ring
    {
        public float X;
        public float Y;
        public float Radius;
        public float Thickness;
        public float Alpha;
        public float Age;
        public float Life;
    }
}
