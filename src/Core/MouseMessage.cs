using System.IO;

namespace DistantDesktop.Core;

/// <summary>
/// Viewer → host mouse input with normalized coordinates. Layout:
/// byte action, double nx, double ny, byte button, int wheelDelta.
/// </summary>
public static class MouseMessage
{
    public static byte[] Serialize(MouseAction action, double nx, double ny, byte button, int wheelDelta)
        => Protocol.Build(writer =>
        {
            writer.Write((byte)action);
            writer.Write(nx);
            writer.Write(ny);
            writer.Write(button);
            writer.Write(wheelDelta);
        });

    public static (MouseAction action, double nx, double ny, byte button, int wheelDelta) Deserialize(Packet packet)
    {
        using BinaryReader reader = packet.OpenReader();
        var action = (MouseAction)reader.ReadByte();
        double nx = reader.ReadDouble();
        double ny = reader.ReadDouble();
        byte button = reader.ReadByte();
        int wheelDelta = reader.ReadInt32();
        return (action, nx, ny, button, wheelDelta);
    }
}
