using System.Drawing;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using DistantDesktop.Core;
using DistantDesktop.Net;
using DistantDesktop.Shared;

namespace DistantDesktop.Host;

public sealed record HostStartFailure(string Message, bool RelayUnreachable);

public sealed class HostSession : IAsyncDisposable
{
    private readonly AppSettings _settings;
    private readonly ScreenCapturer _capturer = new();
    private CancellationTokenSource? _cts;
    private RelayConnection? _relay;
    private MessagePipe? _pipe;
    private FileTransferManager? _files;
    private CertificateHolder? _certificate;
    private volatile bool _connected;
    private bool _partnerEverConnected;
    private int _sequence;
    private int _idleFrames;
    private bool _allowRemoteInput = true;
    private bool _monitorLocked;
    private List<MonitorBounds> _monitors = new();
    private int _selectedMonitor = MonitorSelection.AllMonitorsIndex;
    private bool _followController = true;

    public string SessionId { get; }
    public string Pin { get; }
    public string SecurityCode => _certificate?.SecurityCode ?? "";
    public bool IsConnected => _connected;
    public string? PartnerName { get; private set; }

    /// <summary>How the relay connection is secured - "TLS" or "plain".</summary>
    public string RelayTransport { get; private set; } = "";
    /// <summary>The relay IP address we actually connected to (set once connected).</summary>
    public string RelayEndPoint { get; private set; } = "";

    public IReadOnlyList<MonitorBounds> Monitors => _monitors;
    public int SelectedMonitor => _selectedMonitor;

    /// <summary>Whether the controller may switch the captured monitor.</summary>
    public bool FollowController
    {
        get => _followController;
        set
        {
            if (_followController == value) return;
            _followController = value;
            SetMonitor(_selectedMonitor, locked: !value, force: true);
        }
    }

    public event Action<MonitorState>? MonitorChanged;
    public event Action<string>? StatusChanged;
    public event Action<string>? PartnerConnected;
    public event Action<string>? PartnerDisconnected;
    public event Action<string>? Notification;
    public event Action<string>? ErrorMessage;
    public event Action<HostStartFailure>? StartFailed;
    public event Action<TransferInfo>? TransferProgress;
    public event Func<FileOffer, Task<string?>>? FileOfferReceived;

    public HostSession(AppSettings settings)
    {
        _settings = settings;
        SessionId = SessionCodes.NewSessionId();
        Pin = SessionCodes.NewPin();
        _allowRemoteInput = settings.AllowRemoteInput;
        _capturer.ScalePercent = settings.ScalePercent;
        _capturer.Quality = settings.Quality;
        _certificate = CertHelper.CreateSelfSigned();
        _monitors = WinApi.EnumerateMonitors();
        ApplyCaptureRegion();
    }

    /// <summary>Switch the captured monitor; -1 means the whole desktop.</summary>
    public void SelectMonitor(int monitorIndex, bool fromController)
    {
        if (fromController && (_monitorLocked || !_followController))
            return;
        SetMonitor(monitorIndex, _monitorLocked, force: true);
    }

    private void SetMonitor(int monitorIndex, bool locked, bool force)
    {
        if (monitorIndex < MonitorSelection.AllMonitorsIndex || monitorIndex >= _monitors.Count)
            monitorIndex = MonitorSelection.AllMonitorsIndex;
        bool changed = monitorIndex != _selectedMonitor || locked != _monitorLocked;
        _selectedMonitor = monitorIndex;
        _monitorLocked = locked;
        if (!changed && !force) return;

        ApplyCaptureRegion();
        _capturer.ForceKeyframe();
        if (_connected)
            SendFire(Protocol.MonitorState, MonitorStateMessage.Serialize(new MonitorState(_selectedMonitor, _monitorLocked, _monitors)));
        MonitorChanged?.Invoke(new MonitorState(_selectedMonitor, _monitorLocked, _monitors));
    }

