namespace DesktopRain;

/// <summary>
/// Rain audio synthesis. Filtered noise gives the hiss and the body, damped
/// sine voices give drop and hail impacts, small pings, wind and thunder sit
/// on top. Each stereo channel has its own grains and noise.
/// </summary>
sealed partial class RainSynth
{
    /// <summary>
    /// Every per-sample coefficient and every seconds-to-samples conversion is derived from this
    /// rate; changing it retunes all filters and decays consistently.
    /// </summary>
    public const int SampleRate = 44_100;
    /// <summary>Stereo: Render fills the left and right samples of each frame in turn.</summary>
    public const int Channels = 2;
    /// <summary>16-bit PCM, one short per sample.</summary>
    public const int BitsPerSample = 16;
    /// <summary>Bytes per frame: one 16-bit sample for each channel.</summary>
    public const int BlockAlign = Channels * BitsPerSample / 8;
    /// <summary>
    /// Per channel; a drop or hail voice is only started while fewer than this many are active, so
    /// heavy rain saturates rather than overruns the arrays.
    /// </summary>
    private const int MaxVoices = 192;
    private const int MaxPlinks = 6;
    private const float TwoPi = 6.2831855f;

    private const float HissGain = 0.068f;
    private const float BodyGain = 0.55f;
    private const float TickGain = 2f;
    private const float PlinkGain = 0.09f;
    private const float WindGain = 0.9f;
    private const float ThunderGain = 5f;
    private const float CrackGain = 0.2f;
    private const float CrackleGain = 0.6f;
    private const float BoomGain = 0.35f;
    private const float HailGain = 1f;

    // One-pole coefficients reached every sample, so hoisted out of the loop.
    /// <summary>Spark decay per sample: 1.5 ms.</summary>
    private static readonly float SparkDecay = MathF.Exp(-1f / (0.0015f * SampleRate));
    /// <summary>Hiss highpass coefficient: 350 Hz.</summary>
    private static readonly float HpCoef = MathF.Exp(-TwoPi * 350f / SampleRate);
    /// <summary>Body lowpass coefficient: one-pole at 600 Hz.</summary>
    private static readonly float BodyLpCoef = 1 - MathF.Exp(-TwoPi * 600 / SampleRate);
    /// <summary>Body highpass coefficient: 120 Hz.</summary>
    private static readonly float BodyHpCoef = MathF.Exp(-TwoPi * 120f / SampleRate);

    /// <summary>Live rain intensity, 0..1. Smoothed toward here in the render.</summary>
    public float Intensity;

    /// <summary>Live wind amount, 0..1. Smoothed toward here in the render.</summary>
    public float Wind;

    /// <summary>Live hail amount, 0..1. Smoothed toward here in the render.</summary>
    public float Hail;

    /// <summary>Volume 0..1. Smoothed toward here in the render.</summary>
    public float Volume = 0.5f;

    /// <summary>0..1: larger hailstones hit lower, heavier and more often heavy.</summary>
    public float HailSize;

    /// <summary>Impact-sound surface: indexes Tones[], clamped to its range.</summary>
    public int Surface;

    /// <summary>
    /// When set, the render ramps the gain down over 0.25 s instead of up; clearing it resumes the
    /// 2 s fade-in from the current gain.
    /// </summary>
    public bool Stopping;

    /// <summary>True once stopping has ramped fully silent.</summary>
    public bool Silent => Stopping && _gain <= 0f;

    /// <summary>Smoothed intensity.</summary>
    private float _intensity;

    /// <summary>
    /// Smoothed wind and hail; squared later, so low settings stay very quiet.
    /// </summary>
    private float _wind;
    private float _hail;

    private float _volume;
    /// <summary>
    /// Start/stop fade, 0..1, stepped per sample; starts at 0 so playback always fades in.
    /// </summary>
    private float _gain;
    private float _clock;

    /// <summary>The current tone. Defaults to the first surface.</summary>
    private Tone _tone = Tones[0];
    /// <summary>
    /// Recomputed each buffer from the current surface's Lowpass; this initial value matches the
    /// first surface's 7000 Hz.
    /// </summary>
    private float _lpCoef = 1 - MathF.Exp(-TwoPi * 7000 / SampleRate);

