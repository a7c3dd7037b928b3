namespace DesktopRain;

internal partial class RainSynth
{
    /// <summary>One stereo channel's filter state and voices.</summary>
    private sealed class Channel
    {
        // Pink noise filter state.
        public float B0;
        /// <summary>
        /// Together with B0 approximates a pink slope from white noise.
        /// </summary>
        public float B1;
        public float B2;

        // Hiss highpass and lowpass state.
        public float Hp;
        public float HpPrev;
        public float Lp;

        // Body lowpasses and highpass, then the wind bandpass.
        public float Body1;
        public float Body2;
        public float BodyHp;
        public float BodyPrev;
        /// <summary>
        /// Low and Band are the state-variable filter; Band is the output.
        /// </summary>
        public float Low;
        public float Band;

        /// <summary>Active impact voices and plinks.</summary>
        public int Voices;
        /// <summary>
        /// Active counts; slots at or beyond these indices are stale and ignored.
        /// </summary>
        public int Plinks;

        // Impact voices: damped phasors.
        public readonly float[] Re = new float[MaxVoices];
        /// <summary>
        /// Parallel arrays indexed by voice; all six must move together on removal.
        /// </summary>
        public readonly float[] Im = new float[MaxVoices];
        public readonly float[] Cos = new float[MaxVoices];
        public readonly float[] Sin = new float[MaxVoices];
        public readonly float[] Decay = new float[MaxVoices];
        public readonly float[] Env = new float[MaxVoices];

        // Plinks: chirping sine pings.
        public readonly float[] PPhase = new float[MaxPlinks];
        /// <summary>
        /// Phase step per sample in radians, multiplied by PChirp every sample.
        /// </summary>
        public readonly float[] PStep = new float[MaxPlinks];
        public readonly float[] PChirp = new float[MaxPlinks];
        public readonly float[] PEnv = new float[MaxPlinks];
        public readonly float[] PDecay = new float[MaxPlinks];
    }
}
