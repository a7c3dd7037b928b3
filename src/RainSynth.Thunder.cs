namespace DesktopRain;

internal partial class RainSynth
{
    /// <summary>Adds one sample of a strike to the left and right sums.</summary>
    private void SampleThunder(Thunder t, ref float l, ref float r)
    {
        // A delayed strike produces nothing, not even filter updates, until its delay runs out.
        if (t.Delay > 0)
        {
            t.Delay--;
            return;
        }

        // Finished strikes add nothing; Render removes them after the buffer.
        if (t.T >= t.Duration)
        {
            return;
        }

        t.T += 1f / SampleRate;

        // Envelope: the sum of the rolls, each a rise and an exponential fall.
        float env = 0f;
        for (int k = 0; k < t.Rolls; k++)
        {
            float age = t.T - t.At[k];
            if (age > 0f)
            {
                env += t.Amp[k] * (1f - MathF.Exp(-age / t.Attack[k])) * MathF.Exp(-age / t.Decay[k]);
            }
        }

        // Linear fade over the last second so the strike ends without a click at Duration.
        env *= MathF.Min(1f, t.Duration - t.T);

        // Separate noise per side keeps the rumble wide; the crack below reuses the same two
        // samples.
        float noiseL = White();
        float noiseR = White();
        t.L1 += t.Lp * (noiseL - t.L1);
        t.L2 += t.Lp * (t.L1 - t.L2);
        t.L3 += t.Lp * (t.L2 - t.L3);
        t.R1 += t.Lp * (noiseR - t.R1);
        t.R2 += t.Lp * (t.R1 - t.R2);
        t.R3 += t.Lp * (t.R2 - t.R3);
        t.HpL = t.Hp * (t.HpL + t.L3 - t.HpPrevL);
        t.HpPrevL = t.L3;
        t.HpR = t.Hp * (t.HpR + t.R3 - t.HpPrevR);
        t.HpPrevR = t.R3;
        l += t.HpL * env * t.Gain * t.Left;
        r += t.HpR * env * t.Gain * t.Right;

        // The crack and boom run only for the first 1.2 s; beyond that their exponentials are
        // negligible.
        if (t.Crack > 0f && t.T < 1.2f)
        {
            // Crack: highpassed noise with a fast decay, plus random sparks.
            t.CrackL = 0.85f * (t.CrackL + noiseL - t.CrackPrevL);
            t.CrackPrevL = noiseL;
            t.CrackR = 0.85f * (t.CrackR + noiseR - t.CrackPrevR);
            t.CrackPrevR = noiseR;
            float crack = MathF.Exp(-t.T / 0.09f) * t.Crack;
            float fade = MathF.Exp(-t.T / 0.3f);
            // Spark odds fall with the same 0.3 s fade as their strength, so sparks thin out as
            // well as soften.
            if (Rand() < 0.015f * fade)
            {
                t.Spark = (0.4f + 0.6f * Rand()) * fade;
            }

            crack += t.Spark * t.Crackle;
            t.Spark *= SparkDecay;
            l += t.CrackL * crack * t.Left;
            r += t.CrackR * crack * t.Right;

            // Boom: a low sine with a 10 ms rise and a 0.4 s fall.
            t.BoomPhase += t.BoomStep;
            float boom = MathF.Sin(t.BoomPhase) * t.Boom * (1f - MathF.Exp(-t.T / 0.01f)) * MathF.Exp(-t.T / 0.4f);
            l += boom * t.Left;
            r += boom * t.Right;
        }
    }
}
