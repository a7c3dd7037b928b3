/*
 * Fills an interleaved stereo 16-bit buffer with synthesized rain, once per call. Render smooths
 * the public controls once per buffer and derives the buffer's filter coefficients and event
 * probabilities. It then calls Sample for the left and then the right Channel on every frame, and
 * adds each thunder strike's output. Every step draws from the single xorshift state, so the order
 * of these calls fixes the random stream. Voices and plinks live in fixed-size pools inside each
 * Channel: the Start methods append to a pool, and Sample removes spent entries by moving the last
 * active one into their slot.
 */
namespace DesktopRain;

internal partial class RainSynth
{
    /// <summary>Render an interleaved stereo 16-bit buffer.</summary>
    public void Render(Span<short> output)
    {
        int frames = output.Length / Channels;
        // Buffer length in seconds, for example 1024 frames gives about 0.0232 s.
        float dt = (float)frames / SampleRate;

        // Every control smooths toward its target the same way.
        float k = 1f - MathF.Exp(-dt / 0.6f);
        // Volume eases with a 0.2 s time constant instead of 0.6 s, and the cap at 1 prevents
        // overshoot; with dt 0.0232 s, k is about 0.038 and k3 about 0.114.
        float k3 = MathF.Min(1f, k * 3f);
        _intensity += (Intensity - _intensity) * k;           // once per buffer, not per sample
        _wind += (Wind - _wind) * k;
        _hail += (Hail - _hail) * k;
        _volume += (Volume - _volume) * k3;
        _clock += dt;

        float i = _intensity;

        // A Surface outside the table picks the first or last tone.
        _tone = Tones[Math.Clamp(Surface, 0, Tones.Length - 1)];
        _lpCoef = 1 - MathF.Exp(-TwoPi * _tone.Lowpass / SampleRate);
        float hiss = HissGain * _tone.Hiss * MathF.Pow(i, 0.8f);
        float body = BodyGain * i;
        // Chance per sample per channel: at intensity 1 with Rate 1 it is (5200 + 60) / 44100,
        // about 0.119, or roughly 5260 ticks a second.
        float tickChance = (5200 * MathF.Pow(i, 1.6f) + 60f * i) * _tone.Rate / SampleRate;
        // The Min term fades plinks out below intensity 0.125, and at zero intensity the chance is
        // zero.
        float plinkChance = (0.3f + 3.5f * i) * MathF.Min(1f, i * 8f) * _tone.Plinks / SampleRate;
        // Maps the smooth noise from -1..1 onto 0..1, changing over about 2.9 s of clock per noise
        // cell.
        float gust = 0.5f + 0.5f * Noise(_clock * 0.35f);
        float frequency = 160 + 520 * gust * (0.4f + 0.6f * _wind);
        // Frequency coefficient of the state-variable filter, 2 sin(pi f / fs).
        float svf = 2 * MathF.Sin(MathF.PI * frequency / SampleRate);
        float wind = WindGain * _tone.WindScale * _wind * _wind * (0.5f + 0.8f * gust);
        // The Min term makes the chance zero when hail is zero, despite the base of 30.
        float hailChance = (30 + 600 * _hail * _hail) * (1.2f - 0.5f * HailSize) * MathF.Min(1f, _hail * 10f) / SampleRate;

        // Fade in over 2 s, out over 0.25 s.
        float fadeIn = 1f / (2f * SampleRate);
        float fadeOut = 1f / (0.25f * SampleRate);
        for (int frame = 0; frame < frames; frame++)
        {
            // Ramps per sample; Silent turns true once the gain reaches 0 while stopping.
            _gain = Stopping ? MathF.Max(0, _gain - fadeOut) : MathF.Min(1, _gain + fadeIn);

            float thunderL = 0f, thunderR = 0f;

            // Every strike is stepped once per frame, including delayed ones, whose delay counts
            // down inside SampleThunder.
            foreach (Thunder t in _thunder)
            {
                SampleThunder(t, ref thunderL, ref thunderR);
            }

            float gain = _gain * _volume;
            output[Channels * frame] = Pcm((Sample(_channels[0], hiss, body, tickChance, plinkChance, hailChance, wind, svf) + thunderL) * gain);
            output[Channels * frame + 1] = Pcm((Sample(_channels[1], hiss, body, tickChance, plinkChance, hailChance, wind, svf) + thunderR) * gain);
        }

        // Finished strikes are removed only after the loop, because the list cannot change during
        // the foreach.
        _thunder.RemoveAll(t => t.Done);
    }

