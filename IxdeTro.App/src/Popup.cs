using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace IxdeTro.App;

/// <summary>
/// Places secondary windows: owned by the given window when it can take input,
/// otherwise as a topmost, unowned window shown in the taskbar.
/// </summary>
public static class Popup
{
    /// <summary>Use the real owner only when it can receive input immediately.</summary>
    public static bool CanOwn(Window? owner) =>
        owner is { IsVisible: true, IsActive: true, WindowState: not WindowState.Minimized };

    public static void Place(Window w, Window? owner)
    {
        // Only a visible, active, non-minimized owner is used. Centering on a hidden or minimized
        // window would place the popup where the user can't see it.
        if (CanOwn(owner))
        {
            w.Owner = owner;
            w.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        else
        {
            // No reliable owner: a plain shell-level window.
            w.Owner = null;
            w.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            w.ShowInTaskbar = true;
            w.Topmost = true; // appear above the main window so the user sees it
            // Both hooks are needed: the handle exists from SourceInitialized on, and Loaded
            // repeats the raise once the content has been laid out.
            w.SourceInitialized += (_, _) => BringToFront(w);
            w.Loaded += (_, _) => BringToFront(w);
        }
    }

    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
    [DllImport("user32.dll")] private static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, nuint dwExtraInfo);
    private const byte VK_MENU = 0x12;          // Alt key — used to bypass the foreground lock
    private const uint KEYEVENTF_KEYUP = 0x0002;
    private const int SW_SHOWNORMAL = 1;

    /// <summary>Raise <paramref name="w"/> to the foreground and give it focus.</summary>
    public static void BringToFront(Window w)
    {
        try
        {
            var h = new WindowInteropHelper(w).Handle;
            // Before the window has a handle there is nothing to raise, so this is a no-op.
            if (h == IntPtr.Zero) return;
            // Press+release Alt to bypass the foreground lock (which otherwise
            // refuses SetForegroundWindow from the owner thread).
            keybd_event(VK_MENU, 0, 0, nuint.Zero);
            // The key-up must follow the key-down, so that Alt is not left logically pressed.
            keybd_event(VK_MENU, 0, KEYEVENTF_KEYUP, nuint.Zero);
            ShowWindow(h, SW_SHOWNORMAL);
            SetForegroundWindow(h);
            // Activate and Focus also set WPF's own active and keyboard-focus state, beyond the
            // native calls.
            w.Activate();
            w.Focus();
        }
        catch { }
    }
}
