/*
 * Runs the app from the notification area. The constructor loads settings, builds the menu, tray
 * icon, hotkey, weather sync and overlay, and registers three wait handles that trigger actions.
 * It also starts licence and update checks. Every settings change goes through Commit, which saves
 * and then calls ApplySettings. ApplySettings builds an effective copy, cleared and later paused
 * while the licence is locked, and pushes it to the overlay, audio, hotkey, menu, tray and
 * settings window. Background callbacks are posted to the UI context before they touch state, and
 * Exit disposes each component before ending the message loop.
 */
using System.Diagnostics;
using Microsoft.Win32;

namespace DesktopRain;

/// <summary>The tray icon, its menu, and the app instance in general.</summary>
internal sealed class TrayApp : ApplicationContext
{
    /// <summary>
    /// The one mutable settings object, shared with the menu, weather sync and settings window; the
    /// overlay only ever receives clones.
    /// </summary>
    readonly Settings _settings = Settings.Load();
    readonly TrayMenu _menu;
    readonly SynchronizationContext _ui;
    readonly NotifyIcon _tray;
    /// <summary>
    /// Both icons are built once; ApplySettings swaps between them according to the effective
    /// paused state.
    /// </summary>
    readonly Icon _icon = IconFactory.CreateIcon(false);
    readonly Icon _pausedIcon = IconFactory.CreateIcon(true);
    readonly Overlay _overlay;
    readonly RainAudio _audio = new();
    readonly Hotkey _hotkey;
    readonly WeatherSync _sync;
    readonly CustomSound _customSound = new();
    /// <summary>
    /// Registrations for the show, settings and exit handles; they stay armed until Exit
    /// unregisters them.
    /// </summary>
    readonly RegisteredWaitHandle[] _requests;
    /// <summary>
    /// 24 × 60 × 60 × 1000 = 86,400,000 ms, so one quiet update check a day after the first delayed
    /// one.
    /// </summary>
    readonly System.Windows.Forms.Timer _updateTimer = new() { Interval = 24 * 60 * 60 * 1000 };
    /// <summary>
    /// Ticks every minute, but is wired up and started only when Licence.Paid.
    /// </summary>
    readonly System.Windows.Forms.Timer _licenceTimer = new() { Interval = 60_000 };
    SettingsWindow? _settingsWindow;
    Updater.Release? _pendingUpdate;
    /// <summary>
    /// Mirrors Licence.Locked and is refreshed in the constructor, CheckLicence and
    /// ActivateLicence.
    /// </summary>
    bool _locked;
    /// <summary>
    /// Until this UTC time a locked overlay shows a cleared but unpaused sky. Its default is
    /// DateTime.MinValue, so a lock already present at startup pauses at once.
    /// </summary>
    DateTime _clearUntil;
    (Licence.State Current, int Days) _shownLicence;

    /// <summary>
    /// UTC time of the next revocation fetch. The default MinValue makes the first CheckLicence
    /// fetch, and OpenSettings resets it to force a fetch.
    /// </summary>
    DateTime _nextRevocations;

