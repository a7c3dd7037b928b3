using System.Runtime.InteropServices;

namespace DesktopRain;

/// <summary>
/// Ctrl+Alt+R, whatever app has the focus. Windows delivers a registered hotkey to a window, so
/// this keeps a hidden one of its own rather than borrowing the overlay's.
/// </summary>
internal sealed class Hotkey : IDisposable
{
    const int WM_HOTKEY = 0x0312;
    const int Id = 1;
    const uint MOD_ALT = 0x0001, MOD_CONTROL = 0x0002, MOD_NOREPEAT = 0x4000;
    const uint VK_R = 0x52;

    [DllImport("user32.dll", SetLastError = true)]
    static extern bool RegisterHotKey(IntPtr hWnd, int id, uint modifiers, uint vk);

    [DllImport("user32.dll", SetLastError = true)]
    static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    readonly Window _window;
    bool _registered;

    /// <summary>Wanted, but another program holds Ctrl+Alt+R, so Windows refused it.</summary>
    public bool Unavailable { get; private set; }

    public Hotkey(Action pressed) => _window = new Window(pressed);

    /// <summary>
    /// Called on every change of settings, so it only registers or lets go when that changes
    /// anything. A refused registration is tried again each time, in case the other program has
    /// let go of the keys since.
    /// </summary>
    public void Enable(bool enabled)
    {
        if (enabled && !_registered)
        {
            // MOD_NOREPEAT: holding the keys down pauses and resumes once, not over and over.
            _registered = RegisterHotKey(_window.Handle, Id, MOD_CONTROL | MOD_ALT | MOD_NOREPEAT, VK_R);
            Unavailable = !_registered;
        }
        else if (!enabled)
        {
            if (_registered)
                UnregisterHotKey(_window.Handle, Id);
            _registered = false;
            Unavailable = false;
        }
    }

    public void Dispose()
    {
        Enable(false);
        _window.Dispose();
    }

    /// <summary>
    /// A control that's never shown, for its handle and its messages. A bare NativeWindow would
    /// do on Windows, but Mono's Windows Forms can only destroy the windows of controls.
    /// </summary>
    sealed class Window : Control
    {
        readonly Action _pressed;

        public Window(Action pressed)
        {
            _pressed = pressed;
            CreateHandle();
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_HOTKEY && m.WParam == (IntPtr)Id)
                _pressed();
            base.WndProc(ref m);
        }
    }
}