    private void ApplyCaptureRegion()
    {
        _capturer.CaptureRegion = _selectedMonitor >= 0 && _selectedMonitor < _monitors.Count
            ? _monitors[_selectedMonitor].Bounds
            : Rectangle.Empty;
    }

    private Rectangle CaptureRegion => _capturer.CaptureRegion;

    /// <summary>Send a file to the connected partner.</summary>
    public Task SendFileAsync(string path, CancellationToken ct) =>
        _files?.SendAsync(path, ct)
        ?? throw new InvalidOperationException("No partner is connected.");

    public int Quality
    {
        get => _capturer.Quality;
        set => _capturer.Quality = Math.Clamp(value, 20, 95);
    }

    public int ScalePercent
    {
        get => _capturer.ScalePercent;
        set => _capturer.ScalePercent = Math.Clamp(value, 30, 100);
    }

    /// <summary>The host can withdraw input permission at any time - the viewer is told.</summary>
    public bool AllowRemoteInput
    {
        get => _allowRemoteInput;
        set
        {
            if (_allowRemoteInput == value) return;
            _allowRemoteInput = value;
            if (_connected)
                SendFire(Protocol.Permission, PermissionMessage.Serialize(value));
        }
    }

    // ---- The session's lifetime ----

    public async Task RunAsync(CancellationToken externalToken)
    {
        _cts = CancellationTokenSource.CreateLinkedTokenSource(externalToken);
        var ct = _cts.Token;
        HostStartFailure? failure = null;
        _partnerEverConnected = false;

        try
        {
            // Recreate the certificate if an earlier teardown disposed it.
            _certificate ??= CertHelper.CreateSelfSigned();

            RaiseStatus("Connecting to the relay server...");
            var relay = _relay = await RelayLink.ConnectAsync(_settings.RelayAddress, ct, true);
            RelayTransport = relay.IsTls ? "TLS" : "plain";
            RelayEndPoint = relay.Endpoint;
            await RelayLink.SendRoleAsync(relay, RelayHandshake.RoleHost, SessionId, ct);

            // Wait until the relay pairs us with a partner.
            var status = await RelayLink.ReadStatusAsync(relay, ct);
            while (status == RelayHandshake.StatusWaiting)
                status = await RelayLink.ReadStatusAsync(relay, ct);
            if (status != RelayHandshake.StatusGo)
                throw new InvalidOperationException(RelayErrorMessage(status));

            RaiseStatus("Partner found - securing the channel...");
            await RunSecureSessionAsync(relay, ct);
        }
        catch (RelayUnreachableException ex)
        {
            failure = new HostStartFailure(ex.Message, RelayUnreachable: true);
            RaiseError(ex.Message);
        }
        catch (OperationCanceledException)
        {
            RaiseStatus("Stopped.");
        }
        catch (Exception ex) when (TransportErrors.IsConnectionClosed(ex))
        {
            if (!_partnerEverConnected)
                failure = new HostStartFailure("The connection was closed.", false);
        }
        catch (Exception ex)
        {
            failure = new HostStartFailure(ex.Message, false);
            RaiseError(ex.Message);
        }
        finally
        {
            await TeardownAsync();
        }

        if (failure is not null && !_partnerEverConnected)
            StartFailed?.Invoke(failure);
    }

    private async Task RunSecureSessionAsync(RelayConnection relay, CancellationToken ct)
    {
        var ssl = new SslStream(relay.Stream, leaveInnerStreamOpen: false);
        try
        {
            await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
            {
                ServerCertificate = _certificate!.Certificate,
                ClientCertificateRequired = false,
                EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
                CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
            }, ct);
        }
        catch
        {
            try { ssl.Dispose(); } catch { }
            throw;
        }

        var pipe = _pipe = new MessagePipe(ssl);
        // Recreated per session, once the handshake has succeeded.
        _files = null;

        var first = await pipe.ReadAsync(ct) ?? throw new IOException("The partner closed the connection during the handshake.");
        if (first.Type != Protocol.Hello)
            throw new InvalidDataException("The partner sent an unexpected handshake.");

