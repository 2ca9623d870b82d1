using System.Collections.Generic;
using System.Drawing;
using System.IO;

namespace DistantDesktop.Core;

/// <summary>
/// One changed region of the host's screen, already JPEG-encoded. Tiles let the host send only
/// what actually changed between frames.
/// </summary>
public readonly struct ScreenTile
{
    public readonly short X;
    public readonly short Y;
    public readonly short W;
    public readonly short H;
    public readonly byte[] Jpeg;

    public ScreenTile(short x, short y, short w, short h, byte[] jpeg)
    {
        X = x;
        Y = y;
        W = w;
        H = h;
        Jpeg = jpeg;
    }

    public Rectangle Rect => new(X, Y, W, H);
}

/// <summary>
/// One captured frame, either a full re-encode or a set of changed tiles.
/// <see cref="IsFullFrame"/> selects between <see cref="FullJpeg"/> and <see cref="Tiles"/>.
/// </summary>
public sealed class CapturedFrame
{
    public Size ScreenSize { get; }
    public bool IsFullFrame { get; }
    public byte[]? FullJpeg { get; }
    public List<ScreenTile> Tiles { get; }

    public bool IsEmpty => IsFullFrame ? FullJpeg is null : Tiles.Count == 0;

    public CapturedFrame(Size screenSize, bool isFullFrame, byte[]? fullJpeg, List<ScreenTile> tiles)
    {
        ScreenSize = screenSize;
        IsFullFrame = isFullFrame;
        FullJpeg = fullJpeg;
        Tiles = tiles;
    }
}

/// <summary>
/// Host → viewer: a whole frame at once. Layout: short width, short height, int seq,
/// then one int32 payload length followed by that many bytes of JPEG.
/// </summary>
public static class FrameMessage
{
    public static byte[] SerializeFull(Size size, int seq, byte[] jpeg) => Protocol.Build(writer =>
    {
        writer.Write((short)size.Width);
        writer.Write((short)size.Height);
        writer.Write(seq);
        writer.Write(jpeg.Length);
        writer.Write(jpeg);
    });

    /// <summary>Host → viewer: only the tiles that changed.</summary>
    public static byte[] SerializeTiles(Size size, int seq, List<ScreenTile> tiles) => Protocol.Build(writer =>
    {
        writer.Write((short)size.Width);
        writer.Write((short)size.Height);
        writer.Write(seq);
        writer.Write((short)tiles.Count);
        foreach (ScreenTile t in tiles)
        {
            writer.Write(t.X);
            writer.Write(t.Y);
            writer.Write(t.W);
            writer.Write(t.H);
            writer.Write(t.Jpeg.Length);
            writer.Write(t.Jpeg);
        }
    });

    public static (Size size, int seq, byte[] jpeg) DeserializeFull(Packet packet)
    {
        using BinaryReader reader = packet.OpenReader();
        var size = new Size(reader.ReadInt16(), reader.ReadInt16());
        int seq = reader.ReadInt32();
        int length = reader.ReadInt32();
        byte[] jpeg = reader.ReadBytes(length);
        return (size, seq, jpeg);
    }

    public static (Size size, int seq, List<ScreenTile> tiles) DeserializeTiles(Packet packet)
    {
        using BinaryReader reader = packet.OpenReader();
        var size = new Size(reader.ReadInt16(), reader.ReadInt16());
        int seq = reader.ReadInt32();
        int count = reader.ReadInt16();
        var tiles = new List<ScreenTile>(count);
        for (int i = 0; i < count; i++)
        {
            short x = reader.ReadInt16();
            short y = reader.ReadInt16();
            short w = reader.ReadInt16();
            short h = reader.ReadInt16();
            int length = reader.ReadInt32();
            byte[] jpeg = reader.ReadBytes(length);
            tiles.Add(new ScreenTile(x, y, w, h, jpeg));
        }

        return (size, seq, tiles);
    }
}
