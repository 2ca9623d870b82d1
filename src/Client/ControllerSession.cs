/*
 * Drives a viewer connection in a fixed order. RunAsync reaches the relay and waits for its go
 * status, then RunSecureSessionAsync wraps the relay stream in TLS checked against the security
 * code and performs the hello exchange. After that, ReadLoopAsync dispatches host packets while
 * PingLoopAsync measures latency in the background. The fields _pipe, _files and _relay are shared
 * by the loops, the UI-thread send methods and Teardown; senders copy _pipe into a local and do
 * nothing once it is null. Packets the read loop does not recognise go to the file transfer
 * manager, and Teardown runs on every exit path of RunAsync.
 */
using System.Buffers;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using DistantDesktop.Core;
using DistantDesktop.Net;
using DistantDesktop.Shared;

namespace DistantDesktop.Client;

/// <summary>
/// An active viewer session: relay rendezvous -> secure channel -> join handshake -> receive frames
/// from the host, send mouse and keyboard input when control is allowed, pick the streamed monitor,
/// and exchange files.
///
/// Every modelled state change is here as an explicit, retained field and raised as an event:
/// <see cref="ControlAllowed"/>/<see cref="ControlPermissionChanged"/>, <see cref="HostName"/>,
/// <see cref="LatencyMs"/>, and the monitor list (<see cref="Monitors"/>/<see cref="SelectedMonitor"/>/
/// <see cref="MonitorChanged"/>).
/// </summary>
public sealed class ControllerSession : IAsyncDisposable
{
    public RemoteScreen Screen { get; } = new();

    public bool ControlAllowed { get; private set; }
    public string? HostName { get; private set; }
    public long LatencyMs { get; private set; }
    public bool PeerVerified { get; private set; }
    public string RelayTransport { get; private set; } = "";
    /// <summary>
    /// Replaced by assignment at the handshake and on a non-empty MonitorState, never edited in
    /// place, so a list already handed out through Monitors keeps its old contents.
    /// </summary>
    private List<MonitorBounds> _monitors = new();
    /// <summary>
    /// Stays at AllMonitorsIndex until the host reports a MonitorState.
    /// </summary>
    private int _selectedMonitor = MonitorSelection.AllMonitorsIndex;
    /// <summary>
    /// Taken from the host's MonitorState; while true, SelectMonitor sends nothing.
    /// </summary>
    private bool _monitorLocked;
    public IReadOnlyList<MonitorBounds> Monitors => _monitors;
    public int SelectedMonitor => _selectedMonitor;
    public bool MonitorLockedByHost => _monitorLocked;

    public event Action<MonitorState>? MonitorChanged;

    public event Action<string>? StatusChanged;
    public event Action<string>? Connected; // host display name
    public event Action<string>? Disconnected; // reason
    public event Action<string>? ErrorMessage;
    public event Action<string>? RelayUnreachable;
    public event Action<string>? Notification;
    public event Action<bool>? ControlPermissionChanged;
    public event Action<TransferInfo>? TransferProgress;
    /// <summary>Returns the local folder to save the offered file into, or null to decline.</summary>
    public event Func<FileOffer, Task<string?>>? FileOfferReceived;

    /// <summary>
    /// Cancelled by DisposeAsync and linked into RunAsync's token, so disposal stops a running
    /// session and any fire-and-forget writes still pending.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    private RelayConnection? _relay;
    private MessagePipe? _pipe;
    private FileTransferManager? _files;
    private Task? _pingTask;

    public ControllerSession(AppSettings settings) { _ = settings; }

