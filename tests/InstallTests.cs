using System.Diagnostics;
using Microsoft.Win32;

namespace DesktopRain.Tests;

// Mono keeps the registry in files under the real HOME (~/.mono/registry), so these tests point
// its values at a temp folder of their own and put back what was there. They run one at a time,
// since the install folder they set is read by all of them.
[CollectionDefinition(nameof(InstallTests), DisableParallelization = true)]
public class InstallCollection;

[Collection(nameof(InstallTests))]
public sealed class InstallTests : IDisposable
{
    const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\DesktopRain";
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string DesktopKey = @"Control Panel\Desktop";

    readonly string _dir = Path.Combine(Path.GetTempPath(), "rain-install-" + Guid.NewGuid().ToString("N"));
    readonly List<Action> _restore = [];

    public InstallTests() => Directory.CreateDirectory(_dir);

    public void Dispose()
    {
        foreach (var restore in Enumerable.Reverse(_restore))
            restore();
        Directory.Delete(_dir, recursive: true);
    }

    // Puts one value back as it was, and removes again the outermost key the test made for it.
    void Keep(string key, string name)
    {
        using var before = Registry.CurrentUser.OpenSubKey(key);
        var value = before?.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
        var kind = value is null ? RegistryValueKind.String : before!.GetValueKind(name);
        string? made = null;
        for (var k = key; before is null && k.Length > 0; k = k.Contains('\\') ? k.Substring(0, k.LastIndexOf('\\')) : "")
        {
            using var there = Registry.CurrentUser.OpenSubKey(k);
            if (there is not null)
                break;
            made = k;
        }
        _restore.Add(() =>
        {
            if (made is not null)
            {
                Registry.CurrentUser.DeleteSubKeyTree(made, throwOnMissingSubKey: false);
                return;
            }
            using var k = Registry.CurrentUser.CreateSubKey(key);
            if (value is null)
                k.DeleteValue(name, throwOnMissingValue: false);
            else
                k.SetValue(name, value, kind);
        });
    }

    // Where Installer finds the installed copy, as Install leaves it.
    string InstallHere()
    {
        Keep(UninstallKey, "InstallLocation");
        var folder = Path.Combine(_dir, "Desktop Rain");
        Directory.CreateDirectory(folder);
        using var uninstall = Registry.CurrentUser.CreateSubKey(UninstallKey);
        uninstall.SetValue("InstallLocation", folder);
        return folder;
    }

    static object? Value(string key, string name)
    {
        using var k = Registry.CurrentUser.OpenSubKey(key);
        return k?.GetValue(name);
    }

    [Fact]
    public void StartWithWindowsPointsTheRunEntryAtTheGivenExeOrThisOne()
    {
        Keep(RunKey, "DesktopRain");
        var exe = Path.Combine(_dir, "Desktop Rain", "DesktopRain.exe");

        // Installer moving the entry to the installed copy; quoted for the space in the folder.
        Startup.Set(true, exe);
        Assert.True(Startup.IsEnabled());
        Assert.Equal($"\"{exe}\"", Value(RunKey, "DesktopRain"));

        // The Behaviour page's switch: this copy.
        Startup.Set(true, null);
        Assert.Equal($"\"{Environment.ProcessPath}\"", Value(RunKey, "DesktopRain"));

        Startup.Set(false, null);
        Assert.False(Startup.IsEnabled());
        Assert.Null(Value(RunKey, "DesktopRain"));
        Startup.Set(false, null); // already off: nothing to remove, and no error
    }

