namespace DistantDesktop.Core;

/// <summary>
/// Chooses which monitor the host streams. <see cref="AllMonitorsIndex"/> streams the whole virtual
/// surface (every monitor); a non-negative index streams just that monitor.
/// </summary>
public static class MonitorSelection
{
    public const int AllMonitorsIndex = -1;
}

public enum MouseAction : byte { Move, Down, Up, Wheel }

public enum MouseButton : byte { Left, Right, Middle, X1, X2 }
