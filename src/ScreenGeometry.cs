using System.Runtime.InteropServices;
using System.Numerics;
using System.Text;

namespace DesktopRain;

/// <summary>
/// The screen geometry the rain works with: columns the rain lands on, columns
/// it may appear in, windows it can settle on, and which part of the desktop it
/// may use.
/// </summary>
sealed class ScreenGeometry
{
    public const int MaxOccluders = 64;
    public const int Bucket = 8; // screen columns per landing spot
    public int Left;
    public int Top;
    public int Width;
    public int Height;
    public float Scale = 1f;
    public float[] Ceil = Array.Empty<float>();   // highest point of any monitor at this column
    public float[] Floor = Array.Empty<float>();  // lowest point of the working area here
    public float[] Ledge = Array.Empty<float>();  // top of a window that could stop the rain
    public float[] Eave = Array.Empty<float>();   // a window's underside with clear air under it
    public bool[] BucketOn = Array.Empty<bool>();
    public Vector4[] MonitorRects = Array.Empty<Vector4>(); // monitor area, screen-local left/top/right/bottom
    public Vector4[] WorkRects = Array.Empty<Vector4>();    // working area, same layout
    public bool[] MonitorOn = Array.Empty<bool>();
    public string[] MonitorNames = Array.Empty<string>();
    public float MonitorMegapixels;
    public int Buckets;
    public int PrimaryMonitor;
    public Vector4[] Excluded = Array.Empty<Vector4>();   // monitors that are switched off
    public readonly Vector4[] Occluders = new Vector4[MaxOccluders]; // screen-local, for the overlay
    public int OccluderCount;
    public bool TaskbarHidden;
    public bool UmbrellaUp;                 // shelters the overlay from the rain
    public Vector2 Cursor;                  // where the cursor sits, screen-local

    /// <summary>The umbrella's rounded top, in the overlay's own co-ordinates.</summary>
    public float UmbrellaRadius => 32f * Scale;

    /// <summary>Where the umbrella's round top sits — slightly above the cursor.</summary>
    public Vector2 UmbrellaCentre => Cursor + new Vector2(0f, -16f * Scale);

    /// <summary>
    /// Height of the umbrella's rounded top at a column, or <c>false</c> where it
    /// isn't there.
    /// </summary>
    public bool UmbrellaTop(float x, out float y)
    {
        y = 0f;
        if (!UmbrellaUp)
            return false;
        Vector2 c = UmbrellaCentre;
        float r = UmbrellaRadius;
        float dx = x - c.X;
        if (MathF.Abs(dx) >= r)
            return false;
        // The 0.55 factor flattens the half-circle into a shallow dome; with Scale 1 the top sits
        // 32 × 0.55 = 17.6 pixels above the centre.
        y = c.Y - MathF.Sqrt(r * r - dx * dx) * 0.55f;
        return true;
    }

    nint _self;
    readonly Native.EnumWindowsProc _onWindow;
    readonly Native.MonitorEnumProc _onMonitor;
    readonly List<(Native.RECT Monitor, Native.RECT Work, bool Primary, string Name)> _monitors = new();
    readonly List<(Native.RECT Rect, bool Rain)> _windows = new();
    readonly StringBuilder _className = new StringBuilder(64);
    string[] _disabled = Array.Empty<string>();
    string _signature = "";

    public ScreenGeometry()
    {
        _onWindow = OnWindow;
        _onMonitor = OnMonitor;
    }

    /// <summary>
    /// Clamps to the first or last bucket, so a point left of the screen or past its right edge
    /// still maps to a valid index; with Buckets zero this would return -1.
    /// </summary>
    public int BucketOf(float x) { int b = (int)(x / Bucket); return b < 0 ? 0 : (b >= Buckets ? Buckets - 1 : b); }
    /// <summary>
    /// Before any layout is built every column may spawn; after that only columns over an enabled
    /// monitor may.
    /// </summary>
    public bool SpawnAllowed(float x) => BucketOn.Length == 0 || BucketOn[BucketOf(x)];

