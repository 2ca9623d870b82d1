using System.IO;

namespace DistantDesktop.Core;

/// <summary>
/// Liveness and round-trip probe. Layout: long ticks.
/// </summary>
public static class PingMessage
{
    public static byte[] Serialize(long ticks) => Protocol.Build(writer => writer.Write(ticks));

    public static long ReadTicks(Packet packet)
    {
        using BinaryReader reader = packet.OpenReader();
        return reader.ReadInt64();
    }
}