        var hello = HelloRequest.Deserialize(first);
        if (hello.Version != Protocol.Version)
        {
            await RejectAsync(pipe, "Version mismatch - both machines must run the same build.", ct);
            throw new InvalidDataException("Version mismatch.");
        }
        if (!string.Equals(hello.Pin, Pin, StringComparison.Ordinal))
        {
            await RejectAsync(pipe, "Wrong PIN for this session.", ct);
            throw new UnauthorizedAccessException("The partner used the wrong PIN.");
        }

        var screen = WinApi.VirtualScreenBounds;
        await pipe.WriteAsync(Protocol.HelloAck, HelloAck.Serialize(new HelloAck(
            Protocol.Version, Environment.MachineName, Environment.UserName,
            screen.Width, screen.Height, _allowRemoteInput, ""), _monitors), ct).ConfigureAwait(false);

        _files = new FileTransferManager(pipe, ct, ChooseDestinationAsync);
        _files.Progress += info => TransferProgress?.Invoke(info);
        _files.Notification += message => Notification?.Invoke(message);
        _files.Error += message => ErrorMessage?.Invoke(message);

        PartnerName = hello.ComputerName + " (" + hello.UserName + ")";
        _connected = true;
        _partnerEverConnected = true;
        _idleFrames = 0;

        _capturer.ForceKeyframe();
        RaiseStatus("Controlling: " + PartnerName);
        PartnerConnected?.Invoke(PartnerName);

        await pipe.WriteAsync(Protocol.MonitorState,
            MonitorStateMessage.Serialize(new MonitorState(_selectedMonitor, _monitorLocked, _monitors)), ct).ConfigureAwait(false);

        using var sessionCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var capture = Task.Run(() => CaptureLoopAsync(sessionCts.Token, pipe), sessionCts.Token);
        try
        {
            await ReadLoopAsync(sessionCts.Token, pipe);
        }
        finally
        {
            sessionCts.Cancel();
            try { await capture; } catch { }
        }