    /// <summary>Re-reads monitor positions and the working areas. Returns false when
    /// nothing has changed, so a tick can skip the rest of the work.</summary>
    public bool RefreshMonitors()
    {
        _monitors.Clear();
        // The callback refills _monitors; it is held in a field so the delegate outlives the
        // native call.
        Native.EnumDisplayMonitors(0, 0, _onMonitor, 0);
        var screen = new Native.RECT(
            Native.GetSystemMetrics(Native.SM_XVIRTUALSCREEN),
            Native.GetSystemMetrics(Native.SM_YVIRTUALSCREEN), 0, 0);
        screen.Right = screen.Left + Native.GetSystemMetrics(Native.SM_CXVIRTUALSCREEN);
        screen.Bottom = screen.Top + Native.GetSystemMetrics(Native.SM_CYVIRTUALSCREEN);

        // The signature decides whether to rebuild.
        var sig = new StringBuilder();
        sig.Append($"{screen.Left},{screen.Top},{screen.Right},{screen.Bottom}");
        foreach (var m in _monitors)
            sig.Append($"|{m.Name},{m.Monitor.Left},{m.Monitor.Top},{m.Monitor.Right},{m.Monitor.Bottom},{m.Work.Left},{m.Work.Top},{m.Work.Right},{m.Work.Bottom}");
        string signature = sig.ToString();
        if (signature == _signature)
            return false;           // monitors are unchanged — no rebuild needed
        _signature = signature;

        SetLayout(screen, _monitors.ToArray());
        return true;
    }

    /// <summary>Builds the layout from measurements.</summary>
    public void SetLayout(Native.RECT screen, IReadOnlyList<(Native.RECT Monitor, Native.RECT Work, bool Primary, string Name)> monitors)
    {
        Left = screen.Left;
        Top = screen.Top;
        Width = Math.Max(1, screen.Width);
        Height = Math.Max(1, screen.Height);
        // Rounds up so a partial last bucket is kept: 1925 pixels wide gives 241 buckets.
        Buckets = (Width + Bucket - 1) / Bucket;

        Ceil = new float[Buckets];
        Floor = new float[Buckets];
        Ledge = new float[Buckets];
        Eave = new float[Buckets];
        BucketOn = new bool[Buckets];
        // Infinity means no ledge or eave in that column; every later minimum and test relies on
        // it.
        Array.Fill(Ledge, float.PositiveInfinity);
        Array.Fill(Eave, float.PositiveInfinity);
        int count = monitors.Count;
        MonitorRects = new Vector4[count];
        WorkRects = new Vector4[count];
        MonitorNames = new string[count];
        MonitorOn = new bool[count];

        float primaryHeight = 0;
        for (int m = 0; m < count; m++)
        {
            var (mon, work, primary, name) = monitors[m];
            if (TaskbarHidden)
                work = mon;     // the whole surface is ours when the taskbar is hidden
            MonitorRects[m] = new Vector4(mon.Left - Left, mon.Top - Top, mon.Right - Left, mon.Bottom - Top);
            WorkRects[m] = new Vector4(work.Left - Left, work.Top - Top, work.Right - Left, work.Bottom - Top);
            MonitorNames[m] = name;
            // The first monitor stands in until the primary one is found, so scaling still works
            // when none is flagged primary.
            if (primary || primaryHeight == 0)
            { primaryHeight = mon.Height; if (primary) PrimaryMonitor = m; }
        }

        // Sizes in pixels are quoted for a 1080-pixel-high monitor; scale them
        // with the primary monitor, within limits.
        Scale = Math.Clamp(primaryHeight / 1080f, 0.6f, 3f);

        for (int b = 0; b < Buckets; b++)
        {
            // Samples the middle of the bucket: bucket 3 with Left 0 is tested at x = 28.
            int x = Left + b * Bucket + Bucket / 2;
            float bestTop = float.PositiveInfinity, bestBottom = float.NegativeInfinity;
            foreach (var (mon, work, _, _) in monitors)
            {
                if (x < mon.Left || x >= mon.Right)
                    continue;
                bestTop = Math.Min(bestTop, mon.Top - Top);
                // Where the sample column lies outside this monitor's working area, the monitor
                // bottom is used, so the taskbar's edge only counts over the taskbar itself.
                int floor = TaskbarHidden || x < work.Left || x >= work.Right ? mon.Bottom : work.Bottom;
                bestBottom = Math.Max(bestBottom, floor - Top);
            }
            // Columns no monitor covers fall back to the full virtual screen height.
            Ceil[b] = float.IsInfinity(bestTop) ? 0 : bestTop;
            Floor[b] = float.IsInfinity(bestBottom) ? Height : bestBottom;
        }

        ApplyDisabled();
    }