    public TrayApp(EventWaitHandle showRequested, EventWaitHandle exitRequested,
        EventWaitHandle settingsRequested, bool openSettings, bool justInstalled = false)
    {
        // Must run before Locked is read on the next line.
        Licence.Init();
        _locked = Licence.Locked;
        _menu = new TrayMenu(_settings, Commit, TogglePause, OpenSettings, Exit);
        // If no context is installed on this thread yet, one is created; every Post in the class
        // targets it.
        _ui = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
        _tray = new NotifyIcon { ContextMenuStrip = _menu.Strip, Visible = true };
        // Only left or middle clicks toggle pause, leaving right click to the context menu.
        _tray.MouseClick += (_, e) => { if (e.Button is MouseButtons.Left or MouseButtons.Middle) TogglePause(); };
        // Balloon clicks open settings only when there is an update or a lock to act on; other
        // balloons do nothing when clicked.
        _tray.BalloonTipClicked += (_, _) => { if (_pendingUpdate is not null || _locked) OpenSettings(); };

        _hotkey = new Hotkey(TogglePause);
        _sync = new WeatherSync(_settings, Commit);
        // A clone, so edits to _settings reach the overlay only through Apply.
        _overlay = new Overlay(_settings.Clone(), _audio);
        // Failed may be raised off the UI thread, so Fail is posted rather than called.
        _overlay.Failed += ex => _ui.Post(_ => Fail(ex), null!);

        _menu.Strip.Opened += (_, _) => _overlay.MenuOpen = true;
        _menu.Strip.Closed += (_, _) => _overlay.MenuOpen = false;

        // ApplySettings touches the overlay, audio, hotkey, menu and tray, so it comes only after
        // all of them exist.
        _overlay.Start();
        ApplySettings();
        _requests =
        [
            Listen(showRequested, () =>
                Notify("Desktop Rain is already running. Right-click the raindrop in the notification area for options.")),
            Listen(settingsRequested, OpenSettings),
            Listen(exitRequested, Exit)
        ];
        // Not awaited; any settings it changes come back through the Commit callback given to
        // WeatherSync.
        _sync.SyncAsync();
        if (Licence.Paid)
        {
            _licenceTimer.Tick += async (_, _) => await CheckLicence();
            _licenceTimer.Start();
            // Not awaited. Because _nextRevocations starts at MinValue, this first call fetches
            // revocations before updating _locked.
            CheckLicence();
            if (_locked) Notify(LockedMessage());
        }

        // Forms timer ticks run on the UI thread, so no Post is needed here.
        _updateTimer.Tick += async (_, _) => await CheckForUpdatesQuietly();
        _updateTimer.Start();
        // A little after launch rather than on it, so startup itself stays instant.
        Task.Delay(TimeSpan.FromSeconds(30)).ContinueWith(_ => _ui.Post(async _ => await CheckForUpdatesQuietly(), null!));

        // Welcomed is saved before the balloon shows, so the welcome appears once. The install
        // message is shown only on later launches.
        if (!_settings.Welcomed)
        {
            _settings.Welcomed = true;
            _settings.Save();
            Notify("It's raining on your desktop. Click the raindrop to pause, or right-click it for options.");
        }
        else if (justInstalled)
        {
            Notify("Desktop Rain " + Updater.CurrentText + " is installed and running. Right-click the raindrop for options.");
        }

        if (openSettings)
            OpenSettings();
    }

    /// <summary>
    /// The callback runs on a thread-pool thread and posts the action to the UI context.
    /// Timeout.Infinite means it never fires on a timeout, and executeOnlyOnce false keeps it
    /// firing on every signal.
    /// </summary>
    RegisteredWaitHandle Listen(WaitHandle handle, Action action) => ThreadPool.RegisterWaitForSingleObject(
        handle, (_, _) => _ui.Post(_ => action(), null!), null, Timeout.Infinite, executeOnlyOnce: false);

    /// <summary>
    /// For paid builds this first forces a fresh revocation fetch. It then reuses a live settings
    /// window or builds a new one.
    /// </summary>
    void OpenSettings()
    {
        if (Licence.Paid)
        {
            _nextRevocations = DateTime.MinValue;
            CheckLicence();
        }
        // A closed window is disposed, so a new one is created instead of activated.
        if (_settingsWindow is not null && !_settingsWindow.IsDisposed)
        {
            _settingsWindow.Activate();
            return;
        }

        var actions = new AppActions
        {
            Sync = _sync,
            HotkeyUnavailable = () => _hotkey.Unavailable,
            CheckForUpdates = async () =>
            {
                try
                {
                    // Stored so that InstallUpdate, PendingUpdate and the quiet check all see it;
                    // null means no newer release was found.
                    _pendingUpdate = await Updater.CheckAsync();
                    return _pendingUpdate is null ? "You have the latest version." : $"{_pendingUpdate.Tag} is available";
                }
                catch (Exception)
                {
                    return "Couldn't check right now.";
                }
            },
            InstallUpdate = InstallUpdate,
            PendingUpdate = () => _pendingUpdate?.Tag,
            Install = () =>
            {
                var installed = Installer.InstalledVersion;
                // Counts as an upgrade only when an installed version exists and is older than the
                // running one.
                var isUpgrade = installed is not null && installed < Updater.Current;
                if (Setup.Ask(installed, isUpgrade, false))
                    Exit();
            },
            Activate = ActivateLicence,
            Contact = whatsApp => OpenLink(Licence.ContactLink(whatsApp)),
            Buy = () => OpenLink(Licence.BuyLink()),
            CopyPcCode = () => System.Windows.Forms.Clipboard.SetText(Licence.PcCode),
            TogglePause = TogglePause,
            Monitors = () =>
            {
                var geometry = new ScreenGeometry();
                geometry.RefreshMonitors();
                var rows = new List<(string, string)>();
                // Z and W are used as right and bottom edges. For example, a primary rect of
                // 0,0,1920,1080 gives "Display 1  ·  1920×1080  ·  main".
                for (int i = 0; i < geometry.MonitorRects.Length; i++)
                {
                    var r = geometry.MonitorRects[i];
                    var label = $"Display {i + 1}  ·  {r.Z - r.X:0}×{r.W - r.Y:0}" +
                        (i == geometry.PrimaryMonitor ? "  ·  main" : "");
                    rows.Add((geometry.MonitorNames[i], label));
                }
                return rows;
            }
        };
        _settingsWindow = new SettingsWindow(_settings, Commit, actions);
        _settingsWindow.Show();
        _settingsWindow.Activate();
    }