    /// <summary>One channel: its own grains and noise.</summary>
    private float Sample(Channel c, float hiss, float body, float tickChance, float plinkChance,
        float hailChance, float wind, float svf)
    {
        float white = White();
        // Pink noise: three one-pole filters plus a little of the white.
        c.B0 = 0.99765f * c.B0 + white * 0.099046f;
        c.B1 = 0.963f * c.B1 + white * 0.2965164f;
        c.B2 = 0.57f * c.B2 + white * 1.0526913f;
        float pink = c.B0 + c.B1 + c.B2 + white * 0.1848f;
        // Hiss: highpassed at 350 Hz, then lowpassed at the surface's cutoff.
        c.Hp = HpCoef * (c.Hp + pink - c.HpPrev);
        c.HpPrev = pink;
        c.Lp += _lpCoef * (c.Hp - c.Lp);
        float mix = c.Lp * hiss;

        // Body: white noise lowpassed twice at 600 Hz.
        float bodyNoise = White();
        c.Body1 += BodyLpCoef * (bodyNoise - c.Body1);
        c.Body2 += BodyLpCoef * (c.Body1 - c.Body2);

        // Then highpassed at 120 Hz.
        c.BodyHp = BodyHpCoef * (c.BodyHp + c.Body2 - c.BodyPrev);
        c.BodyPrev = c.Body2;
        mix += c.BodyHp * body;

        // Tick / thud: the drop impacts.
        if (Rand() < tickChance && c.Voices < MaxVoices)
        {
            StartTick(c);
        }

        // Hail tick: quieter and brighter, heard over the rain underneath.
        if (Rand() < hailChance && c.Voices < MaxVoices)
        {
            StartHailTick(c);
        }

        // Multiplying by cos + i sin rotates the phasor by omega each sample, and decay shrinks
        // it.
        for (int k = 0; k < c.Voices; k++)
        {
            // Each voice is a rotating, decaying phasor.
            float re = c.Re[k], imaginary = c.Im[k];
            float decay = c.Decay[k];
            c.Re[k] = (re * c.Cos[k] - imaginary * c.Sin[k]) * decay;
            c.Im[k] = (re * c.Sin[k] + imaginary * c.Cos[k]) * decay;
            mix += c.Im[k];                          // imaginary part = damped sine
            // Env follows the phasor's magnitude, amp times decay to the power n.
            c.Env[k] *= decay;
            if (c.Env[k] < 0.0001f)
            {
                // Swap-remove: the last active voice fills slot k, and k-- processes it in this
                // same sample; voice order is not kept.
                int last = --c.Voices;
                c.Re[k] = c.Re[last];
                c.Im[k] = c.Im[last];
                c.Cos[k] = c.Cos[last];
                c.Sin[k] = c.Sin[last];
                c.Decay[k] = c.Decay[last];
                c.Env[k] = c.Env[last];
                k--;
            }
        }

        // Plinks: small high pings on impacts, chirping slightly upward
        // while they decay fast.
        if (Rand() < plinkChance && c.Plinks < MaxPlinks)
        {
            StartPlink(c);
        }

        for (int k = 0; k < c.Plinks; k++)
        {
            c.PPhase[k] += c.PStep[k];
            // A single subtraction keeps the phase small so float precision holds.
            if (c.PPhase[k] > TwoPi)
            {
                c.PPhase[k] -= TwoPi;
            }

            c.PStep[k] *= c.PChirp[k];
            mix += MathF.Sin(c.PPhase[k]) * c.PEnv[k];
            c.PEnv[k] *= c.PDecay[k];
            if (c.PEnv[k] < 0.0001f)
            {
                int last = --c.Plinks;
                c.PPhase[k] = c.PPhase[last];
                c.PStep[k] = c.PStep[last];
                c.PChirp[k] = c.PChirp[last];
                c.PEnv[k] = c.PEnv[last];
                c.PDecay[k] = c.PDecay[last];
                k--;
            }
        }

        // Wind: a state-variable bandpass over white noise, its centre swept by the gust.
        if (wind > 0.0005f)
        {
            float noise = White();
            c.Low += svf * c.Band;
            float high = noise - c.Low - 0.7f * c.Band;
            c.Band += svf * high;
            mix += c.Band * wind;
        }

        return mix;
    }