    public async Task RunAsync(ConnectOptions options, CancellationToken externalToken)
    {
        // Either the caller's token or DisposeAsync can end the session through this one token.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(externalToken, _cts.Token);
        var ct = linked.Token;
        // Kept so RelayUnreachable can be raised after the finally block, once Teardown has
        // cleared the session state.
        string? unreachable = null;

        try
        {
            RaiseStatus("Connecting to the relay server...");
            _relay = await RelayLink.ConnectAsync(options.RelayAddress, ct, true);
            RelayTransport = _relay.IsTls ? "TLS" : "plain";
            await RelayLink.SendRoleAsync(_relay, RelayHandshake.RoleController, SessionCodes.NormalizeId(options.SessionId), ct);

            var status = await RelayLink.ReadStatusAsync(_relay, ct);
            // Any status other than go becomes an exception that the general handler reports as an
            // error followed by "Connection failed.".
            if (status != RelayHandshake.StatusGo) throw new InvalidOperationException(RelayErrorMessage(status));

            RaiseStatus("Partner found - securing the channel...");
            await RunSecureSessionAsync(_relay, options, ct);

            RaiseStatus("Connected.");
            HostName ??= "host";
            Connected?.Invoke(HostName);

            // A separate source lets a normal end of the read loop (pipe closed or Bye) stop the
            // ping loop without cancelling the outer token.
            using var sessionCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            _pingTask = PingLoopAsync(sessionCts.Token);
            try
            {
                await ReadLoopAsync(sessionCts.Token, _pipe!);
            }
            finally
            {
                sessionCts.Cancel();
                // Waiting here ensures the ping loop has finished before Teardown disposes the
                // pipe it writes to.
                try { await _pingTask; } catch { /* ignored */ }
            }
            // Reached only when the host closed the pipe cleanly or sent Bye.
            Disconnected?.Invoke("The session ended.");
        }
        catch (OperationCanceledException) { Disconnected?.Invoke("Disconnected."); }
        catch (RelayUnreachableException ex)
        {
            unreachable = ex.Message;
            RaiseError(ex.Message);
            Disconnected?.Invoke("Connection failed.");
        }
        catch (AuthenticationException ex)
        {
            // The validation callback rejects every certificate when no code was entered, so an
            // empty code gets a different hint than a wrong one.
            var detail = string.IsNullOrWhiteSpace(options.SecurityCode) ? "Enter the host's security code: " + ex.Message : "Security code mismatch: " + ex.Message;
            RaiseError(detail);
            Disconnected?.Invoke("Connection failed.");
        }
        catch (Exception ex) when (TransportErrors.IsConnectionClosed(ex))
        {
            // A closed transport is reported as a status line, not as an error.
            RaiseStatus("The partner closed the connection.");
            Disconnected?.Invoke("Disconnected.");
        }
        catch (Exception ex)
        {
            RaiseError(ex.Message);
            Disconnected?.Invoke("Connection failed.");
        }
        finally
        {
            Teardown();
        }

        // Raised outside the try so handlers run after Teardown and see a session that is already
        // cleared.
        if (unreachable is not null) RelayUnreachable?.Invoke(unreachable);
    }

    private async Task RunSecureSessionAsync(RelayConnection relay, ConnectOptions options, CancellationToken ct)
    {
        // A null code is treated the same as an empty one, which fails the TLS handshake.
        var expected = (options.SecurityCode ?? "").Trim();
        var peerVerified = false;

        // The SslStream owns the relay stream, so disposing it also closes the relay connection.
        var ssl = new SslStream(relay.Stream, leaveInnerStreamOpen: false);
        try
        {
            await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
            {
                TargetHost = "distantdesktop",
                EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
                CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
                RemoteCertificateValidationCallback = (_, certificate, _, _) =>
                {
                    // No chain or name validation is done; the peer is accepted only if the
                    // security code computed from its certificate matches the entered one,
                    // ignoring case, so "ab12" matches "AB12".
                    if (certificate is null || expected.Length == 0) return false;
                    peerVerified = string.Equals(
                        CertHelper.ComputeSecurityCode(certificate), expected, StringComparison.OrdinalIgnoreCase);
                    return peerVerified;
                },
            }, ct);
        }
        catch
        {
            // Nothing else holds the SslStream yet, so it must be disposed here on a failed
            // handshake.
            try { ssl.Dispose(); } catch { /* ignored */ }
            throw;
        }

        // Copied from the callback's captured local only after the handshake has succeeded.
        PeerVerified = peerVerified;
        var pipe = new MessagePipe(ssl);
        // Stored before the hello exchange so Teardown disposes the pipe if the exchange fails.
        _pipe = pipe;

        await pipe.WriteAsync(Protocol.Hello, HelloRequest.Serialize(new HelloRequest(
            Protocol.Version,
            Environment.MachineName,
            Environment.UserName,
            options.WantsControl,
            SessionCodes.NormalizePin(options.Pin))), ct).ConfigureAwait(false);

