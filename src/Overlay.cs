using System.Diagnostics;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows.Forms;
using Vortice.Direct3D11;
using Vortice.DirectComposition;
using Vortice.DXGI;
using VDXGI = Vortice.DXGI;

namespace DesktopRain;

/// <summary>
/// The transparent window that everything visible happens on: the raindrops, the clouds, the
/// fog. Mouse clicks pass through it to whatever is underneath.
/// </summary>
internal sealed class Overlay : IDisposable
{
    /// <summary>The code of this computer that a paid licence is bound to.</summary>
    private static readonly string GuardPc = Licence.Paid
        ? Licence.MachineCode(Licence.ReadMachineId()) : "";

    /// <summary>The last key that was checked, and the id it was signed for.</summary>
    private static (string Key, string Id)? _keyChecked;

    /// <summary>The licence belongs to this character of computer.</summary>
    private static bool LicenceAllows()
    {
        // A missing guard means the free edition, and before Until the key is not yet required.
        // Both allow the weather without checking any signature.
        var guard = Licence.CurrentGuard();
        if (guard == null || DateTime.UtcNow < guard.Until) return true; // free, or still earned

        // Checking the signature is costly, so its result is cached per key. A new key string
        // forces a fresh check, and the same key reuses the stored id.
        if (_keyChecked?.Key != guard.Key)
            _keyChecked = (guard.Key, LicenceId(guard.Key, GuardPc));

        var id = _keyChecked.Value.Id;
        // A key that fails verification gives a null id. A key whose id appears in the revoked
        // list is refused even though its signature holds.
        return id != null && !guard.Revoked.Contains(id);
    }

    /// <summary>
    /// Who a key was signed for, when the signature holds and the key was signed for this
    /// computer; otherwise null.
    /// </summary>
    internal static string LicenceId(string key, string pc)
    {
        // This decodes base64url: '-' and '_' map back to '+' and '/', and the missing '=' padding
        // is restored before decoding.
        byte[] Bytes(string b64url)
        {
            var s = b64url.Replace('-', '+').Replace('_', '/');
            // Padding rounds the length up to a multiple of 4. For example, 22 characters gets (4
            // - 2) % 4 = 2 '=' added, and 24 characters gets (4 - 0) % 4 = 0.
            return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
        }
        // Machine codes are compared loosely. Case, dashes and spaces are ignored, and O/I/L are
        // read as 0/1/1, so a code typed by hand with those look-alike letters still matches.
        static string Code(string h) => h.ToUpperInvariant().Replace("-", "").Replace(" ", "")
            .Replace('O', '0').Replace('I', '1').Replace('L', '1');

        try
        {
            var parts = key.Split('.');
            // A key is exactly three dot-separated parts, and the first must be the literal "DR1".
            // Anything else is rejected before any decoding.
            if (parts.Length != 3 || parts[0] != "DR1") return null;
            var body = Bytes(parts[1]);
            using var ek = System.Security.Cryptography.ECDsa.Create();
            ek.ImportFromPem("""
                -----BEGIN PUBLIC KEY-----
                MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEu3fACNqEv+Wo3Xe9EiBrRFOixinf
                NkSjgjQMn4hMb38GZEF3uHYblfy7ltvOvIFsIToiZjJJEQgpNhg3Ncc1fQ==
                -----END PUBLIC KEY-----
                """);
            // The signature covers the decoded body bytes, not the base64 text. The JSON is parsed
            // only after the signature holds.
            if (!ek.VerifyData(body, Bytes(parts[2]), System.Security.Cryptography.HashAlgorithmName.SHA256))
                return null;
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            // A missing "pc" or "id" property throws, and the catch below turns that into null.
            return Code(root.GetProperty("pc").GetString() ?? "") == Code(pc)
                ? root.GetProperty("id").GetString() : null;
        }
        catch
        {
            return null; // not a key the server signed
        }
    }

    private const string WindowClass = "DesktopRainOverlay";
    private const uint WM_DISPLAYCHANGE = 0x007E;
    private const uint WM_DPICHANGED = 0x02E0;

