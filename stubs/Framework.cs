// Stand-ins for the members of the newest .NET that net48 on Mono lacks and the program calls.
// Each does what the .NET member does, within what Mono offers; see ../README.md.
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Reflection;
using System.Security.Cryptography;

namespace System.Windows.Forms
{
    /// <summary>The DPI modes of .NET's Application.SetHighDpiMode.</summary>
    internal enum HighDpiMode { DpiUnaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }
}

namespace DesktopRain
{
    internal static class FrameworkShims
    {
        extension(Array)
        {
            public static void Fill<T>(T[] array, T value)
            {
                for (int i = 0; i < array.Length; i++) array[i] = value;
            }

            public static void Clear(Array array) => Array.Clear(array, 0, array.Length);
        }

        extension(MathF)
        {
            public static float CopySign(float x, float y) => y < 0 || (y == 0 && 1 / y < 0) ? -MathF.Abs(x) : MathF.Abs(x);
        }

        extension(nint)
        {
            public static nint Zero => 0;
        }

        extension(Environment)
        {
            public static int ProcessId => Process.GetCurrentProcess().Id;

            // Under Mono the process is the mono binary, so the program's own file is the entry
            // assembly: DesktopRain.exe, which the installer and the screensaver copy.
            public static string? ProcessPath => Assembly.GetEntryAssembly()?.Location;
        }

        extension(Application)
        {
            // Mono's Windows Forms has no DPI awareness to switch, so the mode is never set.
            public static bool SetHighDpiMode(HighDpiMode mode) => false;
        }

        extension(Process process)
        {
            // Mono waits only for its own children and answers at once for any other process, so
            // the wait polls whether the process is still there.
            public bool WaitForExit(TimeSpan timeout)
            {
                var until = DateTime.UtcNow + timeout;
                while (!process.WaitForExit(0))
                {
                    try { Process.GetProcessById(process.Id).Dispose(); }
                    catch (ArgumentException) { return true; }
                    if (DateTime.UtcNow >= until) return false;
                    Thread.Sleep(100);
                }
                return true;
            }
        }

        extension(Graphics g)
        {
            public void FillRoundedRectangle(Brush brush, RectangleF rect, SizeF radius)
            {
                using var path = RoundedRectangle(rect, radius);
                g.FillPath(brush, path);
            }

            public void DrawRoundedRectangle(Pen pen, RectangleF rect, SizeF radius)
            {
                using var path = RoundedRectangle(rect, radius);
                g.DrawPath(pen, path);
            }
        }

        static GraphicsPath RoundedRectangle(RectangleF r, SizeF radius)
        {
            var path = new GraphicsPath();
            float w = Math.Min(radius.Width * 2, r.Width), h = Math.Min(radius.Height * 2, r.Height);
            if (w <= 0 || h <= 0)
            {
                path.AddRectangle(r);
                return path;
            }
            path.AddArc(r.X, r.Y, w, h, 180, 90);
            path.AddArc(r.Right - w, r.Y, w, h, 270, 90);
            path.AddArc(r.Right - w, r.Bottom - h, w, h, 0, 90);
            path.AddArc(r.X, r.Bottom - h, w, h, 90, 90);
            path.CloseFigure();
            return path;
        }

        extension(TextBox box)
        {
            // Mono's text box draws no cue text, so the placeholder is dropped.
            public string PlaceholderText { set { } }
        }

        static readonly Lazy<int> ScreenDpi = new(() =>
        {
            using var g = Graphics.FromHwnd(IntPtr.Zero);
            return (int)Math.Round(g.DpiX);
        });

        extension(Control control)
        {
            // Mono's Windows Forms keeps no DPI per control, so every control has the screen's.
            public int DeviceDpi => ScreenDpi.Value;
        }

        extension(ECDsa key)
        {
            // Reads a P-256 "PUBLIC KEY" PEM block: its SubjectPublicKeyInfo ends in the
            // uncompressed point 04 || X || Y.
            public void ImportFromPem(string pem)
            {
                var lines = pem.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("-----"));
                byte[] der = Convert.FromBase64String(string.Concat(lines));
                if (der.Length < 65 || der[der.Length - 65] != 4)
                    throw new CryptographicException("Not an uncompressed P-256 public key.");
                key.ImportParameters(new ECParameters
                {
                    Curve = ECCurve.NamedCurves.nistP256,
                    Q = new ECPoint { X = der.Skip(der.Length - 64).Take(32).ToArray(), Y = der.Skip(der.Length - 32).ToArray() },
                });
            }
        }
    }
}
