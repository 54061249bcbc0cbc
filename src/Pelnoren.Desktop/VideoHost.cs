/*
 * Hosts a bare Win32 child window inside WPF so an external player can render into it through
 * VideoHandle. The handle exists only after WPF builds the host, and WPF destroys it through
 * DestroyWindowCore.
 */
using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace Pelnoren.Desktop;

public sealed class VideoHost : HwndHost
{
    /// <summary>
    /// Style bits combined for the child window, which uses the predefined static class so no
    /// window class has to be registered.
    /// </summary>
    private const int Child = 0x40000000, Visible = 0x10000000, ClipChildren = 0x02000000;
    public IntPtr VideoHandle { get; private set; }
    protected override HandleRef BuildWindowCore(HandleRef parent) {
        // Zero size is fine here because HwndHost positions and sizes the child to its layout
        // slot.
        VideoHandle = CreateWindowEx(0, "static", "", Child | Visible | ClipChildren, 0, 0, 0, 0, parent.Handle, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
        return new HandleRef(this, VideoHandle);
    }
    protected override void DestroyWindowCore(HandleRef window) => DestroyWindow(window.Handle);
    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern IntPtr CreateWindowEx(int exStyle, string className, string windowName, int style, int x, int y, int width, int height, IntPtr parent, IntPtr menu, IntPtr instance, IntPtr parameter);
    [DllImport("user32.dll")] private static extern bool DestroyWindow(IntPtr window);
}