    private readonly Thread _thread;
    private readonly ScreenGeometry _geometry = new();
    private readonly RainScene _scene = new(0);
    private readonly RainAudio _audio;
    private volatile Settings _settings;
    private volatile bool _quit;
    private volatile bool _menuOpen;
    private volatile bool _ownSound;
    private bool _layoutDirty;

    private nint _hwnd;
    private Native.WndProc? _wndProc;
    private RainRenderer? _renderer;
    private IDXGISwapChain1? _swapChain;
    private ID3D11RenderTargetView? _target;
    private IDCompositionDevice? _composition;
    private IDCompositionTarget? _compositionTarget;
    private IDCompositionVisual? _visual;
    private int _width, _height;

    public event Action<Exception>? Failed;

    public Overlay(Settings settings, RainAudio audio)
    {
        _settings = settings;
        _audio = audio;
        _scene.Thunder += (delay, distance, pan) =>
        {
            if (_settings.ThunderSound) _audio.Thunder(delay, distance, pan);
        };
        _thread = new Thread(Run) { IsBackground = true, Name = "Desktop Rain renderer" };
    }

    public void Start() => _thread.Start();
    public void Apply(Settings settings) => _settings = settings;
    public bool MenuOpen { set => _menuOpen = value; }
    public bool OwnSound { set => _ownSound = value; }

    /// <summary>True when this is the Windows screensaver rather than the tray app.</summary>
    public bool IsScreensaver { get; init; }

    public void Dispose()
    {
        _quit = true;
        if (_thread.IsAlive) _thread.Join(3000);
    }

    private void Run()
    {
        try
        {
            _geometry.TaskbarHidden = IsScreensaver;
            _geometry.RefreshMonitors();
            CreateWindow();
            CreateGraphics();
            Loop();
        }
        catch (Exception ex)
        {
            Failed?.Invoke(ex);
        }
        finally
        {
            ReleaseGraphics();
            if (_hwnd != nint.Zero) Native.DestroyWindow(_hwnd);
        }
    }

    /// <summary>
    /// What a licence that has run out shows and does. The real settings stay untouched
    /// underneath, so the moment a key is accepted again the rain returns exactly as it was.
    /// </summary>
    public static Settings ClearSky(Settings s)
    {
        var clear = s.Clone();
        clear.Weather = Weather.Clear;
        clear.SkyCover = SkyCover.Clear;
        clear.Lightning = false;
        clear.Fog = FogLevel.Off;
        clear.Leaves = LeafAmount.Off;
        return clear;
    }