        // The first packet after the hello is treated as the acknowledgement; a null read means
        // the host closed the stream.
        var ackPacket = await pipe.ReadAsync(ct);
        if (ackPacket is null) throw new IOException("The host closed the connection during the handshake.");
        var (ack, monitors) = HelloAck.DeserializeWithMonitors(ackPacket.Value);
        // The monitor list is stored before the reject and version checks, so it is set even when
        // the join is refused.
        _monitors = monitors;
        if (!string.IsNullOrEmpty(ack.RejectReason)) throw new InvalidDataException(ack.RejectReason);
        if (ack.Version != Protocol.Version) throw new InvalidDataException("Version mismatch - both machines must run the same build.");

        HostName = string.IsNullOrEmpty(ack.HostName) ? "host" : ack.HostName;
        // Control needs both the host's grant and the viewer's request; the host can change it
        // later through Permission packets.
        ControlAllowed = ack.ControlAllowed && options.WantsControl;
        Screen.EnsureSize(ack.ScreenWidth, ack.ScreenHeight);

        // File transfer.
        _files = new FileTransferManager(pipe, ct, ChooseDestinationAsync);
        _files.Progress += info => TransferProgress?.Invoke(info);
        _files.Notification += m => Notification?.Invoke(m);
        _files.Error += m => ErrorMessage?.Invoke(m);
    }

    private async Task ReadLoopAsync(CancellationToken ct, MessagePipe pipe)
    {
        while (!ct.IsCancellationRequested)
        {
            var packet = await pipe.ReadAsync(ct);
            // A null packet means the host closed the pipe, which ends the session normally.
            if (packet is null) return;
            switch (packet.Value.Type)
            {
                case Protocol.Frame:
                {
                    var (size, _, data) = FrameMessage.DeserializeFull(packet.Value);
                    // The screen is resized before the pixels are applied, so a resolution change
                    // on the host is followed frame by frame.
                    Screen.EnsureSize(size.Width, size.Height);
                    Screen.ApplyFullFrame(data);
                    break;
                }
                case Protocol.Tiles:
                {
                    var (size, _, tiles) = FrameMessage.DeserializeTiles(packet.Value);
                    Screen.EnsureSize(size.Width, size.Height);
                    Screen.ApplyTiles(tiles);
                    break;
                }
                case Protocol.Permission:
                {
                    var allowed = PermissionMessage.Deserialize(packet.Value);
                    // The event fires only on a real change; two Permission packets that both
                    // allow control raise it once.
                    if (allowed != ControlAllowed)
                    {
                        ControlAllowed = allowed;
                        ControlPermissionChanged?.Invoke(allowed);
                    }
                    break;
                }
                case Protocol.MonitorState:
                {
                    var state = MonitorStateMessage.Deserialize(packet.Value);
                    // An empty monitor list keeps the previous one, while the index and lock are
                    // always updated.
                    if (state.Monitors.Count > 0) _monitors = new List<MonitorBounds>(state.Monitors);
                    _selectedMonitor = state.MonitorIndex;
                    _monitorLocked = state.LockedByHost;
                    MonitorChanged?.Invoke(state);
                    break;
                }
                case Protocol.Pong:
                {
                    var sentAt = PingMessage.ReadTicks(packet.Value);
                    // The ticks are this machine's own TickCount64 echoed by the host, so the
                    // difference is the round trip; sent at 1000 and received at 1042 gives 42 ms,
                    // and Max clamps a negative result to 0.
                    LatencyMs = Math.Max(0, Environment.TickCount64 - sentAt);
                    break;
                }
                case Protocol.Bye:
                    return;
                default:
                    // Every other packet type goes to the file manager; it is awaited, so a slow
                    // handler delays the next frame.
                    if (_files is not null) await _files.HandleAsync(packet.Value, ct);
                    break;
            }
        }
    }

    /// <summary>Measures the round trip; the host mirrors it back, so neither side has to guess the
    /// other's clock. A dead pipe just ends this task.</summary>
    private async Task PingLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // Cancelling the delay ends the loop rather than raising an exception.
            try { await Task.Delay(TimeSpan.FromSeconds(5), ct); }
            catch { break; }

            // Copied to a local because Teardown can null the field between the check and the
            // write.
            var pipe = _pipe;
            if (pipe is null) break;
            try { await pipe.WriteAsync(Protocol.Ping, PingMessage.Serialize(Environment.TickCount64), ct); }
            catch { break; }
        }
    }

    // --- outbound input (all fire-and-forget; dropping an input event beats queueing it behind a file chunk) ---

    public void SendMouseMove(double nx, double ny)
    {
        // Input is dropped silently while control is not allowed.
        if (!ControlAllowed) return;
        SendFire(Protocol.MouseEvent, MouseMessage.Serialize(MouseAction.Move, nx, ny, 0, 0));
    }

    public void SendMouseButton(MouseButton button, bool down)
    {
        if (!ControlAllowed) return;
        SendFire(Protocol.MouseEvent, MouseMessage.Serialize(down ? MouseAction.Down : MouseAction.Up, 0, 0, (byte)button, 0));
    }

    public void SendWheel(int delta)
    {
        // A zero wheel delta produces no message.
        if (!ControlAllowed || delta == 0) return;
        SendFire(Protocol.MouseEvent, MouseMessage.Serialize(MouseAction.Wheel, 0, 0, 0, delta));
    }

    public void SendKey(ushort virtualKey, bool down, bool extended)
    {
        if (!ControlAllowed) return;
        SendFire(Protocol.KeyEvent, KeyMessage.Serialize(virtualKey, down, extended));
    }

    public Task SendFileAsync(string path, CancellationToken ct) =>
        (_files ?? throw new InvalidOperationException("Not connected.")).SendAsync(path, ct);

    public void SendDisconnect()
    {
        // Sent whether or not control is allowed, with an empty payload.
        SendFire(Protocol.Bye, Protocol.Build(_ => { }));
    }

    public void SelectMonitor(int monitorIndex)
    {
        if (_monitorLocked) return;
        // With two monitors, 0 and 1 pass through, while 5 or -3 fall back to -1, all monitors;
        // _selectedMonitor changes only when the host answers with MonitorState.
        if (monitorIndex < MonitorSelection.AllMonitorsIndex || monitorIndex >= _monitors.Count)
            monitorIndex = MonitorSelection.AllMonitorsIndex;
        SendFire(Protocol.MonitorSelect, MonitorSelectMessage.Serialize(monitorIndex));
    }

    /// <summary>
    /// Sends a fire-and-forget message without blocking the UI thread. Every caller is the UI thread
    /// (mouse/key input, the canvas, a file drop), but the write takes the pipe's single send lock,
    /// which a multi-megabyte file chunk can hold for seconds on a slow link - so awaiting the write
    /// here would freeze the application for the length of the transfer. Dropping an input event
    /// while the lock is busy is correct for a remote desktop anyway. Faults are observed so a
    /// task-unobserved exception can never crash the process.
    /// </summary>
    private void SendFire(byte type, byte[] payload)
    {
        var pipe = _pipe;
        // Before the handshake or after Teardown the message is dropped.
        if (pipe is null) return;
        try
        {
            pipe.WriteAsync(type, payload, _cts.Token).ContinueWith(
                t => _ = t.Exception,
                TaskContinuationOptions.OnlyOnFaulted);
        }
        catch { /* the session is going down - dropping this write is the right outcome */ }
    }

    /// <summary>
    /// With no subscriber the offer gets null, which declines it.
    /// </summary>
    private Task<string?> ChooseDestinationAsync(FileOffer offer) =>
        FileOfferReceived?.Invoke(offer) ?? Task.FromResult<string?>(null);

    private void RaiseStatus(string message) => StatusChanged?.Invoke(message);
    private void RaiseError(string message) => ErrorMessage?.Invoke(message);

    /// <summary>
    /// Files are disposed before the pipe they write through, and the pipe before the relay stream
    /// underneath it.
    /// </summary>
    private void Teardown()
    {
        _files?.DisposeAll();
        _files = null;
        try { _pipe?.Dispose(); } catch { /* ignored */ }
        _pipe = null;
        try { _relay?.Dispose(); } catch { /* ignored */ }
        _relay = null;
        HostName = null;
        // Reset to the same values as an unconnected session.
        ControlAllowed = false;
    }

    private static string RelayErrorMessage(byte status) => status switch
    {
        RelayHandshake.StatusNotFound => "No session with that id is currently available. Check the id and make sure the other machine is hosting.",
        RelayHandshake.StatusBusy => "That session id is already in use.",
        RelayHandshake.StatusError => "The relay server rejected the request.",
        _ => "The relay server rejected the connection.",
    };

    public ValueTask DisposeAsync()
    {
        // Cancelling ends a running RunAsync through its linked token, and that RunAsync then runs
        // Teardown.
        try { _cts.Cancel(); } catch { /* ignored */ }
        try { _relay?.Dispose(); } catch { /* ignored */ }
        _cts.Dispose();
        Screen.Dispose();
        return ValueTask.CompletedTask;
    }
}
