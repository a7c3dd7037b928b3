namespace DesktopRain;

internal partial class RainSynth
{
    /// <summary>One tone per surface, indexed by Surface.</summary>
    private static readonly Tone[] Tones =
    [
        new Tone(1400, 6720, 0.0005f, 0.003f, 0.03f, 0.07f, 500, 1900, 0.004f, 0.014f, 0.06f,
            1f, 7000, 1f, 1f, 1f),
        new Tone(2500, 8000, 0.0003f, 0.0015f, 0.05f, 0.1f, 1800, 3500, 0.002f, 0.005f, 0.07f,
            0.7f, 4000, 0.3f, 0.9f, 0.6f),
        new Tone(1800, 5000, 0.008f, 0.03f, 0.012f, 0.2f, 500, 1200, 0.03f, 0.08f, 0.03f,
            0.8f, 9000, 0f, 0.35f, 1f),
        new Tone(150, 500, 0.01f, 0.025f, 0.036f, 0.15f, 90, 220, 0.025f, 0.045f, 0.054f,
            0.45f, 2500, 0f, 0.3f, 0.8f),
        new Tone(1000, 4500, 0.001f, 0.004f, 0.02f, 0.12f, 600, 1600, 0.006f, 0.02f, 0.055f,
            1f, 6000, 1.5f, 1.2f, 1.4f),
    ];

    /// <summary>One surface's whole voice: tick and heavy-drop pitch ranges,
    /// decay times and levels, hiss level and lowpass, plink, rate and wind
    /// scales.</summary>
    private readonly record struct Tone(
        float TickLow, float TickHigh,
        float TauLow, float TauHigh, float TickAmp,
        float HeavyChance, float HeavyLow, float HeavyHigh,
        float HeavyTauLow, float HeavyTauHigh, float HeavyAmp,
        float Hiss, float Lowpass,
        float Plinks, float Rate, float WindScale);
}