    private void Loop()
    {
        var clock = Stopwatch.StartNew();
        // lastMonitors starts at 2 because Run already refreshed the monitors just before the
        // loop, so the first timed refresh can wait.
        double last = 0, lastMonitors = 2, lastFullscreen = 0, lastBattery = 0, lastWindows = 0, lastGuard = 0, lastTopmost = 0;
        bool presented = false, fullscreen = false, onBattery = false, allowed = true;
        Settings limited = null;
        Settings lastShown = null;
        var occluders = new Vector4[64];

        while (!_quit)
        {
            PumpMessages();
            double now = clock.Elapsed.TotalSeconds;
            // dt is capped at 50 ms, so a stall such as a hidden window, a sleep or a debugger
            // pause advances the scene by at most one small step instead of a jump.
            float dt = (float)Math.Clamp(now - last, 0.0, 0.05);
            last = now;

            var settings = _settings;

            // The licence is checked at most once a minute. The first pass checks straight away
            // because lastGuard starts at 0.
            if (now >= lastGuard)
            {
                lastGuard = now + 60;
                allowed = LicenceAllows();
            }

            if (!allowed)
            {
                // The clear-sky copy is rebuilt only when a different settings object arrives.
                // Apply swaps the whole object, so a reference comparison detects every change.
                if (!ReferenceEquals(lastShown, settings)) limited = ClearSky(settings);
                lastShown = settings;
                settings = limited;
            }

            // A WM_DISPLAYCHANGE sets _layoutDirty for an immediate refresh. Otherwise monitors
            // are polled every 2 s, and Relayout runs only when RefreshMonitors reports a change.
            if (_layoutDirty || now >= lastMonitors)
            {
                _layoutDirty = false;
                lastMonitors = now + 2.0;
                if (_geometry.RefreshMonitors()) Relayout();
            }
            // This runs every frame, so a change to DisabledMonitors takes effect without waiting
            // for a monitor poll.
            _geometry.SetDisabledMonitors(settings.DisabledMonitors);

            if (now >= lastFullscreen)
            {
                lastFullscreen = now + 0.5;
                // A screensaver fills the whole screen by design; acting on fullscreen detection there would stop it immediately.
                fullscreen = !IsScreensaver && ((settings.PauseInFullscreen && _geometry.IsFullscreenAppActive(_hwnd))
                             || Screensaver.IsRunning());
            }

            if (now >= lastBattery)
            {
                lastBattery = now + 5.0;
                // Mono's X11 driver has no power status, and a machine that can't tell runs on mains.
                try { onBattery = SystemInformation.PowerStatus.PowerLineStatus == PowerLineStatus.Offline; }
                catch (NotImplementedException) { onBattery = false; }
            }
            bool compact = onBattery && settings.OnBattery == BatteryMode.SaveEnergy;
            bool freeze = onBattery && settings.OnBattery == BatteryMode.Pause;

            // Window rectangles are needed only for splashes, for rain drawn behind windows, or
            // for drips. Otherwise the enumeration is skipped entirely.
            bool needsWindows = settings.SplashOnWindows || !settings.InFrontOfWindows || settings.Drips;
            if (needsWindows && now >= lastWindows)
            {
                // In front of windows the rectangles only feed splashes and drips, so 15 Hz is
                // enough. Behind windows they occlude the rain and must follow window moves at 60
                // Hz.
                double interval = settings.InFrontOfWindows ? 1.0 / 15.0 : 1.0 / 60.0;
                lastWindows = now + interval;
                _geometry.RefreshWindows(_hwnd);
            }

            UpdateUmbrella(settings);

            if (fullscreen) _scene.Clear();

            _scene.Update(dt, settings, _geometry, !settings.Paused && !fullscreen && !freeze);

            bool playing = settings.Sound && !_ownSound;
            _audio.Intensity = playing ? _scene.SoundLevel : 0;
            _audio.Wind = playing ? _scene.WindStrength : 0;
            _audio.Hail = playing ? _scene.HailLevel : 0;
            _audio.HailSize = _scene.HailSoundSize;
            _audio.Surface = (int)settings.Surface;

            // The check uses the scene state after Update, so a pause or fullscreen clear leads
            // here once the last drops are gone.
            if (_scene.IsIdle)
            {
                // Nothing to draw, and nothing coming. Hide the window: the compositor then has
                // nothing of this process to blend.
                if (presented)
                {
                    // A cleared frame is presented before hiding, so that showing the window again
                    // does not flash the last rain frame.
                    _renderer!.Clear(_target!);
                    _swapChain!.Present(1);
                    Native.ShowWindow(_hwnd, Native.SW_HIDE);
                    presented = false;
                }
                Thread.Sleep(50);
                continue;
            }

            if (!presented || now >= lastTopmost)
            {
                // Raised back to the top every two seconds, except while the menu is open.
                if (!presented)
                {
                    Native.ShowWindow(_hwnd, Native.SW_SHOWNOACTIVATE);
                }
                // While the tray menu is open, re-raising the overlay would put it above the menu.
                if (!_menuOpen)
                    Native.SetWindowPos(_hwnd, Native.HWND_TOPMOST, 0, 0, 0, 0,
                        Native.SWP_NOSIZE | Native.SWP_NOMOVE | Native.SWP_NOACTIVATE);
                presented = true;
                lastTopmost = now + 2;
            }

            _scene.Build(settings, _geometry);

            int occluderCount = 0;
            foreach (var x in _geometry.Excluded)
                if (occluderCount < occluders.Length) occluders[occluderCount++] = x;
            // Behind the windows, the windows themselves occlude the rain.
            if (!settings.InFrontOfWindows)
                for (int i = 0; i < _geometry.OccluderCount && occluderCount < occluders.Length; i++)
                    occluders[occluderCount++] = _geometry.Occluders[i];

            // On battery with SaveEnergy, presenting every second vblank roughly halves the frame
            // rate.
            Present(occluders.AsSpan(0, occluderCount), syncInterval: compact ? 2u : 1u);
        }
    }

