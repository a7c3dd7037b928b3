using System.Diagnostics;
using Microsoft.Win32;

namespace DesktopRain;

/// <summary>
/// Puts Desktop Rain where it keeps itself over time, away from wherever it was downloaded
/// to. The running copy can't overwrite itself (Windows locks a program's own file), so
/// updating means a second copy that does it, which can only be reached once the files are
/// somewhere fixed. A Start menu shortcut and an entry in Windows' list of installed
/// programs are included.
///
/// There's no separate setup program: the single-file build copies itself into place.
/// </summary>
static class Installer
{
    const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\DesktopRain";
    const string DesktopKey = @"Control Panel\Desktop";

    const uint SPI_SETSCREENSAVEACTIVE = 0x0011;
    const uint SPIF_SENDCHANGE = 0x0002;

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    static extern bool SystemParametersInfo(uint action, uint param, IntPtr value, uint flags);

    public const string FolderName = "Desktop Rain";
    public const string ExeName = "DesktopRain.exe";
    const string ScreensaverName = "DesktopRain.scr";

    static string Shortcut => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.Programs),
        FolderName + ".lnk");

    // Where it goes by default: the user's own programs folder under local app data, which
    // needs no admin rights, so programs aren't kept where Windows keeps its own.
    public static string DefaultFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Programs", FolderName);

    /// <summary>Where this copy of Windows has Desktop Rain, whether this copy is there or not.</summary>
    public static string InstallFolder
    {
        get
        {
            // The folder's tied to the user rather than this copy, so a copy that's been
            // moved and the installed one still agree on where the screensaver lives.
            using var uninstall = Registry.CurrentUser.OpenSubKey(UninstallKey);
            var remembered = uninstall?.GetValue("InstallLocation") as string;
            return remembered is { Length: > 0 } ? remembered : DefaultFolder;
        }
    }

    public static string InstalledExe => Path.Combine(InstallFolder, ExeName);

    public static string ScreensaverPath => Path.Combine(InstallFolder, ScreensaverName);

    public static bool IsInstalled =>
        string.Equals(Path.GetFullPath(Environment.ProcessPath!), Path.GetFullPath(InstalledExe),
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Whether this build carries every file it needs to install itself: a single-file
    /// publish does, a build with its .dll beside the exe doesn't, and copying the exe
    /// alone would install half an app.
    /// </summary>
    public static bool CanInstall =>
        !File.Exists(Path.ChangeExtension(Environment.ProcessPath!, ".dll"));

    public static Version? InstalledVersion
    {
        get
        {
            if (!File.Exists(InstalledExe))
                return null;
            var info = FileVersionInfo.GetVersionInfo(InstalledExe);
            // A file whose version can't be parsed counts as 0.0, which is older than any real
            // version.
            return Version.TryParse(info.FileVersion, out var v) ? v : new Version(0, 0);
        }
    }

    /// <summary>Copies itself into the install folder (or the one given) and carries on running from there.</summary>
    /// <remarks>
    /// The file there may still be locked by a copy that's exiting, so copying is retried
    /// for a while. The installed copy is then started, and waits for this one to exit, so
    /// the running copy is always the one on the disk (which is what its uninstall entry
    /// points at).
    /// </remarks>
    public static void Install(string? folder = null)
    {
        if (!CanInstall)
            throw new InvalidOperationException(
                "this is a developer build; publish it as a single file to install it.");

        // This is captured before the registry points at the new folder, so the old files can
        // still be found and removed.
        var oldFolder = InstallFolder;
        folder = Path.GetFullPath(folder ?? oldFolder);
        var target = Path.Combine(folder, ExeName);
        // This is read before InstallLocation is rewritten below, because the check compares
        // against ScreensaverPath, which follows InstallFolder.
        var usesScreensaver = IsScreensaverSet();

        Directory.CreateDirectory(folder);
        // Thirty tries 100 ms apart give about three seconds. The last IOException isn't caught
        // and reaches the caller.
        for (var tries = 1; ; tries++)
        {
            try
            {
                File.Copy(Environment.ProcessPath!, target, overwrite: true);
                break;
            }
            catch (IOException) when (tries < 30)
            {
                // the copy that's exiting still has it locked for a moment
                Thread.Sleep(100);
            }
        }

        CreateShortcut(Shortcut, target);

        using (var uninstall = Registry.CurrentUser.CreateSubKey(UninstallKey))
        {
            uninstall.SetValue("DisplayName", FolderName);
            uninstall.SetValue("DisplayVersion", Updater.CurrentText);
            uninstall.SetValue("Publisher", FolderName);
            uninstall.SetValue("DisplayIcon", target);
            // From here on InstallFolder, InstalledExe and ScreensaverPath all resolve to the new
            // folder.
            uninstall.SetValue("InstallLocation", folder);
            uninstall.SetValue("UninstallString", $"\"{target}\" --uninstall");
            uninstall.SetValue("NoModify", 1, RegistryValueKind.DWord);
            uninstall.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            // EstimatedSize is given in kilobytes.
            uninstall.SetValue("EstimatedSize", (int)(new FileInfo(target).Length / 1024), RegistryValueKind.DWord);
        }

        // A startup entry points at this file, so moving it would leave a dead one
        if (Startup.IsEnabled())
            Startup.Set(true, target);

        // The screensaver is a copy of this file too, so it's refreshed from the new one
        if (usesScreensaver)
            SetScreensaver(true, target);

        // This runs only after the shortcut, registry, startup entry and screensaver have moved to
        // the new folder, so nothing is left pointing at the files being deleted.
        if (!SameFolder(oldFolder, folder))
            RemoveCopy(oldFolder);

        // Hand over to the installed copy, which waits for this one to exit first
        Process.Start(new ProcessStartInfo(target, $"--wait-for {Environment.ProcessId} --installed"){ UseShellExecute = false });
    }

    /// <summary>
    /// The problem with a folder the user's picked for themselves, as something to show
    /// them. Points away from the Program Files and Windows folders up front, since those
    /// need admin rights and this program runs without any. Then creates the folder and
    /// writes a test file in it, and removes whatever it had to create for that.
    /// </summary>
    public static string? CheckFolder(string folder)
    {
        string full;
        try
        {
            full = Path.GetFullPath(folder);
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return $"\"{folder}\" isn't a folder Desktop Rain can use.";
        }

        foreach (var special in new[]
        {
            Environment.SpecialFolder.ProgramFiles,
            Environment.SpecialFolder.ProgramFilesX86,
            Environment.SpecialFolder.Windows,
        })
        {
            // As this process sees them, so a 32-bit process gets the x86 folder for ProgramFiles
            var path = Environment.GetFolderPath(special);
            if (path.Length > 0 && IsInside(full, path))
                return $"{path} needs admin rights to change, and Desktop Rain installs and " +
                       "updates itself without them.\n\nPlease pick a folder of your own, " +
                       "for example D:\\Apps.";
        }

        // What doesn't exist yet, to remove again afterwards: CreateDirectory makes the whole chain
        var created = new List<string>();
        try
        {
            // Missing folders are listed deepest first, so the cleanup in finally removes each
            // child before its parent. Folders that already existed are never touched.
            for (var d = new DirectoryInfo(full); d != null && !d.Exists; d = d.Parent)
                created.Add(d.FullName);
            Directory.CreateDirectory(full);

            var test = Path.Combine(full, ".desktop-rain-write-test");
            File.WriteAllText(test, "");
            File.Delete(test);
            return null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return $"Desktop Rain can't put its files in {full}:\n{e.Message}\n\n" +
                   "Please pick another folder.";
        }
        finally
        {
            foreach (var c in created)
                try { Directory.Delete(c); } catch (Exception) { /* not there, or still needed */ }
        }
    }

    /// <summary>
    /// Trailing backslashes are trimmed so "D:\Apps\" and "D:\Apps" count as the same folder.
    /// </summary>
    public static bool SameFolder(string a, string b) =>
        string.Equals(Path.GetFullPath(a).TrimEnd('\\'), Path.GetFullPath(b).TrimEnd('\\'),
            StringComparison.OrdinalIgnoreCase);

    static bool IsInside(string path, string folder)
    {
        var f = Path.GetFullPath(folder).TrimEnd('\\');
        // The separator is required after the prefix, so a folder like "C:\Program Files2" isn't
        // taken for one inside Program Files.
        return string.Equals(path.TrimEnd('\\'), f, StringComparison.OrdinalIgnoreCase) ||
               path.StartsWith(f + '\\', StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Removes the files left in the folder Desktop Rain was moved out of, and the folder
    /// itself if nothing else is in it.
    /// </summary>
    static void RemoveCopy(string folder)
    {
        foreach (var name in new[] { ExeName, ScreensaverName })
        {
            var path = Path.Combine(folder, name);
            // Each file gets up to 20 tries of 100 ms. The loop stops as soon as the file is gone,
            // and a file still locked after that is left behind.
            for (var tries = 1; tries <= 20 && File.Exists(path); tries++)
            {
                try { File.Delete(path); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    // may still be locked for a moment
                    Thread.Sleep(100);
                }
            }
        }

        // Only if nothing else has moved in since
        try
        {
            if (Directory.Exists(folder) && !Directory.EnumerateFileSystemEntries(folder).Any())
                Directory.Delete(folder);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Whatever else is running has to go before the files it's running from do, whether
    /// that's an update or somebody installing over one.
    /// </summary>
    public static void CloseRunningCopy()
    {
        // Without the event there's no running copy to tell
        if (!EventWaitHandle.TryOpenExisting(AppEvents.Exit, out var exitWanted))
            return;

        using (exitWanted)
            exitWanted.Set();

        // This polls up to 50 times, about five seconds, until the running copy lets go of its
        // mutex, then returns whether or not it has.
        for (var ticks = 0; ticks < 50 && Mutex.TryOpenExisting(AppEvents.SingleInstance, out var held); ticks++)
        {
            held.Dispose();
            Thread.Sleep(100);
        }
    }

    public static void Uninstall()
    {
        if (MessageBox.Show("Remove Desktop Rain from this PC?", FolderName,
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;

        if (EventWaitHandle.TryOpenExisting(AppEvents.Exit, out var quit))
        {
            quit.Set();
            quit.Dispose();
            // Nothing here waits on the mutex, so the fixed pause gives the running copy time to
            // exit before its files and settings go.
            Thread.Sleep(1500);
        }

        Startup.Set(false, null);
        if (IsScreensaverSet())
            using (var desktop = Registry.CurrentUser.OpenSubKey(DesktopKey, writable: true))
                desktop?.DeleteValue("SCRNSAVE.EXE", throwOnMissingValue: false);

        TryDelete(Shortcut);

        // Our own files can't be deleted while we're running from one of them, so hand
        // that to something that isn't, once this has exited. The folder goes in through
        // the environment, so nothing in its name is read as part of the command.
        var folder = InstallFolder;
        Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, throwOnMissingSubKey: false);
        var cleanup = new ProcessStartInfo("cmd.exe",
            $"/c timeout /t 2 /nobreak >nul & del /f /q \"%DESKTOP_RAIN_FOLDER%\\{ExeName}\" " +
            $"\"%DESKTOP_RAIN_FOLDER%\\{ScreensaverName}\" 2>nul & rmdir \"%DESKTOP_RAIN_FOLDER%\" 2>nul")
        {
            CreateNoWindow = true, UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden
        };
        cleanup.Environment["DESKTOP_RAIN_FOLDER"] = folder;
        Process.Start(cleanup);

        MessageBox.Show($"Desktop Rain has been removed.\n\nYour settings are still in {Settings.Folder}, " +
                        "in case you come back.", FolderName, MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    // The screensaver is the installed copy under its other name: same program, started
    // by Windows with /s or /p.

    public static bool IsScreensaverSet()
    {
        using var desktop = Registry.CurrentUser.OpenSubKey(DesktopKey);
        // This only counts as set when Windows points at this exact screensaver path, so someone
        // else's screensaver is left alone here and in SetScreensaver.
        return desktop?.GetValue("SCRNSAVE.EXE") is string value &&
               string.Equals(value, ScreensaverPath, StringComparison.OrdinalIgnoreCase);
    }

    public static void SetScreensaver(bool enabled, string? source = null)
    {
        using var desktop = Registry.CurrentUser.CreateSubKey(DesktopKey);
        if (enabled)
        {
            // The install folder may not exist yet when the screensaver is switched on from a copy
            // that isn't installed.
            Directory.CreateDirectory(InstallFolder);
            try
            {
                // From the freshly installed copy when called by Install, otherwise from this one
                File.Copy(source ?? Environment.ProcessPath!, ScreensaverPath, overwrite: true);
            }
            catch (IOException) { /* in use; the copy that's there stays */ }

            desktop.SetValue("SCRNSAVE.EXE", ScreensaverPath);
            desktop.SetValue("ScreenSaveActive", "1");
            // An existing timeout is kept. Only a missing one gets the default.
            if (desktop.GetValue("ScreenSaveTimeOut") == null)
                desktop.SetValue("ScreenSaveTimeOut", "600");   // 10 minutes

            // Tells Windows now, rather than at the next sign-in
            SystemParametersInfo(SPI_SETSCREENSAVEACTIVE, 1, IntPtr.Zero, SPIF_SENDCHANGE);
        }
        else if (IsScreensaverSet())
        {
            desktop.DeleteValue("SCRNSAVE.EXE", throwOnMissingValue: false);
        }
    }

    // Via the WScript.Shell automation object, so there's no COM interop to maintain by hand
    static void CreateShortcut(string path, string target)
    {
        Type? type;
        // Mono has no COM activation at all, and says so by throwing rather than returning null.
        try { type = Type.GetTypeFromProgID("WScript.Shell"); }
        catch (NotImplementedException) { return; }
        // Without WScript.Shell there's no shortcut, and installing carries on without one.
        if (type is null)
            return;

        dynamic shell = Activator.CreateInstance(type)!;
        dynamic link = shell.CreateShortcut(path);
        link.TargetPath = target;
        link.WorkingDirectory = Path.GetDirectoryName(target)!;
        link.Description = "Realistic rain, snow and hail on your desktop";
        // ",0" picks the first icon inside the exe.
        link.IconLocation = target + ",0";
        link.Save();
    }

    static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (IOException) { }
    }
}