    public void SetDisabledMonitors(string[] names)
    {
        // Skips the rebuild when the same names arrive again in the same order.
        if (names.AsSpan().SequenceEqual(_disabled))
            return;
        _disabled = names;
        ApplyDisabled();
    }

    /// <summary>Turns switched-off monitors into exclusion areas. Buckets with no
    /// enabled monitor are off.</summary>
    void ApplyDisabled()
    {
        var excluded = new List<Vector4>();
        MonitorMegapixels = 0;
        for (int m = 0; m < MonitorRects.Length; m++)
        {
            // Matching is by device name, so a disabled monitor stays off across a layout rebuild
            // as long as its name is unchanged.
            MonitorOn[m] = Array.IndexOf(_disabled, MonitorNames[m]) < 0;
            Vector4 r = MonitorRects[m];
            if (MonitorOn[m])
                MonitorMegapixels += (r.Z - r.X) * (r.W - r.Y) / 1_000_000f;
            else
                excluded.Add(r);
        }
        Excluded = excluded.ToArray();

        for (int b = 0; b < Buckets; b++)
        {
            float x = b * Bucket + Bucket / 2f;
            BucketOn[b] = false;
            for (int m = 0; m < MonitorRects.Length && !BucketOn[b]; m++)
                BucketOn[b] = MonitorOn[m] && x >= MonitorRects[m].X && x < MonitorRects[m].Z;
        }

        // With no monitors enumerated the whole virtual screen counts, so anything sized by
        // megapixels never sees zero.
        if (MonitorRects.Length == 0)
            MonitorMegapixels = (float)Width * Height / 1_000_000f;
    }

    public void RefreshWindows(nint self)
    {
        _self = self;
        _windows.Clear();
        Native.EnumWindows(_onWindow, 0);

        Array.Fill(Ledge, float.PositiveInfinity);
        Array.Fill(Eave, float.PositiveInfinity);

        // Only the first 64 windows in z-order reach the overlay; ledges and eaves below still use
        // every window.
        OccluderCount = Math.Min(_windows.Count, MaxOccluders);
        for (int i = 0; i < OccluderCount; i++)
        {
            var w = _windows[i].Rect;
            Occluders[i] = new Vector4(w.Left - Left, w.Top - Top, w.Right - Left, w.Bottom - Top);
        }

        for (int wi = 0; wi < _windows.Count; wi++)
        {
            var (w, rain) = _windows[wi];
            if (!rain)
                continue;
            float wt = w.Top - Top, wb = w.Bottom - Top;
            // Uses Right - 1 because Right is exclusive, so a window ending exactly on a bucket
            // boundary doesn't claim the next bucket.
            int b0 = Math.Max(0, (w.Left - Left) / Bucket), b1 = Math.Min(Buckets - 1, (w.Right - 1 - Left) / Bucket);

            for (int b = b0; b <= b1; b++)
            {
                int x = Left + b * Bucket + Bucket / 2;
                if (x < w.Left || x >= w.Right)
                    continue;
                // The highest uncovered window top in range becomes the ledge.
                if (wt < Ledge[b] && wt > Ceil[b] + 6 && wt < Floor[b] - 6 && !Covered(wi, x, w.Top))
                    Ledge[b] = wt;
                // The first window underside found here that nothing above covers,
                // on both sides of its edge, becomes the eave.
                if (float.IsPositiveInfinity(Eave[b]) && wb > Ceil[b] + 8 && wb < Floor[b] - 8
                    && !Covered(wi, x, w.Bottom - 1) && !Covered(wi, x, w.Bottom))
                    Eave[b] = wb;
            }
        }
    }

    /// <summary>Whether a window earlier in the z-order covers this point, which means
    /// the window being considered isn't the one the user would see here.</summary>
    bool Covered(int index, int x, int y)
    {
        // EnumWindows lists top windows first, so only windows before this index can sit over it.
        for (int i = 0; i < index; i++)
        {
            var r = _windows[i].Rect;
            if (x >= r.Left && x < r.Right && y >= r.Top && y < r.Bottom)
                return true;
        }
        return false;
    }

