using System.Runtime.InteropServices;
using System.Text;

namespace DesktopRain;

/// <summary>
/// Loops the custom sound file through MCI (winmm), which decodes MP3 and plays asynchronously,
/// so starting the sound never blocks the caller.
/// </summary>
internal sealed class CustomSound : IDisposable
{
    /// <summary>
    /// The MCI device is addressed by this alias in every command, so only one sound can be open at
    /// a time.
    /// </summary>
    private const string Alias = "desktoprainsound";
    private string? _open;
    private int _volume = -1;

    [DllImport("winmm.dll", EntryPoint = "mciSendString", CharSet = CharSet.Unicode)]
    private static extern int mciSendString(string command, StringBuilder? result, int resultLength, IntPtr callback);

    public bool Play(string path, float volume)
    {
        // Reopening only when the path changes lets this be called every frame just to adjust
        // volume.
        if (_open != path)
        {
            Stop();
            if (mciSendString("open \"" + path + "\" type mpegvideo alias " + Alias, null, 0, IntPtr.Zero) != 0) return false;
            _open = path;
            _volume = -1;                                   // fresh device, fresh volume
            mciSendString("play " + Alias + " repeat", null, 0, IntPtr.Zero);
        }

        // MCI volume runs 0 to 1000; 0.5 becomes 500, and the clamp keeps out-of-range input in
        // that span.
        var v = (int)(Math.Clamp(volume, 0f, 1f) * 1000);
        // Sending setaudio only on change avoids an MCI round trip on every call.
        if (v != _volume)
        {
            mciSendString($"setaudio {Alias} volume to {v}", null, 0, IntPtr.Zero);
            _volume = v;
        }
        return true;
    }

    public void Stop()
    {
        // Closing an alias that was never opened is skipped, so Stop can be called repeatedly.
        if (_open == null) return;
        mciSendString("close " + Alias, null, 0, IntPtr.Zero);
        _open = null;
    }

    public void Dispose() => Stop();
}
