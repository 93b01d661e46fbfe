using System.Runtime.InteropServices;

namespace CastScreen.Windows;

public sealed record DisplayInfo(string Label, bool Primary, int X, int Y, int W, int H);

public static class DisplayCatalog
{
    /// <summary>One entry a monitor, in enumeration order, its rectangle in virtual-screen pixels.</summary>
    public static List<DisplayInfo> All()
    {
        var displays = new List<DisplayInfo>();
        Native.EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, (IntPtr monitor, IntPtr _, ref Native.Rect _, IntPtr _) =>
        {
            var info = new Native.MonitorInfo { Size = Marshal.SizeOf<Native.MonitorInfo>() };
            if (!Native.GetMonitorInfo(monitor, ref info)) return true;
            var r = info.Monitor;
            var primary = (info.Flags & Native.MonitorInfoPrimary) != 0;
            var label = $"屏幕 {displays.Count + 1}{(primary ? "（主屏）" : "")} {r.W}×{r.H}";
            displays.Add(new DisplayInfo(label, primary, r.Left, r.Top, r.W, r.H));
            return true;
        }, IntPtr.Zero);
        return displays;
    }
}
