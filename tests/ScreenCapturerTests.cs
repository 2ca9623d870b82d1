using System.Drawing;
using System.IO;
using DistantDesktop.Host;

namespace DistantDesktop.Tests;

public sealed class ScreenCapturerTests
{
    [Fact]
    public void FullFrameFirstThenNothingThenOnlyTheChangedTilesThenFullAgainAfterForceKeyframe()
    {
        using var form = new Form
        {
            FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual,
            Location = new Point(100, 100), Size = new Size(300, 220), BackColor = Color.DarkRed,
        };
        form.Show();
        Settle(form);
        using var capturer = new ScreenCapturer { CaptureRegion = new Rectangle(100, 100, 256, 192), ScalePercent = 50, Quality = 80 };

        var first = capturer.Capture();
        Assert.True(first.IsFullFrame);
        Assert.Equal(new Size(128, 96), first.ScreenSize);
        using (var image = Image.FromStream(new MemoryStream(first.FullJpeg!)))
            Assert.Equal(new Size(128, 96), image.Size);

        Assert.True(capturer.Capture().IsEmpty);

        // A 40x40 square at (60, 60) of the region is (30, 30, 20, 20) scaled: inside the tile at (0, 0).
        form.Controls.Add(new Panel { Location = new Point(60, 60), Size = new Size(40, 40), BackColor = Color.Yellow });
        Settle(form);
        var changed = capturer.Capture();
        Assert.False(changed.IsFullFrame);
        var tile = Assert.Single(changed.Tiles);
        Assert.Equal(new Rectangle(0, 0, 64, 64), tile.Rect);

        capturer.ForceKeyframe();
        Assert.True(capturer.Capture().IsFullFrame);
    }

    private static void Settle(Form form)
    {
        for (var i = 0; i < 5; i++)
        {
            form.Refresh();
            Application.DoEvents();
            Thread.Sleep(100);
        }
    }
}
