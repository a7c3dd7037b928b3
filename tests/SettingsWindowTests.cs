namespace DesktopRain.Tests;

// The settings window built as TrayApp.OpenSettings builds it: on a Settings, with a commit and
// the AppActions it hands over (a real WeatherSync among them, which reads its server address at
// each request and is never asked to make one here), shown, and driven through the controls'
// own default actions, which is how a click or a screen reader reaches them. Rebuilds a change
// queues are posted to the window, so the message queue is run after each one.
public sealed class SettingsWindowTests : IDisposable
{
    readonly Settings _s = new();
    readonly List<Settings> _commits = [];
    readonly WeatherSync _sync;
    readonly SettingsWindow _window;

    public SettingsWindowTests()
    {
        void Commit() => _commits.Add(_s.Clone());
        _sync = new WeatherSync(_s, Commit);
        var actions = new AppActions
        {
            Sync = _sync,
            HotkeyUnavailable = () => false,
            CheckForUpdates = () => Task.FromResult("You have the latest version."),
            InstallUpdate = () => Task.CompletedTask,
            PendingUpdate = () => null!,
            Install = () => { },
            Activate = _ => (null!, "That key isn't for this PC."),
            Contact = _ => { },
            Buy = () => { },
            CopyPcCode = () => { },
            TogglePause = () => { },
            Monitors = () => [(@"\\.\DISPLAY1", "Display 1  ·  1920×1080  ·  main"), (@"\\.\DISPLAY2", "Display 2  ·  1280×1024")],
        };
        _window = new SettingsWindow(_s, Commit, actions);
        _window.Show();
        Pump();
    }

    public void Dispose()
    {
        _window.Close();
        _window.Dispose();
        _sync.Dispose();
    }

    static void Pump()
    {
        for (int i = 0; i < 5; i++) Application.DoEvents();
    }

    static IEnumerable<Control> All(Control root) =>
        root.Controls.Cast<Control>().SelectMany(c => All(c).Prepend(c));

    T Named<T>(string name) where T : Control =>
        All(_window).OfType<T>().Single(c => c.AccessibleName == name && !c.IsDisposed);

    // Runs the default action of the part of a list (a page tab, a chip) with that name.
    static void Pick(Control list, string name)
    {
        var parts = list.AccessibilityObject;
        Enumerable.Range(0, parts.GetChildCount()).Select(parts.GetChild).Single(p => p.Name == name).DoDefaultAction();
        Pump();
    }

    void Open(string page) => Pick(_window.Controls.OfType<GlassNav>().Single(), page);

    [Fact]
    public void AChoiceAndASwitchReachTheSettings()
    {
        Open("Weather");
        Pick(Named<GlassSegmented>("Weather"), "Snow");
        Assert.Equal(Weather.Snow, _commits[^1].Weather);
        // The page was built again for snow, with snow's own intensities.
        Pick(Named<GlassSegmented>("Intensity"), "Blizzard");
        Assert.Equal(SnowIntensity.Blizzard, _commits[^1].SnowIntensity);
        Assert.Equal(1, Named<GlassSegmented>("Weather").SelectedIndex);

        Open("On your screen");
        var umbrella = Named<GlassSwitch>("Umbrella pointer");
        Assert.False(umbrella.Checked);
        umbrella.AccessibilityObject.DoDefaultAction();
        Pump();
        Assert.True(_commits[^1].Umbrella);
        Assert.True(umbrella.Checked);
        Assert.Equal(3, _commits.Count);
        // The rows here are worded for the weather picked on the other page.
        Assert.True(Named<GlassSwitch>("Snow in front of windows").Checked);
    }

    [Fact]
    public void ADisplayCanBeSwitchedOffButNeverTheLastOne()
    {
        Open("On your screen");
        Named<GlassSwitch>("Display 2  ·  1280×1024").Toggle();
        Assert.Equal([@"\\.\DISPLAY2"], _commits[^1].DisabledMonitors);

        // Switching the other one off too would leave no screen, so nothing changes and the
        // refresh puts its switch back on.
        var main = Named<GlassSwitch>("Display 1  ·  1920×1080  ·  main");
        main.Toggle();
        Pump();
        Assert.Equal([@"\\.\DISPLAY2"], _s.DisabledMonitors);
        Assert.True(main.Checked);

        Named<GlassSwitch>("Display 2  ·  1280×1024").Toggle();
        Assert.Empty(_commits[^1].DisabledMonitors);

        // A display switched off and since unplugged doesn't count toward the limit.
        _s.DisabledMonitors = [@"\\.\DISPLAY3"];
        Named<GlassSwitch>("Display 2  ·  1280×1024").Toggle();
        Assert.Equal([@"\\.\DISPLAY3", @"\\.\DISPLAY2"], _commits[^1].DisabledMonitors);
    }

