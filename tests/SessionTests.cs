using System.Net;
using System.Net.Sockets;
using DistantDesktop.Client;
using DistantDesktop.Core;
using DistantDesktop.Host;
using DistantDesktop.Shared;

namespace DistantDesktop.Tests;

[Collection("relay")]
public sealed class SessionTests(RelayFixture relay)
{
    [Fact]
    public async Task HostAndViewerMeetThroughTheRelayAndTheViewerGetsTheScreen()
    {
        await using var live = new LiveSession(relay);
        // The host streams at the default scale of 80 %, so the first frame resizes the viewer's buffer to that.
        var scaledWidth = WinApi.VirtualScreenBounds.Width * 80 / 100;
        var frame = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        live.Viewer.Screen.Changed += () => { if (live.Viewer.Screen.Size.Width == scaledWidth) frame.TrySetResult(true); };
        await live.ConnectedAsync();
        await LiveSession.Within(frame.Task);
        Assert.Equal(Environment.MachineName, live.Viewer.HostName);
        Assert.True(live.Viewer.PeerVerified);

        live.Viewer.SendDisconnect();
        Assert.Equal("The session ended.", await LiveSession.Within(live.ViewerDisconnected.Task));
        await LiveSession.Within(live.HostSawPartnerLeave.Task);
    }

    [Theory]
    [InlineData("unknown id", "No session with that id is currently available.")]
    [InlineData("wrong PIN", "Wrong PIN for this session.")]
    [InlineData("other security code", "Security code mismatch: ")]
    [InlineData("no security code", "Enter the host's security code: ")]
    public async Task AFailedJoinTellsTheViewerWhy(string fault, string expected)
    {
        await using var live = new LiveSession(relay,
            sessionId: fault == "unknown id" ? "000 000 000" : null,
            pin: fault == "wrong PIN" ? "000000" : null,
            securityCode: fault == "other security code" ? _ => "0000-0000-0000" : fault == "no security code" ? _ => "" : null);

        Assert.Equal("Connection failed.", await LiveSession.Within(live.ViewerDisconnected.Task));
        lock (live.ViewerErrors)
            Assert.StartsWith(expected, Assert.Single(live.ViewerErrors));
        Assert.False(live.ViewerConnected.Task.IsCompleted);
    }

    [Fact]
    public async Task ARelayWhereNothingListensIsReportedAsUnreachableOnBothSides()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var address = "127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var settings = new AppSettings { RelayAddress = address };

        await using var host = new HostSession(settings);
        HostStartFailure? failure = null;
        host.StartFailed += f => failure = f;
        await host.RunAsync(CancellationToken.None);
        Assert.True(failure?.RelayUnreachable);

        await using var viewer = new ControllerSession(settings);
        string? unreachable = null;
        viewer.RelayUnreachable += message => unreachable = message;
        await viewer.RunAsync(new ConnectOptions(address, "123456789", "123456", null, true), CancellationToken.None);
        Assert.Contains(address, unreachable);
    }

    [Fact]
    public async Task ARelayWhoseCertificateTheMachineDoesNotTrustIsReportedAsUnreachable()
    {
        using var certificate = CertHelper.CreateSelfSigned();
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        _ = Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync();
            var stream = client.GetStream();
            stream.ReadByte();
            stream.WriteByte(RelayHandshake.AckOk);
            using var tls = new System.Net.Security.SslStream(stream);
            await tls.AuthenticateAsServerAsync(certificate.Certificate);
        });

        await using var host = new HostSession(new AppSettings { RelayAddress = "127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port });
        HostStartFailure? failure = null;
        host.StartFailed += f => failure = f;
        await host.RunAsync(CancellationToken.None);
        listener.Stop();
        Assert.True(failure?.RelayUnreachable);
        Assert.Contains("relay handshake", failure!.Message);
    }

    [Fact]
    public async Task StoppingAHostThatWaitsForAPartnerEndsItsRun()
    {
        await using var host = new HostSession(new AppSettings { RelayAddress = relay.Address });
        var statuses = new List<string>();
        host.StatusChanged += s => { lock (statuses) statuses.Add(s); };
        using var stop = new CancellationTokenSource();
        var run = Task.Run(() => host.RunAsync(stop.Token));
        await Task.Delay(1500);

        stop.Cancel();
        await LiveSession.Within(run.ContinueWith(_ => true), 5);
        lock (statuses)
            Assert.Equal(new[] { "Connecting to the relay server...", "Stopped.", "Not hosting." }, statuses);
    }

    [Fact]
    public async Task TheHostWithdrawsAndRestoresRemoteInput()
    {
        await using var live = new LiveSession(relay);
        var withdrawn = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var restored = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        live.Viewer.ControlPermissionChanged += allowed => (allowed ? restored : withdrawn).TrySetResult(allowed);
        await live.ConnectedAsync();
        Assert.True(live.Viewer.ControlAllowed);

        live.Host.AllowRemoteInput = false;
        await LiveSession.Within(withdrawn.Task);
        Assert.False(live.Viewer.ControlAllowed);
        live.Host.AllowRemoteInput = true;
        await LiveSession.Within(restored.Task);
        Assert.True(live.Viewer.ControlAllowed);
    }

    [Fact]
    public void ExtendedKeysAreTheNavigationAndRightHandModifierKeys()
    {
        foreach (var key in new[] { Keys.Left, Keys.Up, Keys.Right, Keys.Down, Keys.Insert, Keys.Delete, Keys.Home, Keys.End,
                     Keys.PageUp, Keys.PageDown, Keys.NumLock, Keys.Divide, Keys.Apps, Keys.LWin, Keys.RWin, Keys.PrintScreen,
                     Keys.RControlKey, Keys.RMenu })
            Assert.True(InputInjector.IsExtendedKey((ushort)key), key.ToString());
        foreach (var key in new[] { Keys.A, Keys.D1, Keys.Enter, Keys.Space, Keys.NumPad5, Keys.LControlKey, Keys.ShiftKey, Keys.F5 })
            Assert.False(InputInjector.IsExtendedKey((ushort)key), key.ToString());
    }
}