    private void UpdateUmbrella(Settings s)
    {
        _geometry.UmbrellaUp = false;
        if (!s.Umbrella || !Native.GetCursorPos(out var p)) return;

        // X is relative to the virtual screen: a monitor left of the origin has negative
        // device coordinates, and the hit test is in relative space.
        var cursor = new Vector2(p.X - _geometry.Left, p.Y - _geometry.Top);
        _geometry.Cursor = cursor;
        // The umbrella opens only when the cursor is inside the overlay and over a region where
        // rain may spawn.
        _geometry.UmbrellaUp = cursor.X >= 0 && cursor.Y >= 0
                               && cursor.X < _geometry.Width && cursor.Y < _geometry.Height
                               && _geometry.SpawnAllowed(cursor.X);
    }

    private void Present(ReadOnlySpan<Vector4> occluders, uint syncInterval)
    {
        _renderer!.Draw(_target!, _width, _height, _scene, occluders);
        var presented = _swapChain!.Present(syncInterval);
        // After ReleaseGraphics the fields are null. If the rebuild gives up on quit, the loop
        // ends before the next Present can use them.
        if (presented.Failure)
        {
            // The display adapter was removed or replaced. Rebuilding everything is the only
            // response that works, and it must not take the app with it.
            ReleaseGraphics();
            RecreateGraphics();
        }
    }

    private void RecreateGraphics()
    {
        // Retries wait 0.5 s, 1 s, 1.5 s and so on. The seventh failure is the last one swallowed,
        // and the eighth propagates to Run, which reports through Failed.
        for (int attempt = 1; !_quit; attempt++)
        {
            Thread.Sleep(500 * attempt);
            try { CreateGraphics(); break; }
            catch (Exception) when (attempt < 8) { ReleaseGraphics(); }
        }
    }

    private void PumpMessages()
    {
        while (Native.PeekMessage(out var msg, nint.Zero, 0, 0, Native.PM_REMOVE))
        {
            Native.TranslateMessage(ref msg);
            Native.DispatchMessage(ref msg);
        }
    }

    private void CreateWindow()
    {
        // The delegate is kept in a field so the GC cannot collect it while Windows still calls
        // through the function pointer.
        _wndProc = WindowProc;
        var wc = new Native.WNDCLASSEX
        {
            cbSize = (uint)Marshal.SizeOf<Native.WNDCLASSEX>(),
            lpfnWndProc = Marshal.GetFunctionPointerForDelegate(_wndProc),
            hInstance = Native.GetModuleHandle(null),
            lpszClassName = WindowClass,
        };
        Native.RegisterClassEx(ref wc);

        // layered + transparent: clicks fall through the whole window, but the rain still draws wherever alpha > 0.
        _hwnd = Native.CreateWindowEx(
            Native.WS_EX_NOREDIRECTIONBITMAP | Native.WS_EX_TOPMOST | Native.WS_EX_LAYERED
            | Native.WS_EX_TRANSPARENT | Native.WS_EX_TOOLWINDOW | Native.WS_EX_NOACTIVATE,
            WindowClass, "Desktop Rain",
            unchecked((int)Native.WS_POPUP),
            _geometry.Left, _geometry.Top, _geometry.Width, _geometry.Height,
            nint.Zero, nint.Zero, wc.hInstance, nint.Zero);

        if (_hwnd == nint.Zero)
            throw new InvalidOperationException($"Could not create the overlay window (error {Marshal.GetLastWin32Error()}).");

        // The layered window is kept fully opaque at the window level. Transparency comes from the
        // premultiplied alpha of the swap chain instead.
        Native.SetLayeredWindowAttributes(_hwnd, 0, 255, Native.LWA_ALPHA);
    }

