using System.Collections.Concurrent;
using System.IO;

namespace DistantDesktop.Core;

/// <summary>One transfer's progress as the window shows it.</summary>
public sealed record TransferInfo(string FileName, long Size, long BytesDone, bool Outgoing);

/// <summary>
/// Sends and receives files over a session's pipe: offer, accept or reject, chunks acknowledged by
/// the receiver, the sender's done and the receiver's confirmation, and cancel from either side.
/// </summary>
public sealed class FileTransferManager
{
    private const int ChunkSize = 64 * 1024;
    /// <summary>How many unacknowledged bytes the sender may have in flight.</summary>
    private const long Window = 8 * ChunkSize;

    private readonly MessagePipe _pipe;
    private readonly CancellationToken _sessionToken;
    private readonly Func<FileOffer, Task<string?>> _chooseDestination;
    private readonly ConcurrentDictionary<int, Outgoing> _outgoing = new();
    private readonly ConcurrentDictionary<int, Incoming> _incoming = new();
    // Both ends number their own transfers, so each starts at a random point to keep the ids apart.
    private int _nextId = Guid.NewGuid().GetHashCode() & 0x3FFFFFFF;

    public event Action<TransferInfo>? Progress;
    public event Action<string>? Notification;
    public event Action<string>? Error;

    public FileTransferManager(MessagePipe pipe, CancellationToken sessionToken, Func<FileOffer, Task<string?>> chooseDestination)
    {
        _pipe = pipe;
        _sessionToken = sessionToken;
        _chooseDestination = chooseDestination;
    }

