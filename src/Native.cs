/*
 * Declares the native entry points in user32, kernel32 and dwmapi, with the structs, constants and
 * callback delegates they exchange. Structs are passed by ref or out and filled in place, and the
 * size-prefixed ones (MONITORINFO, MONITORINFOEX, WNDCLASSEX) need cbSize set before the call.
 * Style constants are OR-ed together and read back through GetWindowLongPtr with GWL_STYLE or
 * GWL_EXSTYLE. A pump drains the queue with PeekMessage and PM_REMOVE, then hands each message to
 * TranslateMessage and DispatchMessage.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace DesktopRain;

/// <summary>
/// The Win32 calls the overlay and the screen geometry make: window creation and placement,
/// the message pump, and the monitors and windows the rain lands on.
/// </summary>
internal static class Native
{
    /// <summary>
    /// Shared by every user32 import below, so the DLL name is written once.
    /// </summary>
    const string User32 = "user32.dll";

    // Window styles. WS_CAPTION is the title bar, the mark of a window that isn't fullscreen.
    public const uint WS_POPUP = 0x80000000;
    public const uint WS_CAPTION = 0x00C00000;

    /// <summary>
    /// Extended styles go in CreateWindowEx's first argument. WS_EX_LAYERED is what lets
    /// SetLayeredWindowAttributes with LWA_ALPHA set the whole window's opacity, and
    /// WS_EX_TRANSPARENT passes mouse input to the windows beneath.
    /// </summary>
    public const uint WS_EX_TOPMOST = 0x00000008;
    public const uint WS_EX_TRANSPARENT = 0x00000020;
    public const uint WS_EX_TOOLWINDOW = 0x00000080;
    public const uint WS_EX_LAYERED = 0x00080000;
    public const uint WS_EX_NOREDIRECTIONBITMAP = 0x00200000;
    public const uint WS_EX_NOACTIVATE = 0x08000000;

    /// <summary>
    /// Negative indices into GetWindowLongPtr select the style words rather than the window's extra
    /// bytes.
    /// </summary>
    public const int GWL_STYLE = -16;
    public const int GWL_EXSTYLE = -20;

    public const int SW_HIDE = 0;
    public const int SW_SHOWNOACTIVATE = 4;

    /// <summary>
    /// Passed as SetWindowPos's insertAfter to raise a window into the topmost band; with
    /// SWP_NOSIZE | SWP_NOMOVE only the z-order changes.
    /// </summary>
    public const nint HWND_TOPMOST = -1;
    public const uint SWP_NOSIZE = 0x0001;
    public const uint SWP_NOMOVE = 0x0002;
    public const uint SWP_NOACTIVATE = 0x0010;

    public const uint LWA_ALPHA = 0x00000002;
    public const uint PM_REMOVE = 0x0001;
    /// <summary>
    /// Answering WM_NCHITTEST with HTTRANSPARENT makes the hit test fall through to the window
    /// underneath.
    /// </summary>
    public const uint WM_NCHITTEST = 0x0084;
    public const nint HTTRANSPARENT = -1;

    // The virtual screen spans every monitor; its origin is negative when a monitor sits left
    // of or above the primary one.
    public const int SM_XVIRTUALSCREEN = 76;
    public const int SM_YVIRTUALSCREEN = 77;
    public const int SM_CXVIRTUALSCREEN = 78;
    public const int SM_CYVIRTUALSCREEN = 79;

    /// <summary>
    /// With this flag, MonitorFromWindow returns the closest monitor rather than zero when the
    /// window lies on none.
    /// </summary>
    public const uint MONITOR_DEFAULTTONEAREST = 0x00000002;
    public const uint MONITORINFOF_PRIMARY = 0x00000001;

    /// <summary>
    /// EXTENDED_FRAME_BOUNDS gives the visible frame without the invisible resize borders that
    /// GetWindowRect counts. CLOAKED reads as non-zero for a window that DWM keeps hidden even
    /// though it reports as visible.
    /// </summary>
    public const int DWMWA_EXTENDED_FRAME_BOUNDS = 9;
    public const int DWMWA_CLOAKED = 14;

    /// <summary>
    /// Sequential layout keeps the fields in the order the Win32 structure declares them.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        public int Left, Top, Right, Bottom;

        public RECT(int left, int top, int right, int bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        /// <summary>
        /// Right and Bottom are exclusive, so RECT(0, 0, 1920, 1080) has a Width of 1920 and a
        /// Height of 1080.
        /// </summary>
        public readonly int Width => Right - Left;
        public readonly int Height => Bottom - Top;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct POINT
    {
        public int X, Y;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct MSG
    {
        public nint hwnd;
        public uint message;
        public nint wParam;
        public nint lParam;
        public uint time;
        public POINT pt;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct MONITORINFO
    {
        /// <summary>
        /// Must be set to Marshal.SizeOf&lt;MONITORINFO&gt;() before GetMonitorInfo, which uses it
        /// to tell which structure it was given.
        /// </summary>
        public int cbSize;
        public RECT rcMonitor;
        public RECT rcWork;
        public uint dwFlags;
    }

    /// <summary>MONITORINFO with the device name, which is what a switched-off monitor is
    /// remembered by.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct MONITORINFOEX
    {
        public int cbSize;
        public RECT rcMonitor;
        public RECT rcWork;
        public uint dwFlags;
        /// <summary>
        /// Marshals as a fixed inline buffer of 32 UTF-16 characters, matching the native szDevice
        /// array.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string szDevice;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct WNDCLASSEX
    {
        public uint cbSize;
        public uint style;
        /// <summary>
        /// Holds a native function pointer made from a WndProc delegate. That delegate must stay
        /// referenced for as long as the class is in use, or the garbage collector may free the
        /// thunk.
        /// </summary>
        public nint lpfnWndProc;
        public int cbClsExtra;
        public int cbWndExtra;
        public nint hInstance;
        public nint hIcon;
        public nint hCursor;
        public nint hbrBackground;
        public string? lpszMenuName;
        public string lpszClassName;
        public nint hIconSm;
    }

    /// <summary>
    /// The callbacks return true to keep EnumWindows or EnumDisplayMonitors going and false to stop
    /// early.
    /// </summary>
    public delegate nint WndProc(nint hwnd, uint msg, nint wParam, nint lParam);
    public delegate bool EnumWindowsProc(nint hwnd, nint lParam);
    public delegate bool MonitorEnumProc(nint monitor, nint hdc, ref RECT rect, nint data);

    /// <summary>
    /// Returns the class atom, or 0 on failure; SetLastError lets Marshal.GetLastWin32Error read
    /// the reason afterwards.
    /// </summary>
    [DllImport(User32, CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern ushort RegisterClassEx(ref WNDCLASSEX wc);

    /// <summary>
    /// style is an int, so WS_POPUP, whose high bit is set, needs an unchecked cast when passed.
    /// </summary>
    [DllImport(User32, CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern nint CreateWindowEx(uint exStyle, string className, string windowName, int style,
        int x, int y, int width, int height, nint parent, nint menu, nint instance, nint param);

    [DllImport(User32, CharSet = CharSet.Unicode)]
    public static extern nint DefWindowProc(nint hwnd, uint msg, nint wParam, nint lParam);

    [DllImport(User32)]
    public static extern bool DestroyWindow(nint hwnd);

    [DllImport(User32)]
    public static extern bool ShowWindow(nint hwnd, int command);

    [DllImport(User32)]
    public static extern bool SetWindowPos(nint hwnd, nint insertAfter, int x, int y, int width, int height, uint flags);

    [DllImport(User32)]
    public static extern bool SetLayeredWindowAttributes(nint hwnd, uint colorKey, byte alpha, uint flags);

    [DllImport(User32)]
    public static extern bool GetLayeredWindowAttributes(nint hwnd, out uint colorKey, out byte alpha, out uint flags);

    /// <summary>
    /// Returns false at once when nothing is queued, unlike GetMessage, which waits.
    /// </summary>
    [DllImport(User32, CharSet = CharSet.Unicode)]
    public static extern bool PeekMessage(out MSG msg, nint hwnd, uint filterMin, uint filterMax, uint remove);

    [DllImport(User32)]
    public static extern bool TranslateMessage(ref MSG msg);

    [DllImport(User32, CharSet = CharSet.Unicode)]
    public static extern nint DispatchMessage(ref MSG msg);

    [DllImport(User32)]
    public static extern bool DestroyIcon(nint icon);

    [DllImport(User32)]
    public static extern bool GetCursorPos(out POINT point);

    [DllImport(User32)]
    public static extern int GetSystemMetrics(int index);

    [DllImport(User32)]
    public static extern bool EnumDisplayMonitors(nint hdc, nint clip, MonitorEnumProc callback, nint data);

    [DllImport(User32)]
    public static extern nint MonitorFromWindow(nint hwnd, uint flags);

    [DllImport(User32, CharSet = CharSet.Unicode)]
    public static extern bool GetMonitorInfo(nint monitor, ref MONITORINFO info);

    // The same entry point as GetMonitorInfo; the larger cbSize asks it for the device name too.
    [DllImport(User32, EntryPoint = "GetMonitorInfoW", CharSet = CharSet.Unicode, ExactSpelling = true)]
    public static extern bool GetMonitorInfoEx(nint monitor, ref MONITORINFOEX info);

    [DllImport(User32)]
    public static extern bool EnumWindows(EnumWindowsProc callback, nint lParam);

    [DllImport(User32)]
    public static extern bool IsWindowVisible(nint hwnd);

    [DllImport(User32)]
    public static extern bool IsIconic(nint hwnd);

    [DllImport(User32)]
    public static extern bool GetWindowRect(nint hwnd, out RECT rect);

    // GetWindowLongPtr exists only in 64-bit user32, which is the only kind this runs on. It
    // returns IntPtr rather than nint because callers read it with ToInt64, which nint only
    // has on runtimes newer than this one.
    [DllImport(User32, EntryPoint = "GetWindowLongPtrW", ExactSpelling = true)]
    public static extern IntPtr GetWindowLongPtr(nint hwnd, int index);

    /// <summary>
    /// Fills name with at most capacity - 1 characters plus the terminator, and returns the count
    /// copied, or 0 on failure.
    /// </summary>
    [DllImport(User32, CharSet = CharSet.Unicode)]
    public static extern int GetClassName(nint hwnd, StringBuilder name, int capacity);

    [DllImport(User32)]
    public static extern uint GetWindowThreadProcessId(nint hwnd, out uint processId);

    [DllImport(User32)]
    public static extern nint GetForegroundWindow();

    [DllImport(User32)]
    public static extern nint GetShellWindow();

    /// <summary>
    /// A null module name gives the handle of the process's own executable, the usual hInstance for
    /// RegisterClassEx and CreateWindowEx.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    public static extern nint GetModuleHandle(string? moduleName);

    /// <summary>
    /// Returns an HRESULT, 0 on success; size is 4 for the int attributes such as DWMWA_CLOAKED.
    /// </summary>
    [DllImport("dwmapi.dll")]
    public static extern int DwmGetWindowAttribute(nint hwnd, int attribute, out int value, int size);

    /// <summary>
    /// The RECT overload serves DWMWA_EXTENDED_FRAME_BOUNDS, with size 16, four ints.
    /// </summary>
    [DllImport("dwmapi.dll")]
    public static extern int DwmGetWindowAttribute(nint hwnd, int attribute, out RECT value, int size);
}
