/*
 * Defines the message type codes and payload layouts sent through a MessagePipe. Payloads are
 * built with Protocol.Build, which runs a BinaryWriter callback and returns the written bytes.
 * They are read back through Packet.OpenReader in exactly the order they were written.
 * HelloRequest and HelloAck carry the handshake, and HelloAck can append a list of MonitorBounds
 * entries. MonitorSelectMessage carries a single monitor index. Writer and reader must agree field
 * by field, because nothing in a payload names its fields.
 */
using System.Drawing;

namespace DistantDesktop.Core;

/// <summary>
/// One display's rectangle, primary flag and device name, written and read by HelloAck in this
/// field order.
/// </summary>
public sealed record MonitorBounds(int X, int Y, int Width, int Height, bool Primary, string DeviceName)
{
    public Rectangle Bounds => new(X, Y, Width, Height);

    /// <summary>
    /// A 1920 by 1080 monitor gives "1920x1080".
    /// </summary>
    public string SizeLabel => $"{Width}x{Height}";

    /// <summary>
    /// A square display, where Height equals Width, is not portrait, so OrientationLabel reports
    /// "landscape" for it.
    /// </summary>
    public bool IsPortrait => Height > Width;

    public string OrientationLabel => IsPortrait ? "portrait" : "landscape";
}

public static class Protocol
{
    public const int Version = 2;

    /// <summary>
    /// Each byte constant below is a packet type that MessagePipe.WriteAsync puts in front of a
    /// payload, and receivers compare Packet.Type against these values.
    /// </summary>
    public const byte Hello = 1;
    public const byte HelloAck = 2;

    public const byte Frame = 9;
    /// <summary>Partial screen refresh.</summary>
    public const byte Tiles = 10;
    public const byte MouseEvent = 11;
    public const byte KeyEvent = 12;
    public const byte Permission = 13;
    public const byte MonitorSelect = 14;
    public const byte MonitorState = 15;

    public const byte FileOffer = 30;
    public const byte FileAccept = 31;
    public const byte FileReject = 32;
    public const byte FileChunk = 33;
    public const byte FileAck = 34;
    public const byte FileSenderDone = 35;
    /// <summary>Receiver confirms save complete — only then should the sender report success.</summary>
    public const byte FileReceiverDone = 36;
    public const byte FileCancel = 37;

    public const byte Ping = 40;
    public const byte Pong = 41;

    public const byte Bye = 50;
    public const byte Error = 99;

    public static byte[] Build(Action<BinaryWriter> write)
    {
        using var ms = new MemoryStream(128);
        // leaveOpen keeps the MemoryStream usable after the writer is disposed. Flush pushes any
        // buffered bytes, so ToArray returns the whole payload.
        using (var w = new BinaryWriter(ms, System.Text.Encoding.UTF8, leaveOpen: true))
        {
            write(w);
            w.Flush();
        }

        return ms.ToArray();
    }
}

public sealed record HelloRequest(int Version, string ComputerName, string UserName, bool WantsControl, string Pin)
{
    /// <summary>
    /// BinaryWriter writes each string as UTF-8 with a length prefix, so Deserialize must read the
    /// same five fields in the same order.
    /// </summary>
    public static byte[] Serialize(HelloRequest m) => Protocol.Build(w =>
    {
        w.Write(m.Version);
        w.Write(m.ComputerName);
        w.Write(m.UserName);
        w.Write(m.WantsControl);
        w.Write(m.Pin);
    });

    public static HelloRequest Deserialize(Packet p)
    {
        using var r = p.OpenReader();
        return new HelloRequest(
            r.ReadInt32(),
            r.ReadString(),
            r.ReadString(),
            r.ReadBoolean(),
            r.ReadString());
    }
}

public sealed record HelloAck(
    int Version,
    string HostName,
    string HostUser,
    int ScreenWidth,
    int ScreenHeight,
    bool ControlAllowed,
    string RejectReason)
{
    public static byte[] Serialize(HelloAck m, IReadOnlyList<MonitorBounds>? monitors = null) => Protocol.Build(w =>
    {
        w.Write(m.Version);
        w.Write(m.HostName);
        w.Write(m.HostUser);
        w.Write(m.ScreenWidth);
        w.Write(m.ScreenHeight);
        w.Write(m.ControlAllowed);
        w.Write(m.RejectReason);
        // A null monitor list is written as a zero count, so every ack ends with a count followed
        // by that many six-field entries.
        var mons = monitors ?? Array.Empty<MonitorBounds>();
        // The count is written as a 16-bit value to match the ReadInt16 in
        // DeserializeWithMonitors.
        w.Write((short)mons.Count);
        foreach (var mon in mons)
        {
            w.Write(mon.X);
            w.Write(mon.Y);
            w.Write(mon.Width);
            w.Write(mon.Height);
            w.Write(mon.Primary);
            w.Write(mon.DeviceName);
        }
    });

    public static (HelloAck Ack, List<MonitorBounds> Monitors) DeserializeWithMonitors(Packet p)
    {
        using var r = p.OpenReader();
        var ack = new HelloAck(
            r.ReadInt32(),
            r.ReadString(),
            r.ReadString(),
            r.ReadInt32(),
            r.ReadInt32(),
            r.ReadBoolean(),
            r.ReadString());
        var monitors = new List<MonitorBounds>();
        // If the monitor section is missing or ends early, the read throws. The partially filled
        // list is then cleared, and the ack is still returned with no monitors. A negative count
        // skips the loop.
        try
        {
            var count = r.ReadInt16();
            for (var i = 0; i < count; i++)
            {
                var x = r.ReadInt32();
                var y = r.ReadInt32();
                var w = r.ReadInt32();
                var h = r.ReadInt32();
                var primary = r.ReadBoolean();
                var name = r.ReadString();
                monitors.Add(new MonitorBounds(x, y, w, h, primary, name));
            }
        }
        catch
        {
            monitors.Clear();
        }

        return (ack, monitors);
    }

    /// <summary>
    /// Reads the same layout and discards the monitor list.
    /// </summary>
    public static HelloAck Deserialize(Packet p) => DeserializeWithMonitors(p).Ack;
}

public static class MonitorSelectMessage
{
    /// <summary>Viewer → host: use this monitor. Host → viewer: confirmed index.</summary>
    public static byte[] Serialize(int monitorIndex) => Protocol.Build(w => w.Write(monitorIndex));

    /// <summary>
    /// Reads the single 32-bit index written by Serialize, with no range check here.
    /// </summary>
    public static int Deserialize(Packet p)
    {
        using var r = p.OpenReader();
        return r.ReadInt32();
    }
}

/// <summary>
/// Groups the current monitor index, the host lock flag and the monitor list.
/// </summary>
public sealed record MonitorState(
    int MonitorIndex,
    bool LockedByHost,
    IReadOnlyList<MonitorBounds> Monitors);
