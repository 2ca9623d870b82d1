using DistantDesktop.Core;
using DistantDesktop.UI;

namespace DistantDesktop.Tests;

[Collection("relay")]
public sealed class WindowTests(RelayFixture relay)
{
    [Fact]
    public void MonitorTabsShowAllAndEachMonitorAndReportClicksUnlessLocked()
    {
        using var form = new Form();
        var tabs = new MonitorTabs();
        form.Controls.Add(tabs);
        form.Show();
        var picks = new List<int>();
        tabs.SelectionChanged += picks.Add;

        tabs.SetMonitors([new MonitorBounds(0, 0, 1920, 1080, true, "one"), new MonitorBounds(1920, 0, 1080, 1920, false, "two")]);
        tabs.SetSelected(-1, false);
        var buttons = tabs.Controls.OfType<Button>().ToList();
        Assert.True(tabs.Visible);
        Assert.Equal(new[] { "All", "1 · 1920x1080", "2 · 1080x1920 ▮" }, buttons.Select(b => b.Text));

        buttons[2].PerformClick();
        tabs.SetSelected(0, lockedByHost: true);
        buttons[1].PerformClick();
        buttons[2].PerformClick();

        Assert.Equal(new[] { 1 }, picks);
        Assert.Contains(tabs.Controls.OfType<Label>(), l => l.Visible && l.Text == "(locked by host)");
    }

    [Fact]
    public async Task TheViewerWindowShowsTheHostAndGoesViewOnlyWhenTheHostWithdrawsInput()
    {
        await using var live = new LiveSession(relay, startViewer: false);
        using (var window = new ViewerForm(live.Viewer, live.Options))
        {
            window.Show();
            var view = window.Controls.OfType<RemoteView>().Single();
            PumpUntil(() => window.Text.StartsWith(Environment.MachineName) && view.InputEnabled);
            Assert.Same(live.Viewer.Screen, view.Screen);

            live.Host.AllowRemoteInput = false;
            PumpUntil(() => !view.InputEnabled);
            Assert.EndsWith("view only", view.OverlayText);

            window.Close();
            PumpUntil(() => live.HostSawPartnerLeave.Task.IsCompleted);
        }
    }

    private static void PumpUntil(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "The window did not get there within 30 s.");
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }
}
