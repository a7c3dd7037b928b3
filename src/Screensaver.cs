namespace DesktopRain;

/// <summary>
/// Runs DesktopRain as a Windows screensaver (.scr). The same overlay, but fullscreen on
/// every monitor and closed on any input.
/// </summary>
static class Screensaver
{
    /// <summary>Named, so a second copy running beside it can tell.</summary>
    public const string RunningMutex = @"Local\DesktopRain.Screensaver";

    /// <summary>Whether DesktopRain is already running as a screensaver somewhere.</summary>
    public static bool IsRunning()
    {
        // Only checks that the mutex exists; the handle is released straight away.
        if (!Mutex.TryOpenExisting(RunningMutex, out var m))
            return false;
        m.Dispose();
        return true;
    }

    public static void Run()
    {
        // Named, so a second copy can tell.
        using var running = new Mutex(true, RunningMutex);
        Licence.Init();
        var settings = Settings.Load();
        // The screensaver forces these on every run and never saves them, so the stored
        // preferences stay as they were.
        settings.Paused = false;
        settings.PauseInFullscreen = false;
        settings.InFrontOfWindows = true;
        // The umbrella follows the cursor, which a screensaver hides.
        settings.Umbrella = false;
        settings.DisabledMonitors = Array.Empty<string>();
        using var sound = new RainAudio { Volume = settings.Volume };
        // Sound is enabled when rain sound is on, or when thunder sound is on with lightning.
        sound.SetEnabled(!Licence.Locked && (settings.Sound || (settings.ThunderSound && settings.Lightning)));

        var app = new ApplicationContext();
        var skies = new List<Sky>();
        foreach (var screen in System.Windows.Forms.Screen.AllScreens)
        {
            // Any Sky closing ends the shared message loop, so input on any monitor closes all of
            // them.
            var sky = new Sky(screen.Bounds, app.ExitThread);
            skies.Add(sky);
            sky.Show();
        }

        // Shown again only after the message loop returns.
        Cursor.Hide();
        using var overlay = new Overlay(settings, sound) { IsScreensaver = true };
        overlay.Start();
        Application.Run(app);
        Cursor.Show();
        foreach (var sky in skies)
            sky.Dispose();
    }

    /// <summary>
    /// A plain dark surface over each display, closed by any input.
    /// </summary>
    sealed class Sky : Form
    {
        readonly Action _end;

        public Sky(System.Drawing.Rectangle bounds, Action end)
        {
            _end = end;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            Bounds = bounds;
            TopMost = true;
            ShowInTaskbar = false;
            BackColor = System.Drawing.Color.FromArgb(12, 16, 26);
            KeyPreview = true;
            DoubleBuffered = true;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            using var brush = new System.Drawing.Drawing2D.LinearGradientBrush(
                ClientRectangle,
                System.Drawing.Color.FromArgb(10, 13, 22),
                System.Drawing.Color.FromArgb(36, 48, 64),
                90f);
            e.Graphics.FillRectangle(brush, ClientRectangle);
        }

        System.Drawing.Point? _start;

        protected override void OnMouseMove(MouseEventArgs e)
        {
            var here = Cursor.Position;
            // The first move only records where the cursor was, since a window can get a move
            // message without the mouse moving.
            _start ??= here;
            // Moving more than 8 pixels on either axis ends the screensaver.
            if (Math.Abs(here.X - _start.Value.X) > 8 || Math.Abs(here.Y - _start.Value.Y) > 8)
                _end();
            base.OnMouseMove(e);
        }

        protected override void OnMouseDown(MouseEventArgs e) { _end(); base.OnMouseDown(e); }
        protected override void OnKeyDown(KeyEventArgs e) { _end(); base.OnKeyDown(e); }
    }
}