    /// <summary>Two channels, each with its own grain pool and its own noise.</summary>
    private readonly Channel[] _channels = [new(), new()];

    /// <summary>Xorshift state.</summary>
    private uint _rng = 1821285621u;

    /// <summary>A lightning strike in flight.</summary>
    private sealed class Thunder
    {
        /// <summary>
        /// Samples still to wait before the strike starts; counted down one per sample.
        /// </summary>
        public int Delay;

        /// <summary>Seconds since the strike (after its delay).</summary>
        public float T;

        public float Duration;
        public float Gain;
        public float Crack;
        public float Lp, Hp;

        /// <summary>Pan gains.</summary>
        public float Left, Right;

        /// <summary>
        /// Number of overlapping roll envelopes, 3..6, so it fits the six-slot arrays below.
        /// </summary>
        public int Rolls;

        // Three-pole lowpass state per channel for the rumble.
        public float L1, L2, L3, R1, R2, R3;

        // Highpass state.
        public float HpL, HpPrevL, HpR, HpPrevR;

        // Crack-layer highpass state: independent per channel, like the rumble's.
        public float CrackL, CrackPrevL, CrackR, CrackPrevR;

        /// <summary>Strength of the sparks in the crack layer.</summary>
        public float Crackle;

        /// <summary>Current spark level, decaying per sample.</summary>
        public float Spark;

        /// <summary>Low sine thump of a close strike.</summary>
        public float Boom;
        public float BoomPhase;
        public float BoomStep;

        public bool Done => Delay <= 0 && T >= Duration;

        public readonly float[] At = new float[6];
        public readonly float[] Amp = new float[6];
        public readonly float[] Attack = new float[6];
        public readonly float[] Decay = new float[6];
    }

    private readonly List<Thunder> _thunder = [];

    /// <summary>
    /// distance is 0 (near) to 1 (far); pan is -1 (left) to 1 (right) and is clamped.
    /// </summary>
    public void AddThunder(float delaySeconds, float distance, float pan)
    {
        Thunder t = new() { Delay = (int)(delaySeconds * SampleRate) };
        // Far strikes pan less: at distance 1 a hard pan of 1 becomes 0.28, at distance 0 it is
        // 0.7.
        float p = Math.Clamp(pan, -1f, 1f) * 0.7f * (1f - 0.6f * distance);
        // The near side stays at 1 and the far side drops, e.g. p = 0.7 gives Left 0.3, Right 1.
        t.Left = MathF.Min(1f, 1f - p);
        t.Right = MathF.Min(1f, 1f + p);
        t.Duration = 5f + 4f * distance;
        // Rand() is below 1, so 3.99 yields 3..6 rolls, never 7.
        t.Rolls = 3 + (int)(Rand() * 3.99f);
        for (int k = 0; k < t.Rolls; k++)
        {
            // The first roll starts at once at full amplitude; later ones scatter further apart
            // for distant strikes.
            t.At[k] = k == 0 ? 0f : Rand() * (1.2f + 2.5f * distance);
            t.Amp[k] = k == 0 ? 1f : 0.35f + 0.55f * Rand();
            t.Attack[k] = 0.01f + 0.04f * Rand() + distance * (0.1f + 0.3f * Rand());
            t.Decay[k] = 0.5f + 1.2f * Rand() + distance;
        }

        // Further strikes sound darker and quieter.
        t.Lp = 1f - MathF.Exp(-TwoPi * (420f - 300f * distance) / SampleRate);
        t.Hp = MathF.Exp(-TwoPi * 25f / SampleRate);
        t.Gain = ThunderGain * (1f - 0.55f * distance);

        // Only close strikes get the crack and the boom.
        float near = distance < 0.35f ? (0.35f - distance) / 0.35f : 0f;
        t.Crack = near * CrackGain;
        t.Crackle = near * CrackleGain;
        t.Boom = near * BoomGain;
        t.BoomStep = TwoPi * (42f + 18f * Rand()) / SampleRate;
        _thunder.Add(t);
    }
}