    public async Task SendAsync(string path, CancellationToken ct)
    {
        var name = Path.GetFileName(path);
        using var file = File.OpenRead(path);
        var id = Interlocked.Increment(ref _nextId);
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct, _sessionToken);
        var transfer = new Outgoing(cts);
        _outgoing[id] = transfer;
        var token = transfer.Cts.Token;
        try
        {
            await _pipe.WriteAsync(Protocol.FileOffer, FileMessages.SerializeOffer(new FileOfferMessage(id, file.Length, name)), token);
            var rejection = await transfer.Answer.Task.WaitAsync(token);
            if (rejection is not null)
            {
                Notification?.Invoke($"{name} was declined: {rejection}");
                return;
            }

            var buffer = new byte[ChunkSize];
            long sent = 0;
            int read;
            while ((read = await file.ReadAsync(buffer, 0, buffer.Length, token)) > 0)
            {
                // The ack signal is taken before the check, so an ack arriving in between still wakes the sender.
                while (transfer.AckArrived is var ackArrived && sent - Interlocked.Read(ref transfer.Acked) >= Window)
                    await ackArrived.Task.WaitAsync(token);
                await _pipe.WriteAsync(Protocol.FileChunk, FileMessages.SerializeChunk(id, sent, buffer.AsSpan(0, read)), token);
                sent += read;
                Progress?.Invoke(new TransferInfo(name, file.Length, sent, true));
            }

            await _pipe.WriteAsync(Protocol.FileSenderDone, FileMessages.SerializeId(id), token);
            await transfer.Confirmed.Task.WaitAsync(token);
            Notification?.Invoke($"Sent {name}.");
        }
        catch (OperationCanceledException)
        {
            if (transfer.CancelReason is null)
                await TrySendAsync(Protocol.FileCancel, FileMessages.SerializeIdReason(id, "The sender cancelled the transfer."));
            Notification?.Invoke($"Sending {name} was cancelled{(transfer.CancelReason is null ? "" : ": " + transfer.CancelReason)}");
        }
        catch (Exception ex)
        {
            await TrySendAsync(Protocol.FileCancel, FileMessages.SerializeIdReason(id, ex.Message));
            Error?.Invoke($"Sending {name} failed: {ex.Message}");
        }
        finally
        {
            _outgoing.TryRemove(id, out _);
        }
    }

    /// <summary>Handles a file-transfer packet; false when the packet is not one.</summary>
    public async Task<bool> HandleAsync(Packet packet, CancellationToken ct)
    {
        switch (packet.Type)
        {
            case Protocol.FileOffer:
                // The user's answer is awaited apart from the read loop, which keeps running meanwhile.
                _ = AnswerOfferAsync(FileMessages.ReadOffer(packet), ct);
                return true;
            case Protocol.FileAccept:
                if (_outgoing.TryGetValue(FileMessages.ReadId(packet), out var accepted))
                    accepted.Answer.TrySetResult(null);
                return true;
            case Protocol.FileReject:
            {
                var (id, reason) = FileMessages.ReadIdReason(packet);
                if (_outgoing.TryGetValue(id, out var rejected))
                    rejected.Answer.TrySetResult(reason);
                return true;
            }
            case Protocol.FileChunk:
                await ReceiveChunkAsync(packet, ct);
                return true;
            case Protocol.FileAck:
            {
                var (id, received) = FileMessages.ReadAck(packet);
                if (_outgoing.TryGetValue(id, out var acked))
                {
                    Interlocked.Exchange(ref acked.Acked, received);
                    Interlocked.Exchange(ref acked.AckArrived, new(TaskCreationOptions.RunContinuationsAsynchronously)).TrySetResult(true);
                }
                return true;
            }
            case Protocol.FileSenderDone:
                await FinishIncomingAsync(FileMessages.ReadId(packet), ct);
                return true;
            case Protocol.FileReceiverDone:
                if (_outgoing.TryGetValue(FileMessages.ReadId(packet), out var confirmed))
                    confirmed.Confirmed.TrySetResult(true);
                return true;
            case Protocol.FileCancel:
            {
                var (id, reason) = FileMessages.ReadIdReason(packet);
                if (_outgoing.TryGetValue(id, out var outgoing))
                {
                    outgoing.CancelReason = reason;
                    outgoing.Cts.Cancel();
                }
                if (_incoming.TryRemove(id, out var incoming))
                {
                    incoming.Discard();
                    Notification?.Invoke($"Receiving {incoming.Name} was cancelled: {reason}");
                }
                return true;
            }
            default:
                return false;
        }
    }

    /// <summary>Ends every open transfer; files still being received are removed.</summary>
    public void DisposeAll()
    {
        foreach (var outgoing in _outgoing.Values)
        {
            try { outgoing.Cts.Cancel(); } catch (ObjectDisposedException) { }
        }
        foreach (var id in _incoming.Keys.ToList())
        {
            if (_incoming.TryRemove(id, out var incoming))
                incoming.Discard();
        }
    }

    private async Task AnswerOfferAsync(FileOfferMessage offer, CancellationToken ct)
    {
        try
        {
            var folder = await _chooseDestination(new FileOffer(offer.Id, offer.Size, offer.FileName));
            // Only the name's last part is kept, so an offered path can never lead outside the folder.
            var name = Path.GetFileName(offer.FileName);
            if (folder is null || name.Length == 0)
            {
                await _pipe.WriteAsync(Protocol.FileReject, FileMessages.SerializeIdReason(offer.Id, "The receiver declined the file."), ct);
                Notification?.Invoke($"Declined {offer.FileName}.");
                return;
            }

            var target = Path.Combine(folder, name);
            _incoming[offer.Id] = new Incoming(name, offer.Size, target);
            await _pipe.WriteAsync(Protocol.FileAccept, FileMessages.SerializeId(offer.Id), ct);
        }
        catch (Exception ex)
        {
            if (_incoming.TryRemove(offer.Id, out var incoming))
                incoming.Discard();
            await TrySendAsync(Protocol.FileReject, FileMessages.SerializeIdReason(offer.Id, ex.Message));
            if (!ct.IsCancellationRequested)
                Error?.Invoke($"Receiving {offer.FileName} failed: {ex.Message}");
        }
    }

    private async Task ReceiveChunkAsync(Packet packet, CancellationToken ct)
    {
        var (id, offset, data) = FileMessages.ReadChunk(packet);
        if (!_incoming.TryGetValue(id, out var incoming))
            return;
        try
        {
            incoming.File.Position = offset;
            await incoming.File.WriteAsync(data, ct);
            incoming.Received += data.Length;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _incoming.TryRemove(id, out _);
            incoming.Discard();
            await TrySendAsync(Protocol.FileCancel, FileMessages.SerializeIdReason(id, ex.Message));
            Error?.Invoke($"Receiving {incoming.Name} failed: {ex.Message}");
            return;
        }

        await _pipe.WriteAsync(Protocol.FileAck, FileMessages.SerializeAck(id, incoming.Received), ct);
        Progress?.Invoke(new TransferInfo(incoming.Name, incoming.Size, incoming.Received, false));
    }

    private async Task FinishIncomingAsync(int id, CancellationToken ct)
    {
        if (!_incoming.TryRemove(id, out var incoming))
            return;
        try
        {
            incoming.File.Dispose();
            if (File.Exists(incoming.Target))
                File.Delete(incoming.Target);
            File.Move(incoming.PartPath, incoming.Target);
        }
        catch (Exception ex)
        {
            incoming.Discard();
            await TrySendAsync(Protocol.FileCancel, FileMessages.SerializeIdReason(id, ex.Message));
            Error?.Invoke($"Saving {incoming.Name} failed: {ex.Message}");
            return;
        }

        await _pipe.WriteAsync(Protocol.FileReceiverDone, FileMessages.SerializeId(id), ct);
        Notification?.Invoke($"Received {incoming.Name} into {Path.GetDirectoryName(incoming.Target)}.");
    }

    private async Task TrySendAsync(byte type, byte[] payload)
    {
        try { await _pipe.WriteAsync(type, payload, CancellationToken.None); }
        catch { /* the session is going down */ }
    }

    private sealed class Outgoing(CancellationTokenSource cts)
    {
        public readonly CancellationTokenSource Cts = cts;
        /// <summary>Null when accepted, else the receiver's reason for declining.</summary>
        public readonly TaskCompletionSource<string?> Answer = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public readonly TaskCompletionSource<bool> Confirmed = new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>Completed, and replaced, by each ack; the sender resumes off the read loop's thread.</summary>
        public TaskCompletionSource<bool> AckArrived = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public long Acked;
        public string? CancelReason;
    }

    /// <summary>A file being received; it is written beside its target and moved there once complete.</summary>
    private sealed class Incoming(string name, long size, string target)
    {
        public readonly string Name = name;
        public readonly long Size = size;
        public readonly string Target = target;
        public readonly string PartPath = target + ".part";
        public readonly FileStream File = new(target + ".part", FileMode.Create, FileAccess.Write);
        public long Received;

        public void Discard()
        {
            try { File.Dispose(); } catch { }
            try { System.IO.File.Delete(PartPath); } catch { }
        }
    }
}
