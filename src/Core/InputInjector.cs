using System.Drawing;
using System.Runtime.InteropServices;
using DistantDesktop.Host;

namespace DistantDesktop.Core;

/// <summary>Plays the viewer's mouse and keyboard input into the host's desktop through user32.</summary>
public static class InputInjector
{
    private const uint MouseLeftDown = 0x0002, MouseLeftUp = 0x0004, MouseRightDown = 0x0008, MouseRightUp = 0x0010;
    private const uint MouseMiddleDown = 0x0020, MouseMiddleUp = 0x0040, MouseXDown = 0x0080, MouseXUp = 0x0100, MouseWheel = 0x0800;
    private const uint KeyExtended = 0x0001, KeyUp = 0x0002;

    /// <summary>Arrows, Insert/Delete/Home/End/Page Up/Down, Num Lock, Break, Print Screen, numpad Divide, Apps, the Windows keys, right Ctrl and Alt.</summary>
    private static readonly HashSet<ushort> ExtendedKeys =
    [
        0x03, 0x21, 0x22, 0x23, 0x24, 0x25, 0x26, 0x27, 0x28, 0x2C, 0x2D, 0x2E,
        0x5B, 0x5C, 0x5D, 0x6F, 0x90, 0xA3, 0xA5,
    ];

    public static bool IsExtendedKey(ushort virtualKey) => ExtendedKeys.Contains(virtualKey);

    /// <summary>Moves the pointer to a 0..1 position over the captured region (the whole desktop when empty).</summary>
    public static void Move(double nx, double ny, Rectangle captureRegion)
    {
        var region = captureRegion.IsEmpty ? WinApi.VirtualScreenBounds : captureRegion;
        SetCursorPos(region.X + (int)Math.Round(nx * (region.Width - 1)), region.Y + (int)Math.Round(ny * (region.Height - 1)));
    }

    public static void Button(MouseButton button, bool down)
    {
        var (flags, data) = button switch
        {
            MouseButton.Left => (down ? MouseLeftDown : MouseLeftUp, 0),
            MouseButton.Right => (down ? MouseRightDown : MouseRightUp, 0),
            MouseButton.Middle => (down ? MouseMiddleDown : MouseMiddleUp, 0),
            MouseButton.X1 => (down ? MouseXDown : MouseXUp, 1),
            _ => (down ? MouseXDown : MouseXUp, 2),
        };
        mouse_event(flags, 0, 0, data, UIntPtr.Zero);
    }

    public static void Wheel(int delta) => mouse_event(MouseWheel, 0, 0, delta, UIntPtr.Zero);

    public static void Key(ushort virtualKey, bool down, bool extended) =>
        keybd_event((byte)virtualKey, 0, (extended ? KeyExtended : 0) | (down ? 0 : KeyUp), UIntPtr.Zero);

    [DllImport("user32.dll")]
    private static extern bool SetCursorPos(int x, int y);

    [DllImport("user32.dll")]
    private static extern void mouse_event(uint flags, int dx, int dy, int data, UIntPtr extraInfo);

    [DllImport("user32.dll")]
    private static extern void keybd_event(byte virtualKey, byte scanCode, uint flags, UIntPtr extraInfo);
}
