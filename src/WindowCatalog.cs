using System.Text;

namespace CastScreen.Windows;

public sealed record WindowInfo(string Title, IntPtr Handle, int X, int Y, int W, int H);

public static class WindowCatalog
{
    /// <summary>Top-level windows that are visible, titled and not cloaked (e.g. on another virtual desktop).</summary>
    public static List<WindowInfo> List()
    {
        var windows = new List<WindowInfo>();
        Native.EnumWindows((hwnd, _) =>
        {
            var length = Native.GetWindowTextLength(hwnd);
            if (length == 0 || !Native.IsWindowVisible(hwnd) || IsCloaked(hwnd)) return true;
            var title = new StringBuilder(length + 1);
            Native.GetWindowText(hwnd, title, title.Capacity);
            Native.GetWindowRect(hwnd, out var r);
            windows.Add(new WindowInfo(title.ToString(), hwnd, r.Left, r.Top, r.W, r.H));
            return true;
        }, IntPtr.Zero);
        return windows;
    }

    /// <summary>The live rectangle; all zeros once the window is gone, hidden or minimised.</summary>
    public static (int X, int Y, int W, int H) Bounds(IntPtr handle) =>
        Native.IsWindow(handle) && Native.IsWindowVisible(handle) && !Native.IsIconic(handle) && Native.GetWindowRect(handle, out var r)
            ? (r.Left, r.Top, r.W, r.H)
            : (0, 0, 0, 0);

    private static bool IsCloaked(IntPtr hwnd) =>
        Native.DwmGetWindowAttribute(hwnd, Native.DwmwaCloaked, out var cloaked, sizeof(int)) == 0 && cloaked != 0;
}
