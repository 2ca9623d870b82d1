/*
 * Frames typed binary packets over a stream. Each packet is a 4-byte big-endian length, then a
 * type byte, then the payload, and the length counts the type byte. ReadAsync returns null when
 * the stream ends partway through a packet. Otherwise it returns a Packet whose buffer still
 * begins with the type byte, which Payload and OpenReader skip. Writes go through a semaphore so
 * concurrent senders cannot interleave frames, while reads take no lock. TransportErrors decides
 * whether an exception from this traffic means the peer disconnected.
 */
using System.Buffers.Binary;

namespace DistantDesktop.Core;

public readonly struct Packet
{
    public readonly byte Type;
    public readonly byte[] Buffer;

    public Packet(byte type, byte[] buffer)
    {
        Type = type;
        Buffer = buffer;
    }

    /// <summary>
    /// Index 0 of Buffer holds the type byte, so the payload starts at 1, and a one-byte buffer
    /// gives an empty payload.
    /// </summary>
    public ReadOnlySpan<byte> Payload => Buffer.AsSpan(1);

    /// <summary>
    /// A BinaryReader over the payload after the type byte.
    /// </summary>
    public BinaryReader OpenReader() => new(new MemoryStream(Buffer, 1, Buffer.Length - 1, writable: false), System.Text.Encoding.UTF8, leaveOpen: true);
}

public sealed class MessagePipe : IDisposable
{
    /// <summary>
    /// 48 MiB, counting the type byte but not the 4-byte length header.
    /// </summary>
    public const int MaxPacketSize = 48 * 1024 * 1024;

    private readonly Stream _stream;
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    private bool _disposed;

    public Stream BaseStream => _stream;

    public MessagePipe(Stream stream)
    {
        _stream = stream;
    }

    public async Task<Packet?> ReadAsync(CancellationToken ct)
    {
        var header = new byte[4];
        if (!await ReadExactAsync(header, 0, 4, ct).ConfigureAwait(false))
            return null;
        var length = BinaryPrimitives.ReadInt32BigEndian(header);
        // Requiring a length of at least 1 guarantees a type byte is present. For example, a
        // 10-byte payload arrives with length 11 and takes 15 bytes on the wire.
        if (length < 1 || length > MaxPacketSize)
            throw new InvalidDataException($"Invalid packet length {length}.");
        var body = GC.AllocateUninitializedArray<byte>(length);
        // A stream that ends after the header but inside the body also yields null rather than a
        // partial packet.
        if (!await ReadExactAsync(body, 0, length, ct).ConfigureAwait(false))
            return null;
        return new Packet(body[0], body);
    }

    public async Task WriteAsync(byte type, byte[] payload, CancellationToken ct)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (payload.Length + 1 > MaxPacketSize)
            throw new ArgumentOutOfRangeException(nameof(payload), "Packet too large.");

        // Holding the lock keeps header, type and payload together as one buffer write per packet,
        // so two callers cannot mix their bytes.
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var buf = GC.AllocateUninitializedArray<byte>(4 + 1 + payload.Length);
            BinaryPrimitives.WriteInt32BigEndian(buf.AsSpan(0, 4), payload.Length + 1);
            buf[4] = type;
            payload.CopyTo(buf.AsSpan(5));
            await _stream.WriteAsync(buf, ct).ConfigureAwait(false);
            await _stream.FlushAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    /// <summary>
    /// Builds the payload the same way as Protocol.Build, then frames it through the byte-array
    /// overload.
    /// </summary>
    public Task WriteAsync(byte type, Action<BinaryWriter> build, CancellationToken ct)
    {
        using var ms = new MemoryStream(128);
        using (var w = new BinaryWriter(ms, System.Text.Encoding.UTF8, leaveOpen: true))
        {
            build(w);
            w.Flush();
        }

        return WriteAsync(type, ms.ToArray(), ct);
    }

    private async Task<bool> ReadExactAsync(byte[] buffer, int offset, int count, CancellationToken ct)
    {
        var total = 0;
        while (total < count)
        {
            var read = await _stream.ReadAsync(buffer.AsMemory(offset + total, count - total), ct).ConfigureAwait(false);
            // A zero-byte read means the stream has ended. It is reported as false, which
            // ReadAsync turns into a null packet.
            if (read == 0)
                return false;
            total += read;
        }

        return true;
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        // Only the write lock is disposed here. The stream given to the constructor is left open.
        _disposed = true;
        _writeLock.Dispose();
    }
}

public static class TransportErrors
{
    /// <summary>True when the exception means the peer disconnected (not a fatal host fault).</summary>
    public static bool IsConnectionClosed(Exception ex)
    {
        // Walks the exception and then each inner exception, and the first matching type decides
        // the result. An AuthenticationException therefore counts as not closed unless a
        // disconnect type appears above it in the chain.
        for (var e = ex; e != null; e = e.InnerException!)
        {
            if (e is ObjectDisposedException or System.Net.Sockets.SocketException or IOException)
                return true;
            if (e is System.Security.Authentication.AuthenticationException)
                return false;
        }

        return false;
    }
}
