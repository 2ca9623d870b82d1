using System.IO;

namespace DistantDesktop.Core;

public sealed record FileOfferMessage(int Id, long Size, string FileName);

/// <summary>Host → viewer: whether the viewer's mouse and keyboard input is allowed.</summary>
public static class PermissionMessage
{
    public static byte[] Serialize(bool allowed) => Protocol.Build(writer => writer.Write(allowed));

    public static bool Deserialize(Packet p)
    {
        using BinaryReader reader = p.OpenReader();
        return reader.ReadBoolean();
    }
}
