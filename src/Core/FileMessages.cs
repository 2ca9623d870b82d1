using System.Buffers.Binary;
using System.IO;
using System.Text;

namespace DistantDesktop.Core;

/// <summary>
/// File transfer messages: offers, cancel/termination signals, data chunks and acknowledgements.
/// </summary>
public static class FileMessages
{
    public static byte[] SerializeOffer(FileOfferMessage m) => Protocol.Build(writer =>
    {
        writer.Write(m.Id);
        writer.Write(m.Size);
        writer.Write(m.FileName);
    });

    public static FileOfferMessage ReadOffer(Packet p)
    {
        using BinaryReader reader = p.OpenReader();
        return new FileOfferMessage(reader.ReadInt32(), reader.ReadInt64(), reader.ReadString());
    }

    public static byte[] SerializeId(int id) => Protocol.Build(writer => writer.Write(id));

    /// <summary>A transfer id together with a reason text.</summary>
    public static byte[] SerializeIdReason(int id, string reason) => Protocol.Build(writer =>
    {
        writer.Write(id);
        writer.Write(reason);
    });

    public static (int id, string reason) ReadIdReason(Packet p)
    {
        using BinaryReader reader = p.OpenReader();
        return (reader.ReadInt32(), reader.ReadString());
    }

    public static int ReadId(Packet p)
    {
        using BinaryReader reader = p.OpenReader();
        return reader.ReadInt32();
    }

    /// <summary>
    /// Builds the chunk payload: int id, long offset, int length, then the <paramref name="data"/> bytes.
    /// </summary>
    public static byte[] SerializeChunk(int id, long offset, ReadOnlySpan<byte> data)
    {
        using var stream = new MemoryStream(8 + data.Length);
        using (var writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true))
        {
            writer.Write(id);
            writer.Write(offset);
            writer.Write(data.Length);
            writer.Flush();
            stream.Write(data);
        }

        return stream.ToArray();
    }

    /// <summary>
    /// View of the chunk's data directly into <paramref name="packet"/>'s existing buffer.
    /// </summary>
    public static (int id, long offset, ReadOnlyMemory<byte> data) ReadChunk(Packet packet)
    {
        ReadOnlySpan<byte> span = packet.Payload;
        int id = BinaryPrimitives.ReadInt32LittleEndian(span);
        long offset = BinaryPrimitives.ReadInt64LittleEndian(span[4..]);
        int length = BinaryPrimitives.ReadInt32LittleEndian(span[12..]);
        if (length < 0 || length > span.Length - 16)
        {
            throw new InvalidDataException("Chunk length exceeds the packet payload.");
        }

        return (id, offset, packet.Buffer.AsMemory(17, length));
    }

    /// <summary>Acknowledges how many bytes of a transfer were received.</summary>
    public static byte[] SerializeAck(int id, long received) => Protocol.Build(writer =>
    {
        writer.Write(id);
        writer.Write(received);
    });

    public static (int id, long received) ReadAck(Packet packet)
    {
        using BinaryReader reader = packet.OpenReader();
        return (reader.ReadInt32(), reader.ReadInt64());
    }
}
