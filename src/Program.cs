/*
 * Picks a start mode from the first command-line argument, then hands control to the screensaver,
 * the uninstaller or the tray app. The screensaver, preview and uninstall arguments return before
 * any shared state is touched. Every other start opens the named events and the single-instance
 * mutex. A later instance only signals the running one and exits; the first instance passes the
 * same events to TrayApp, which runs the message loop until Main returns.
 */
using System.Threading;
using System.Windows.Forms;

namespace DesktopRain;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        // Only the first argument selects a mode, and lowercasing it lets "/S" match "/s";
        // StartsWith also accepts suffixed forms such as "/c:1234".
        string arg = args.Length > 0 ? args[0].ToLowerInvariant() : "";

        if (arg.StartsWith("/s"))
        {
            Screensaver.Run();
            return;
        }
        if (arg.StartsWith("/p"))
        {
            return; // No preview window in settings: a 152x112 window cannot show a rain scene legibly.
        }
        if (arg == "--uninstall")
        {
            Installer.Uninstall();
            return;
        }
        // After the wait ends (or the process is already gone), execution falls through to the
        // normal start below, and since arg is non-empty the setup offer is skipped.
        if (arg == "--wait-for" && args.Length > 1 && int.TryParse(args[1], out int previous))
        {
            try { System.Diagnostics.Process.GetProcessById(previous).WaitForExit(TimeSpan.FromMinutes(10)); }
            catch (ArgumentException) { } // already gone
        }

        if (arg.Length == 0 && Setup.Offer()) // Double-clicking DesktopRain.exe means install, not open.
        {
            return;
        }

        bool screensaverRequest = arg.StartsWith("/c");

        using var showRequest = new EventWaitHandle(false, EventResetMode.AutoReset, AppEvents.Show);
        using var settingsRequest = new EventWaitHandle(false, EventResetMode.AutoReset, AppEvents.Settings);
        using var exitRequest = new EventWaitHandle(false, EventResetMode.AutoReset, AppEvents.Exit);
        // first is true only in the process that created the mutex, and the using keeps it owned
        // until Main returns.
        using var mutex = new Mutex(true, AppEvents.SingleInstance, out bool first);

        if (!first)
        {
            // Wake the running instance: its settings for a screensaver request, its window otherwise.
            (screensaverRequest ? settingsRequest : showRequest).Set();
            return;
        }

        bool installed = Array.Exists(args, a => a.Equals("--installed", StringComparison.OrdinalIgnoreCase));
        Application.Run(new TrayApp(showRequest, exitRequest, settingsRequest, screensaverRequest, installed));
    }
}
