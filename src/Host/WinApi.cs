using System.Drawing;
using DistantDesktop.Core;

namespace DistantDesktop.Host;

/// <summary>The host's monitors and the desktop rectangle spanning them, as Windows Forms reports them.</summary>
public static class WinApi
{
    public static List<MonitorBounds> EnumerateMonitors() =>
        Screen.AllScreens
            .Select(s => new MonitorBounds(s.Bounds.X, s.Bounds.Y, s.Bounds.Width, s.Bounds.Height, s.Primary, s.DeviceName))
            .ToList();

    public static Rectangle VirtualScreenBounds => SystemInformation.VirtualScreen;
}
