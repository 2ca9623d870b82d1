using System.IO;

namespace DistantDesktop.Core;

/// <summary>
/// Viewer → host keyboard input as a virtual-key code plus up/down state.
/// Layout: ushort virtualKey, bool down, bool extended.
/// </summary>
public static class KeyMessage
{
    public static byte[] Serialize(ushort virtualKey, bool down, bool extended) =>
        Protocol.Build(writer =>
        {
            writer.Write(virtualKey);
            writer.Write(down);
            writer.Write(extended);
        });

    public static (ushort virtualKey, bool down, bool extended) Deserialize(Packet packet)
    {
        using BinaryReader reader = packet.OpenReader();
        ushort virtualKey = reader.ReadUInt16();
        bool down = reader.ReadBoolean();
        bool extended = reader.ReadBoolean();
        return (virtualKey, down, extended);
    }
}
