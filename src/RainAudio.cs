/*
 * Plays the synthesized rain through four waveOut buffers kept in unmanaged memory and refilled as
 * the driver finishes each one. Other threads only write the volatile level fields and queue
 * thunder; the audio thread copies them into the synth before every pass, so no lock is needed on
 * the hot path. SetEnabled creates a Session with its own thread, and disabling only sets that
 * session's Stop flag. The thread then keeps rendering until the synth reports silence, waits
 * briefly for queued audio, and frees everything in its finally block.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace DesktopRain;

/// <summary>
/// Drives the PCM output for <see cref="RainSynth"/> from a native audio thread, using the
/// waveOut* functions directly with an event callback.
/// </summary>
internal sealed class RainAudio : IDisposable
{
    /// <summary>
    /// With BufferCount buffers in flight, queued sound runs at most four buffer lengths behind the
    /// latest levels.
    /// </summary>
    private const int FramesPerBuffer = 2048; // ~46 ms: soft on the CPU, latency no one can feel for noise
    private const int BufferCount = 4;

    [DllImport("winmm.dll")] private static extern int waveOutOpen(out nint device, uint deviceId, ref WAVEFORMATEX format,
        nint callback, nint instance, uint flags);
    [DllImport("winmm.dll")] private static extern int waveOutPrepareHeader(nint device, nint header, uint size);
    [DllImport("winmm.dll")] private static extern int waveOutUnprepareHeader(nint device, nint header, uint size);
    [DllImport("winmm.dll")] private static extern int waveOutWrite(nint device, nint header, uint size);
    [DllImport("winmm.dll")] private static extern int waveOutReset(nint device);
    [DllImport("winmm.dll")] private static extern int waveOutClose(nint device);

    [StructLayout(LayoutKind.Sequential)]
    private struct WAVEFORMATEX
    {
        public ushort wFormatTag;
        public ushort nChannels;
        public uint nSamplesPerSec;
        public uint nAvgBytesPerSec;
        public ushort nBlockAlign;
        public ushort wBitsPerSample;
        public ushort cbSize;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WAVEHDR
    {
        public nint lpData;
        public uint dwBufferLength;
        public uint dwBytesRecorded;
        public nint dwUser;
        public uint dwFlags;
        public uint dwLoops;
        public nint lpNext;
        public nint reserved;
    }

    private const uint WAVE_MAPPER = 0xFFFFFFFF;
    private const uint CALLBACK_EVENT = 0x00050000; // the thread buffers itself, without a window handle
    /// <summary>
    /// The driver sets this bit in dwFlags when a buffer has finished playing; the loop treats it
    /// as "free to refill".
    /// </summary>
    private const int WHDR_DONE = 0x1;

    /// <summary>
    /// Each enable gets a fresh Session, so a fading thread keeps reading its own Stop flag even
    /// after a new session has started.
    /// </summary>
    private sealed class Session
    {
        public volatile bool Stop;
        public Thread? Thread;
    }

    private readonly object _gate = new();
    private volatile float _intensity;
    private volatile float _wind;
    private volatile float _hail;
    private volatile float _hailSize;
    private readonly ConcurrentQueue<(float Delay, float Distance, float Pan)> _thunder = new();
    private volatile int _surface;
    private volatile float _volume = 0.5f;
    private Session? _session;

    public float Intensity { set => _intensity = value; }
    public float Wind { set => _wind = value; }
    public float Volume { set => _volume = value; }
    public float Hail { set => _hail = value; }
    public float HailSize { set => _hailSize = value; }
    public int Surface { set => _surface = value; }

    public void SetEnabled(bool enabled)
    {
        lock (_gate)
        {
            if (enabled == (_session != null)) return;

            if (enabled)
            {
                var session = new Session();
                session.Thread = new Thread(() => Run(session)) { IsBackground = true, Name = "Desktop Rain audio", Priority = ThreadPriority.AboveNormal };
                _session = session;
                session.Thread.Start();
            }
            else
            {
                // The old thread is not stopped here; it fades out on its own while _session is
                // already null, so a new enable can start a second thread.
                _session!.Stop = true;
                _session = null;
                _thunder.Clear();
            }
        }
    }
    /// <summary>
    /// Thunder is dropped while audio is off, so nothing piles up in the queue.
    /// </summary>
    public void Thunder(float delay, float distance, float pan) { if (_session != null) _thunder.Enqueue((delay, distance, pan)); }

    /// <summary>
    /// The session is captured first because SetEnabled clears _session; the 1.5 s join covers the
    /// fade and the 600 ms drain.
    /// </summary>
    public void Dispose() { Session? session; lock (_gate) session = _session; SetEnabled(false); if (session != null) session.Thread?.Join(1500); }

    private void Run(Session session)
    {
        var format = new WAVEFORMATEX
        {
            wFormatTag = 1, // PCM
            nChannels = RainSynth.Channels,
            nSamplesPerSec = RainSynth.SampleRate,
            wBitsPerSample = RainSynth.BitsPerSample,
            nBlockAlign = RainSynth.BlockAlign,
            nAvgBytesPerSec = RainSynth.SampleRate * RainSynth.BlockAlign,
        };

        using var done = new AutoResetEvent(false);
        // The event handle acts as the callback, so the driver signals it whenever a buffer
        // completes. If opening fails, the thread ends and nothing plays.
        if (waveOutOpen(out var device, WAVE_MAPPER, ref format, done.SafeWaitHandle.DangerousGetHandle(), 0, CALLBACK_EVENT) != 0)
        {
            return;
        }

        var synth = new RainSynth();
        var pcm = new short[FramesPerBuffer * RainSynth.Channels];
        uint headerSize = (uint)Marshal.SizeOf<WAVEHDR>();
        // dwFlags is read and written in place, because the driver updates the unmanaged header
        // directly and a copied struct would not see it.
        int flagsOffset = (int)Marshal.OffsetOf<WAVEHDR>(nameof(WAVEHDR.dwFlags));
        var headers = new nint[BufferCount];

        try
        {
            for (int i = 0; i < BufferCount; i++)
            {
                headers[i] = Marshal.AllocHGlobal((int)headerSize);
                var header = new WAVEHDR { lpData = Marshal.AllocHGlobal(pcm.Length * sizeof(short)), dwBufferLength = (uint)(pcm.Length * sizeof(short)) };
                Marshal.StructureToPtr(header, headers[i], false);
                waveOutPrepareHeader(device, headers[i], headerSize);
                // Marking every prepared header as done lets the first pass fill and queue all
                // four.
                Marshal.WriteInt32(headers[i], flagsOffset, Marshal.ReadInt32(headers[i], flagsOffset) | WHDR_DONE);
            }

            // session.Stop reaches the synth only through Stopping, so the loop ends when the
            // synth goes silent, not when the flag is set.
            while (!synth.Silent)
            {
                synth.Intensity = _intensity;
                synth.Wind = _wind;
                synth.Volume = _volume;
                synth.Hail = _hail;
                synth.HailSize = _hailSize;
                synth.Surface = _surface;
                synth.Stopping = session.Stop;
                while (_thunder.TryDequeue(out var bang)) synth.AddThunder(bang.Delay, bang.Distance, bang.Pan);

                bool queued = false;
                foreach (var header in headers)
                {
                    int flags = Marshal.ReadInt32(header, flagsOffset);
                    if ((flags & WHDR_DONE) == 0) continue;

                    synth.Render(pcm);
                    Marshal.Copy(pcm, 0, Marshal.ReadIntPtr(header), pcm.Length);
                    // DONE is cleared before the write, so this header is skipped until the driver
                    // hands it back.
                    Marshal.WriteInt32(header, flagsOffset, flags & ~WHDR_DONE);
                    waveOutWrite(device, header, headerSize);
                    queued = true;
                }

                if (!queued)
                {
                    // Every buffer is still queued; the 50 ms timeout keeps levels and Stop being
                    // read even if no signal arrives.
                    done.WaitOne(50);
                }
            }

            // The remaining fade: let the output ring play out (600 ms cap).
            var timer = Stopwatch.StartNew();
            // Keeps waiting while any header still lacks DONE, meaning it is still playing.
            while (timer.ElapsedMilliseconds < 600 && Array.Exists(headers, h => (Marshal.ReadInt32(h, flagsOffset) & WHDR_DONE) == 0))
            {
                done.WaitOne(20);
            }
        }
        finally
        {
            // Reset returns every pending buffer to the application, so the headers can be
            // unprepared and freed.
            waveOutReset(device);
            foreach (var header in headers)
            {
                // A zero slot was never allocated because setup threw before reaching it.
                if (header == nint.Zero) continue;
                waveOutUnprepareHeader(device, header, headerSize);
                Marshal.FreeHGlobal(Marshal.ReadIntPtr(header));
                Marshal.FreeHGlobal(header);
            }
            waveOutClose(device);
        }
    }
}