        var name = PartnerName ?? "partner";
        _connected = false;
        PartnerName = null;
        PartnerDisconnected?.Invoke(name);
    }

    private async Task ReadLoopAsync(CancellationToken ct, MessagePipe pipe)
    {
        while (!ct.IsCancellationRequested)
        {
            var packet = await pipe.ReadAsync(ct);
            if (packet is null) break;

            switch (packet.Value.Type)
            {
                case Protocol.MouseEvent:
                    if (_allowRemoteInput)
                        ApplyMouse(packet.Value);
                    break;
                case Protocol.KeyEvent:
                    if (_allowRemoteInput)
                        ApplyKey(packet.Value);
                    break;
                case Protocol.MonitorSelect:
                    SelectMonitor(MonitorSelectMessage.Deserialize(packet.Value), true);
                    break;
                case Protocol.Ping:
                    SendFire(Protocol.Pong, PingMessage.Serialize(PingMessage.ReadTicks(packet.Value)));
                    break;
                case Protocol.Bye:
                    return;
                default:
                    if (_files is not null)
                        await _files.HandleAsync(packet.Value, ct);
                    break;
            }
        }
    }

    private void ApplyMouse(Packet p)
    {
        try
        {
            var (action, x, y, button, wheelDelta) = MouseMessage.Deserialize(p);
            switch (action)
            {
                case MouseAction.Move:
                    InputInjector.Move(x, y, CaptureRegion);
                    break;
                case MouseAction.Down:
                    InputInjector.Button((MouseButton)button, true);
                    break;
                case MouseAction.Up:
                    InputInjector.Button((MouseButton)button, false);
                    break;
                case MouseAction.Wheel:
                    InputInjector.Wheel(wheelDelta);
                    break;
            }
        }
        catch
        {
            // A malformed input packet must never kill the session.
        }
    }

    private void ApplyKey(Packet p)
    {
        try
        {
            var (vk, down, extended) = KeyMessage.Deserialize(p);
            InputInjector.Key(vk, down, extended);
        }
        catch
        {
        }
    }

    private async Task CaptureLoopAsync(CancellationToken ct, MessagePipe pipe)
    {
        // How often we capture and send a frame - the Capture-FPS setting, 5-60.
        int configured = Math.Clamp(_settings.Fps, 5, 60);
        var stopwatch = new System.Diagnostics.Stopwatch();

        while (!ct.IsCancellationRequested)
        {
            stopwatch.Restart();

            CapturedFrame frame;
            try
            {
                frame = _capturer.Capture();
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                RaiseError("Screen capture failed: " + ex.Message);
                break;
            }

            try
            {
                if (frame.IsEmpty)
                {
                    _idleFrames++;
                }
                else
                {
                    _idleFrames = 0;
                    var seq = Interlocked.Increment(ref _sequence);
                    var payload = frame.IsFullFrame
                        ? FrameMessage.SerializeFull(frame.ScreenSize, seq, frame.FullJpeg!)
                        : FrameMessage.SerializeTiles(frame.ScreenSize, seq, frame.Tiles!);
                    await pipe.WriteAsync(frame.IsFullFrame ? Protocol.Frame : Protocol.Tiles, payload, ct);
                }
            }
            catch
            {
                break; // the connection went away
            }

            // Slow down when the screen is static, to save bandwidth.
            int fps = _idleFrames > 3 ? Math.Min(configured, 8) : configured;
            int waitMs = 1000 / fps - (int)stopwatch.ElapsedMilliseconds;
            if (waitMs > 0)
            {
                try { await Task.Delay(waitMs, ct); }
                catch { break; }
            }
        }
    }

    private Task<string?> ChooseDestinationAsync(FileOffer offer) =>
        FileOfferReceived is null ? Task.FromResult<string?>(null) : FileOfferReceived(offer);

    private static async Task RejectAsync(MessagePipe pipe, string reason, CancellationToken ct) =>
        await pipe.WriteAsync(Protocol.HelloAck,
            HelloAck.Serialize(new HelloAck(Protocol.Version, "", "", 0, 0, false, reason), null), ct).ConfigureAwait(false);

    /// <summary>Send without waiting; a failed send is observed and ignored.</summary>
    private void SendFire(byte type, byte[] payload)
    {
        var pipe = _pipe;
        if (pipe is null) return;
        try
        {
            _ = pipe.WriteAsync(type, payload, _cts?.Token ?? CancellationToken.None)
                .ContinueWith(t => _ = t.Exception,
                              TaskContinuationOptions.OnlyOnFaulted);
        }
        catch
        {
        }
    }

    private async Task TeardownAsync()
    {
        var wasConnected = _connected;
        var partner = PartnerName;
        _connected = false;
        PartnerName = null;
        _files?.DisposeAll();
        _files = null;
        try { _pipe?.Dispose(); } catch { }
        _pipe = null;
        try { _relay?.Dispose(); } catch { }
        _relay = null;
        _certificate?.Dispose();
        _certificate = null;
        if (wasConnected && partner is not null)
            PartnerDisconnected?.Invoke(partner);
        RaiseStatus("Not hosting.");
    }

    private static string RelayErrorMessage(byte status) => status switch
    {
        RelayHandshake.StatusNotFound => "Relay could not find that session.",
        RelayHandshake.StatusBusy => "That session id is already in use - pick a new one.",
        _ => "The relay server rejected the connection.",
    };

    private void RaiseStatus(string message) => StatusChanged?.Invoke(message);

    private void RaiseError(string message) => ErrorMessage?.Invoke(message);

    public ValueTask DisposeAsync()
    {
        try { _cts?.Cancel(); } catch { }
        try { _relay?.Dispose(); } catch { }
        _cts?.Dispose();
        _capturer.Dispose();
        return ValueTask.CompletedTask;
    }
}