    [Fact]
    public void AButtonFocusedAfterTheKeyboardIsUsedShowsItsRing()
    {
        var pause = _window.Controls.OfType<GlassButton>().Single();
        Bitmap Drawn()
        {
            var bitmap = new Bitmap(pause.Width, pause.Height);
            pause.DrawToBitmap(bitmap, new Rectangle(Point.Empty, pause.Size));
            return bitmap;
        }
        using var plain = Drawn();
        // Tab turns the keyboard cues on, so the button draws its ring once it has focus again.
        var tab = Message.Create(pause.Handle, 0x0100, (IntPtr)(int)Keys.Tab, IntPtr.Zero);
        Assert.True(pause.PreProcessMessage(ref tab));
        pause.Focus();
        Pump();
        using var ringed = Drawn();
        // The ring runs along the edges, not only round the corners.
        Assert.Contains(Enumerable.Range(0, pause.Height), y => plain.GetPixel(pause.Width / 2, y) != ringed.GetPixel(pause.Width / 2, y));
    }

    [Fact]
    public void TheWheelScrollsThePageUnlessItIsOnTheFocusedSlider()
    {
        // Mono sends the wheel to the focused control whatever is under the pointer, so the view
        // routes it by the pointer before it is sent on.
        Open("Weather");
        var view = _window.Controls.OfType<GlassScrollView>().Single();
        var amount = Named<GlassSlider>("Amount");
        amount.Focus();
        var down = Message.Create(amount.Handle, 0x020A, new IntPtr(-120 << 16), IntPtr.Zero);

        Cursor.Position = view.PointToScreen(new Point(40, 200));
        Assert.True(view.PreFilterMessage(ref down));   // the slider never sees it
        while (view.Step(1 / 60f)) { }
        Assert.Equal(96, view.Offset);                   // one notch

        Cursor.Position = amount.PointToScreen(new Point(amount.Width / 2, amount.Height / 2));
        Assert.False(view.PreFilterMessage(ref down));  // on the focused slider it is the slider's
        Cursor.Position = _window.PointToScreen(new Point(100, 400));
        Assert.True(view.PreFilterMessage(ref down));   // over the side panel it is nobody's
        Assert.Equal(96, view.Offset);
    }

    [Fact]
    public void TheScrollViewKeepsItsOffsetWithinThePage()
    {
        using var view = new GlassScrollView(GlassTheme.DarkGlass) { Size = new Size(400, 300) };
        GlassPage Page(int height)
        {
            var page = new GlassPage(GlassTheme.DarkGlass) { Width = view.PageWidth };
            page.Finish(height);
            return page;
        }
        Assert.Equal(0, view.Range);   // no page yet
        var tall = Page(1000);
        view.SetPage(tall, false);
        Assert.Equal(700, view.Range);
        view.ScrollTo(-50, false);
        Assert.Equal(0, view.Offset);
        view.ScrollTo(5000, false);
        Assert.Equal((700f, -700), (view.Offset, tall.Top));

        // A shorter page kept at the same scroll goes no further than its own end; the one it
        // replaces is gone.
        var shorter = Page(500);
        view.SetPage(shorter, true);
        Assert.True(tall.IsDisposed);
        Assert.Equal((200f, -200), (view.Offset, shorter.Top));
        // A taller view leaves less to scroll, and the offset follows.
        view.Height = 450;
        Assert.Equal((50f, -50), (view.Offset, shorter.Top));
        view.SetPage(Page(500), false);
        Assert.Equal(0, view.Offset);

        // An eased scroll ends exactly where it was sent, past the end being the end.
        view.ScrollBy(30);
        view.ScrollBy(30);
        int steps = 0;
        while (view.Step(1 / 60f)) Assert.True(++steps < 120, "the scroll never settled");
        Assert.Equal(50, view.Offset);
    }
}