    private nint WindowProc(nint hwnd, uint msg, nint wParam, nint lParam)
    {
        switch (msg)
        {
            case Native.WM_NCHITTEST:
                // The window never answers: the mouse falls through to whatever is underneath.
                return Native.HTTRANSPARENT;

            case WM_DPICHANGED:
                // Handled: the window keeps the size it was given.
                return nint.Zero;

            case WM_DISPLAYCHANGE:
                _layoutDirty = true;
                break;
        }

        return Native.DefWindowProc(hwnd, msg, wParam, lParam);
    }

    private void CreateGraphics()
    {
        _renderer = new RainRenderer();

        using var dxgiDevice = _renderer.Device.QueryInterface<IDXGIDevice1>();
        // A frame latency of 1 stops the CPU from queueing frames ahead, which keeps the rain in
        // step with the cursor and window positions.
        dxgiDevice.SetMaximumFrameLatency(1);

        using var adapter = dxgiDevice.GetAdapter();
        using var factory = adapter.GetParent<IDXGIFactory2>();

        _width = _geometry.Width;
        _height = _geometry.Height;

        // A composition swap chain requires flip-model presentation. Premultiplied alpha lets
        // DirectComposition blend the rain over the desktop.
        _swapChain = factory.CreateSwapChainForComposition(
            _renderer.Device,
            new SwapChainDescription1
            {
                Width = (uint)_width,
                Height = (uint)_height,
                Format = Format.B8G8R8A8_UNorm,
                SampleDescription = new SampleDescription(1, 0),
                BufferUsage = Usage.RenderTargetOutput,
                BufferCount = 2,
                Scaling = Scaling.Stretch,
                SwapEffect = SwapEffect.FlipSequential,
                AlphaMode = VDXGI.AlphaMode.Premultiplied,
            });

        _composition = DComp.DCompositionCreateDevice<IDCompositionDevice>(dxgiDevice);
        // The visual tree must be committed before anything presented to the swap chain becomes
        // visible.
        _composition.CreateTargetForHwnd(_hwnd, true, out _compositionTarget!).CheckError();
        _composition.CreateVisual(out _visual!).CheckError();
        _visual.SetContent(_swapChain).CheckError();
        _compositionTarget.SetRoot(_visual).CheckError();
        _composition.Commit().CheckError();

        CreateTarget();
    }

    private void CreateTarget()
    {
        using var backBuffer = _swapChain!.GetBuffer<ID3D11Texture2D>(0);
        _target = _renderer!.Device.CreateRenderTargetView(backBuffer);
    }

    private void Relayout()
    {
        // The window is moved and resized even without graphics, because Relayout can run before
        // CreateGraphics succeeds or between rebuilds.
        _scene.Clear(); // drops at old virtual coordinates mean nothing on a new layout

        Native.SetWindowPos(_hwnd, Native.HWND_TOPMOST, _geometry.Left, _geometry.Top,
                            _geometry.Width, _geometry.Height, Native.SWP_NOACTIVATE);

        if (_swapChain == null || _renderer == null) return;

        // ResizeBuffers fails while any reference to a back buffer is alive. The view is released
        // and the context state cleared and flushed first.
        _target?.Dispose();
        _target = null;
        _renderer.Context.ClearState();
        _renderer.Context.Flush();

        _width = _geometry.Width;
        _height = _geometry.Height;
        _swapChain.ResizeBuffers(2, (uint)_width, (uint)_height, Format.B8G8R8A8_UNorm).CheckError();
        CreateTarget();
    }

    private void ReleaseGraphics()
    {
        // Release runs in reverse order of creation. Each field is nulled so that a second call,
        // from the retry path and then from the finally in Run, is harmless.
        _target?.Dispose(); _target = null;
        _visual?.Dispose(); _visual = null;
        _compositionTarget?.Dispose(); _compositionTarget = null;
        _composition?.Dispose(); _composition = null;
        _swapChain?.Dispose(); _swapChain = null;
        _renderer?.Dispose(); _renderer = null;
    }
}