    // Opens the offer as its caller does, reads it, and closes it as Escape would.
    static (string Title, string About, string Folder, bool End) Shown(Func<bool> open)
    {
        string title = "", about = "", folder = "";
        using var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            if (Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().DeclaringType == typeof(Setup)) is not { } offer)
                return;
            timer.Stop();
            (title, about) = (offer.Controls.OfType<Label>().First().Text, offer.Controls.OfType<Label>().ElementAt(1).Text);
            folder = offer.Controls.OfType<TextBox>().Single().Text;
            offer.DialogResult = DialogResult.Cancel;
        };
        timer.Start();
        var end = open();
        return (title, about, folder, end);
    }

    [Fact]
    public void OfferIsInstallUpgradeOrAlreadyInstalledFromWhatIsInTheFolder()
    {
        var folder = InstallHere();
        var installed = Path.Combine(folder, Installer.ExeName);

        // Nothing there yet: a first install, into the folder in use. Closing the offer at launch
        // ends the process, which was started to install.
        var first = Shown(Setup.Offer);
        Assert.Equal(("Install Desktop Rain", folder, true), (first.Title, first.Folder, first.End));

        // A file whose version can't be read counts as older than any real one: an update.
        File.WriteAllText(installed, "not a program");
        Assert.Equal(new Version(0, 0), Installer.InstalledVersion);
        Assert.Equal("Update Desktop Rain", Shown(Setup.Offer).Title);

        // The same version there: already installed, and installing again is offered.
        File.Copy(typeof(Setup).Assembly.Location, installed, overwrite: true);
        Assert.Equal(Updater.Current, Installer.InstalledVersion);
        Assert.Equal("Desktop Rain is installed", Shown(Setup.Offer).Title);

        // From the About page a newer installed version is named as such, and closing just goes back.
        var newer = Shown(() => Setup.Ask(new Version(99, 0), isUpgrade: false, atLaunch: false));
        Assert.Equal("Desktop Rain is installed", newer.Title);
        Assert.Contains("an older version", newer.About);
        Assert.False(newer.End);
    }

    [Fact]
    public void ScreensaverSwitchCopiesTheProgramAndLeavesAnotherScreensaverAlone()
    {
        var folder = InstallHere();
        Keep(DesktopKey, "SCRNSAVE.EXE");
        Keep(DesktopKey, "ScreenSaveActive");
        Keep(DesktopKey, "ScreenSaveTimeOut");

        Installer.SetScreensaver(true);
        Assert.True(Installer.IsScreensaverSet());
        Assert.Equal(Path.Combine(folder, "DesktopRain.scr"), Value(DesktopKey, "SCRNSAVE.EXE"));
        Assert.True(File.Exists(Installer.ScreensaverPath));

        Installer.SetScreensaver(false);
        Assert.Null(Value(DesktopKey, "SCRNSAVE.EXE"));

        // Someone else's screensaver isn't Desktop Rain's to switch off.
        using (var desktop = Registry.CurrentUser.CreateSubKey(DesktopKey))
            desktop.SetValue("SCRNSAVE.EXE", @"C:\Windows\System32\Bubbles.scr");
        Assert.False(Installer.IsScreensaverSet());
        Installer.SetScreensaver(false);
        Assert.Equal(@"C:\Windows\System32\Bubbles.scr", Value(DesktopKey, "SCRNSAVE.EXE"));
    }

    [Fact]
    public void CheckFolderRefusesWhatCantHoldFilesAndLeavesNoFoldersBehind()
    {
        Assert.Contains("isn't a folder Desktop Rain can use", Installer.CheckFolder("bad\0name"));

        var file = Path.Combine(_dir, "a file");
        File.WriteAllText(file, "");
        Assert.Contains("can't put its files in", Installer.CheckFolder(Path.Combine(file, "Desktop Rain")));

        // A usable folder is made only to try writing in it, then removed with its new parents.
        var apps = Path.Combine(_dir, "Apps");
        Assert.Null(Installer.CheckFolder(Path.Combine(apps, "More", "Desktop Rain")));
        Assert.False(Directory.Exists(apps));
        Assert.True(Directory.Exists(_dir));
    }

    [Fact]
    public void HotkeyHeldElsewhereIsUnavailableAndTriedAgainOnTheNextChange()
    {
        using var first = new Hotkey(() => { });
        using var second = new Hotkey(() => { });

        first.Enable(true);
        Assert.False(first.Unavailable);
        second.Enable(true);
        Assert.True(second.Unavailable);

        // Once the other holder lets go, the next settings change gets it.
        first.Enable(false);
        second.Enable(true);
        Assert.False(second.Unavailable);

        // Switched off, it's no longer wanted, so nothing is unavailable.
        first.Enable(true);
        Assert.True(first.Unavailable);
        first.Enable(false);
        Assert.False(first.Unavailable);
    }

    [Fact]
    public void HotkeyPressedOnTheDisplayRunsTheAction()
    {
        var pressed = false;
        using var hotkey = new Hotkey(() => pressed = true);
        hotkey.Enable(true);

        // A real press on the test's X display, from outside the process as another app's would be.
        using (var xdotool = Process.Start(new ProcessStartInfo("xdotool", "key ctrl+alt+r") { UseShellExecute = false })!)
            xdotool.WaitForExit();
        for (var waited = Stopwatch.StartNew(); !pressed && waited.Elapsed < TimeSpan.FromSeconds(5); Thread.Sleep(10))
            Application.DoEvents();
        Assert.True(pressed);
    }
}
