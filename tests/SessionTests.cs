using DistantDesktop.Client;
using DistantDesktop.Core;
using DistantDesktop.Host;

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

        live.Viewer.SendDisconnect();
        Assert.Equal("The session ended.", await LiveSession.Within(live.ViewerDisconnected.Task));
        await LiveSession.Within(live.HostSawPartnerLeave.Task);
    }
}