    private void StartTick(Channel c)
    {
        Tone tone = _tone;
        bool heavy = Rand() < tone.HeavyChance;
        // Light ticks get a log-uniform pitch between TickLow and TickHigh.
        float pitch = heavy
            ? tone.HeavyLow + (tone.HeavyHigh - tone.HeavyLow) * Rand()
            : tone.TickLow * MathF.Pow(tone.TickHigh / tone.TickLow, Rand());
        float tau = heavy
            ? tone.HeavyTauLow + (tone.HeavyTauHigh - tone.HeavyTauLow) * Rand()
            : tone.TauLow + (tone.TauHigh - tone.TauLow) * Rand() * Rand();
        float shape = Rand();
        // The cubed shape biases amplitudes toward quiet, with 12% as the minimum.
        float amp = TickGain * (heavy ? tone.HeavyAmp : tone.TickAmp) * (0.12f + 0.88f * shape * shape * shape);
        float omega = TwoPi * pitch / SampleRate;
        int k = c.Voices++;
        c.Cos[k] = MathF.Cos(omega);
        c.Sin[k] = MathF.Sin(omega);
        // Per-sample factor that reaches 1/e after tau seconds: tau 0.003 s is 132 samples, giving
        // about 0.99246.
        c.Decay[k] = MathF.Exp(-1 / (tau * SampleRate));
        c.Re[k] = amp;
        // Starting on the real axis makes the sine begin at zero, while hail ticks start at a
        // random phase.
        c.Im[k] = 0;
        c.Env[k] = amp;
    }

    private void StartHailTick(Channel c)
    {
        bool heavy = Rand() < 0.12f + 0.2f * HailSize;
        float pitch = heavy ? 220 + 380 * Rand() : (900 + 2200 * Rand()) * (1.15f - 0.4f * HailSize);
        float tau = heavy ? 0.02f + 0.03f * Rand() : 0.004f + 0.008f * Rand();
        float shape = Rand();
        float amp = HailGain * (heavy ? 0.12f : 0.07f) * (0.3f + 0.7f * shape * shape * shape) * (0.7f + 0.6f * HailSize);
        float omega = TwoPi * pitch / SampleRate;
        float angle = Rand() * TwoPi;
        int k = c.Voices++;
        c.Cos[k] = MathF.Cos(omega);
        c.Sin[k] = MathF.Sin(omega);
        c.Decay[k] = MathF.Exp(-1 / (tau * SampleRate));
        c.Re[k] = amp * MathF.Cos(angle);
        c.Im[k] = amp * MathF.Sin(angle);
        c.Env[k] = amp;
    }

    private void StartPlink(Channel c)
    {
        int k = c.Plinks++;
        c.PPhase[k] = 0;
        c.PStep[k] = TwoPi * (900 + 2600 * Rand()) / SampleRate;
        // The per-sample growth ranges from 1.00005 to 1.0002; for example 1.0001 over 1543
        // samples, about 0.035 s, raises the pitch by about 17%.
        c.PChirp[k] = 1 + (0.5f + 1.5f * Rand()) * 0.0001f;
        c.PEnv[k] = PlinkGain * (0.3f + 0.7f * Rand());
        c.PDecay[k] = MathF.Exp(-1 / ((0.01f + 0.025f * Rand()) * SampleRate));
    }

    /// <summary>Soft-clips a sample and converts it to 16-bit.</summary>
    private static short Pcm(float x)
    {
        // x / sqrt(1 + x²) maps any value into (-1, 1) and is nearly linear near 0; x = 1 gives
        // about 0.707.
        x /= MathF.Sqrt(1f + x * x);
        return (short)(x * 32767f);
    }

    /// <summary>Xorshift random number in 0..1.</summary>
    private float Rand()
    {
        // The 13/17/5 shifts keep a nonzero state nonzero.
        uint x = _rng;
        x ^= x << 13;
        x ^= x >> 17;
        x ^= x << 5;
        _rng = x;
        // The top 24 bits divided by 2^24 give a value in [0, 1) that never reaches 1.
        return (x >> 8) * (1f / 16777216f);
    }

    /// <summary>White noise in -1..1.</summary>
    private float White() => Rand() * 2f - 1f;

    /// <summary>Smooth value noise in -1..1.</summary>
    private static float Noise(float x)
    {
        int cell = (int)MathF.Floor(x);
        float f = x - cell;
        // The smoothstep weight blends the hashes at neighbouring integers, so the curve is
        // continuous with flat slope at each integer.
        float s = f * f * (3f - 2f * f);
        return Hash(cell) * (1f - s) + Hash(cell + 1) * s;
    }

    /// <summary>Integer hash mapped to -1..1.</summary>
    private static float Hash(int i)
    {
        // Int overflow wraps in the default unchecked context, and >>> shifts without sign
        // extension.
        int h = i * 374761393 + 1013904223;
        h = (h ^ (h >>> 13)) * 1274126177;
        // The low 24 bits, 0..16777215, divided by 8388607.5 and shifted by 1 give -1..1.
        return ((h ^ (h >>> 16)) & 0xFFFFFF) / 8388607.5f - 1f;
    }
}
