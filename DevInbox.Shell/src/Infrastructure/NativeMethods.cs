/*
 * Flashes a window's taskbar button through user32's FlashWindowEx, filling the FLASHWINFO struct
 * the call reads.
 */
using System.Runtime.InteropServices;

namespace DevInbox.Shell.Infrastructure;

/// <summary>Win32 calls the shell makes outside WPF.</summary>
internal static class NativeMethods
{
    private const uint FLASHW_TRAY = 0x00000002;

    [StructLayout(LayoutKind.Sequential)]
    private struct FLASHWINFO
    {
        public uint cbSize;
        public IntPtr hwnd;
        public uint dwFlags;
        public uint uCount;
        public uint dwTimeout;
    }

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool FlashWindowEx(ref FLASHWINFO info);

    /// <summary>Flashes the window's taskbar button <paramref name="count"/> times (FlashWindowEx,
    /// taskbar only).</summary>
    public static void FlashTaskbar(IntPtr hwnd, int count)
    {
        // cbSize must hold the struct's marshalled size, and a dwTimeout of 0 uses the cursor
        // blink rate. The call's result is ignored; it reports the window's earlier state, not
        // success.
        var info = new FLASHWINFO
        {
            cbSize = (uint)Marshal.SizeOf<FLASHWINFO>(),
            hwnd = hwnd,
            dwFlags = FLASHW_TRAY,
            uCount = (uint)count,
            dwTimeout = 0,
        };
        FlashWindowEx(ref info);
    }
}