    public bool IsFullscreenAppActive(nint self)
    {
        nint fg = Native.GetForegroundWindow();
        if (fg == 0 || fg == self)
            return false;

        string cls = ClassOf(fg);
        // The desktop and taskbar windows never count as fullscreen apps, even though they span
        // the monitor.
        if (cls == "Progman" || cls == "WorkerW" || cls == "Shell_TrayWnd" || cls == "Shell_SecondaryTrayWnd")
            return false;
        if (IsShell(fg))
            return false;

        long style = Native.GetWindowLongPtr(fg, Native.GWL_STYLE).ToInt64();
        if ((style & Native.WS_CAPTION) == Native.WS_CAPTION)
            return false;   // a window with a title bar

        if (!Native.GetWindowRect(fg, out var wr))
            return false;
        var mi = new Native.MONITORINFO { cbSize = Marshal.SizeOf<Native.MONITORINFO>() };
        if (!Native.GetMonitorInfo(Native.MonitorFromWindow(fg, Native.MONITOR_DEFAULTTONEAREST), ref mi))
            return false;
        var mr = mi.rcMonitor;
        // Covering the whole monitor, with no title bar, is what counts as fullscreen here.
        return wr.Left <= mr.Left && wr.Top <= mr.Top && wr.Right >= mr.Right && wr.Bottom >= mr.Bottom;
    }

    bool OnMonitor(nint monitor, nint hdc, ref Native.RECT rect, nint data)
    {
        var info = new Native.MONITORINFOEX { cbSize = Marshal.SizeOf<Native.MONITORINFOEX>() };
        if (Native.GetMonitorInfoEx(monitor, ref info))
            _monitors.Add((info.rcMonitor, info.rcWork, (info.dwFlags & Native.MONITORINFOF_PRIMARY) != 0, info.szDevice));
        return true;
    }

    bool OnWindow(nint hwnd, nint lParam)
    {
        if (hwnd == _self || !Native.IsWindowVisible(hwnd) || Native.IsIconic(hwnd))
            return true;

        // Cloaked windows are invisible yet pass most checks.
        if (Native.DwmGetWindowAttribute(hwnd, Native.DWMWA_CLOAKED, out int cloaked, 4) == 0 && cloaked != 0)
            return true;

        long ex = Native.GetWindowLongPtr(hwnd, Native.GWL_EXSTYLE).ToInt64();
        if ((ex & Native.WS_EX_LAYERED) != 0)
        {
            // Click-through overlays and fully transparent layered windows are skipped.
            if ((ex & Native.WS_EX_TRANSPARENT) != 0)
                return true;
            if (Native.GetLayeredWindowAttributes(hwnd, out _, out byte alpha, out uint flags)
                && (flags & Native.LWA_ALPHA) != 0 && alpha == 0)
                return true;
        }

        Native.RECT r;
        // Prefers DWM frame bounds, which leave out the invisible resize border; falls back to the
        // window rectangle, and skips the window if both fail.
        if (Native.DwmGetWindowAttribute(hwnd, Native.DWMWA_EXTENDED_FRAME_BOUNDS, out r,
                Marshal.SizeOf<Native.RECT>()) != 0 && !Native.GetWindowRect(hwnd, out r))
            return true;
        // Tiny windows such as tooltips and stubs are ignored.
        if (r.Width < 48 || r.Height < 24)
            return true;

        string cls = ClassOf(hwnd);
        if (cls == "Progman" || cls == "WorkerW")
            return true;

        // Tool windows and taskbars still block and occlude but never get rain on them.
        bool rain = !((ex & Native.WS_EX_TOOLWINDOW) != 0 || cls == "Shell_TrayWnd" || cls == "Shell_SecondaryTrayWnd");
        _windows.Add((r, rain));
        return true;
    }

    static bool IsShell(nint hwnd)
    {
        uint shellPid, pid;
        Native.GetWindowThreadProcessId(Native.GetShellWindow(), out shellPid);
        Native.GetWindowThreadProcessId(hwnd, out pid);
        // A zero shell process id means no shell is running, so nothing is treated as shell.
        return shellPid != 0 && pid == shellPid;
    }

    string ClassOf(nint hwnd)
    {
        _className.Clear();
        Native.GetClassName(hwnd, _className, _className.Capacity);
        return _className.ToString();
    }
}