    /// <summary>
    /// Skipped when auto-update is off or a release is already pending, so the balloon appears once
    /// per found release. Check failures are swallowed silently.
    /// </summary>
    async Task CheckForUpdatesQuietly()
    {
        if (!_settings.AutoUpdate || _pendingUpdate is not null) return;
        try
        {
            _pendingUpdate = await Updater.CheckAsync();
        }
        catch (Exception) { return; }

        if (_pendingUpdate is not null)
            Notify($"Desktop Rain {_pendingUpdate.Tag} is available. Click here, or open Settings, to update.");
    }

    /// <summary>
    /// The app exits after PrepareAsync succeeds. If the download fails, a warning appears and the
    /// app keeps running.
    /// </summary>
    async Task InstallUpdate()
    {
        if (_pendingUpdate is null) return;
        try
        {
            await Updater.PrepareAsync(_pendingUpdate);
            Exit();
        }
        catch (Exception ex)
        {
            System.Windows.Forms.MessageBox.Show(
                "Couldn't download the update: " + ex.Message, "Desktop Rain",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    void TogglePause()
    {
        // A locked app has nothing to pause, so escalate to settings rather than nudge at nothing.
        if (_locked) { OpenSettings(); return; }
        // Commit both saves the flipped flag and reapplies it everywhere.
        _settings.Paused = !_settings.Paused;
        Commit();
    }

    static string LockedMessage() => Licence.Revoked
        ? "This PC's Desktop Rain licence key was withdrawn, so the sky has cleared. Click here for details and how to reach us."
        : "Desktop Rain's 3-day free trial has ended, so the sky has cleared. Click here to bring the rain back.";

    /// <summary>
    /// Revocations are fetched at most hourly. A lock starting triggers a 12-second clear window, a
    /// balloon and a delayed reapply. An unlock only updates _locked. ApplySettings runs on every
    /// call either way.
    /// </summary>
    async Task CheckLicence()
    {
        if (DateTime.UtcNow >= _nextRevocations)
        {
            _nextRevocations = DateTime.UtcNow.AddHours(1);  // stays revoked; re-fetch hourly
            await Licence.RefreshRevocationsAsync();
        }
        var blocked = Licence.Locked;
        if (blocked != _locked)
        {
            _locked = blocked;
            if (blocked)
            {
                // Example: locked at 10:00:00 gives a clear sky until 10:00:12. The reapply posted
                // for 10:00:12.5 then finds the window lapsed and pauses.
                _clearUntil = DateTime.UtcNow.AddSeconds(12);  // Overlay's clear lands within this; then pause
                _ = Task.Delay(TimeSpan.FromSeconds(12.5)).ContinueWith(_ => _ui.Post(_ => ApplySettings(), null!));
                Notify(LockedMessage());
            }
        }
        ApplySettings();

        // Trial countdown ticks across midnight: rebuild the settings status strip only on a change.
        var shown = (Licence.Current, Licence.Current == Licence.State.Trial ? Licence.DaysLeft : 0);
        // Days count only during a trial: Trial with 2 days left gives (Trial, 2), while other
        // states compare as (state, 0). Only a state change or a day ticking down rebuilds the
        // window.
        if (shown != _shownLicence)
        {
            _shownLicence = shown;
            _settingsWindow?.Rebuild();
        }
    }

    (string? Name, string Error) ActivateLicence(string key)
    {
        var result = Licence.Activate(key);
        // A non-null Name means activation succeeded; otherwise the result, with its Error, goes
        // back to the settings window.
        if (result.Name is not null)
        {
            _locked = Licence.Locked;
            ApplySettings();
            Notify($"Thank you, {result.Name}! The rain is back, for good on this PC.");
        }
        return result;
    }

    // Mono's shell execute fails on links, so there the desktop's opener gets the link itself.
    static void OpenLink(string url) => Process.Start(Type.GetType("Mono.Runtime") is not null
        ? new ProcessStartInfo("xdg-open", "\"" + url + "\"") : new ProcessStartInfo(url) { UseShellExecute = true });

    /// <summary>
    /// The shared callback given to the menu, weather sync and settings window for every settings
    /// change.
    /// </summary>
    void Commit()
    {
        _settings.Save();
        ApplySettings();
    }

    void ApplySettings()
    {
        // Locking changes are made to this clone only, so they are never saved.
        var effective = _settings.Clone();
        // Locked: hold a clean sky for a few seconds, then keep it paused anyway.
        if (_locked)
        {
            effective = Overlay.ClearSky(effective);
            effective.Sound = effective.ThunderSound = false;
            if (DateTime.UtcNow >= _clearUntil) effective.Paused = true;
        }
        _overlay.Apply(effective);
        _audio.Volume = _settings.Volume;
        // The synth runs when either sound setting needs it, and never while locked.
        _audio.SetEnabled(AudioWanted && !_locked);
        _hotkey.Enable(_settings.Hotkey);

        // One audio source at a time: playing a custom recording leaves the bundled synth silent,
        // and stops the custom file whenever it stops being wanted.
        var custom = !_locked && _settings.Sound && !_settings.Paused
            && _settings.CustomSoundFile is { } path && File.Exists(path)
            && _customSound.Play(path, _settings.Volume);
        // Play's result is part of the condition. A missing file, sound off, pause, a lock or a
        // failed Play all stop the custom recording.
        if (!custom) _customSound.Stop();
        // Tells the overlay that the custom recording is playing, keeping to one audio source at a
        // time.
        _overlay.OwnSound = custom;

        _menu.Refresh();

        var paused = effective.Paused;  // shows a paused drop while the trial is out, matching the rain
        _tray.Icon = paused ? _pausedIcon : _icon;
        // Describes the saved settings, not the effective copy.
        var state = TrayMenu.Describe(_settings).ToLowerInvariant();
        // The locked text takes precedence over both the paused and the running text.
        _tray.Text = _locked ? "Desktop Rain: the free trial has ended"
            : paused ? "Desktop Rain (paused)" : "Desktop Rain: " + state;

        // Keeps an open settings window in step with the applied state.
        _settingsWindow?.Refresh();
    }

    // The app is needed for either sound.
    bool AudioWanted => _settings.Sound || (_settings.ThunderSound && _settings.Lightning);

    void Notify(string message)
    {
        // The balloon is asked to show for 5000 ms.
        _tray.ShowBalloonTip(5000, "Desktop Rain", message, ToolTipIcon.None);
    }

    /// <summary>
    /// Overwrites error.log with the exception. A failure to write it is ignored, so the message
    /// box and Exit still happen.
    /// </summary>
    void Fail(Exception ex)
    {
        try
        {
            Directory.CreateDirectory(Settings.Folder);
            File.WriteAllText(Path.Combine(Settings.Folder, "error.log"), ex.ToString());
        }
        catch (Exception) { }
        System.Windows.Forms.MessageBox.Show("Desktop Rain had to stop: " + ex.Message,
            "Desktop Rain", MessageBoxButtons.OK, MessageBoxIcon.Error);
        Exit();
    }

    void Exit()
    {
        // Falls back to an empty array while _requests is still unassigned.
        foreach (var request in _requests ?? [])
            request.Unregister(null);
        _settingsWindow?.Close();
        _updateTimer.Dispose();
        _licenceTimer.Dispose();
        _sync.Dispose();
        _hotkey.Dispose();
        _overlay.Dispose();
        _audio.Dispose();
        _customSound.Dispose();
        _tray.Visible = false;
        _tray.Dispose();
        // Ends the message loop run for this ApplicationContext.
        ExitThread();
    }
}
