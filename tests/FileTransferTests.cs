using System.IO;

namespace DistantDesktop.Tests;

[Collection("relay")]
public sealed class FileTransferTests(RelayFixture relay) : IDisposable
{
    private readonly string _folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "dd-" + Guid.NewGuid().ToString("N"))).FullName;
    private readonly string _source = Path.Combine(Path.GetTempPath(), "dd-source-" + Guid.NewGuid().ToString("N") + ".bin");

    [Fact]
    public async Task AFileSentByTheViewerArrivesByteForByteInTheFolderTheHostChose()
    {
        var data = WriteSource(1_500_000);
        await using var live = new LiveSession(relay, hostSaves: _ => Task.FromResult<string?>(_folder));
        await live.ConnectedAsync();

        await LiveSession.Within(live.Viewer.SendFileAsync(_source, CancellationToken.None).ContinueWith(_ => true));

        var received = Path.Combine(_folder, Path.GetFileName(_source));
        Assert.Equal(data, File.ReadAllBytes(received));
        Assert.Equal(new[] { received }, Directory.GetFiles(_folder));
        lock (live.ViewerNotices)
            Assert.Contains($"Sent {Path.GetFileName(_source)}.", live.ViewerNotices);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task AnOfferTheReceiverDeclinesOrCannotSaveTellsTheSenderWhyAndWritesNothing(bool missingFolder)
    {
        WriteSource(1000);
        var missing = Path.Combine(_folder, "missing");
        await using var live = new LiveSession(relay, hostSaves: _ => Task.FromResult<string?>(missingFolder ? missing : null));
        await live.ConnectedAsync();

        await LiveSession.Within(live.Viewer.SendFileAsync(_source, CancellationToken.None).ContinueWith(_ => true));

        lock (live.ViewerNotices)
        {
            var notice = Assert.Single(live.ViewerNotices);
            Assert.StartsWith(Path.GetFileName(_source) + " was declined: ", notice);
            Assert.Contains(missingFolder ? missing : "The receiver declined the file.", notice);
        }
        Assert.Empty(Directory.GetFiles(_folder, "*", SearchOption.AllDirectories));
    }

    [Fact]
    public async Task DisconnectingMidTransferLeavesNoPartialFile()
    {
        WriteSource(40_000_000);
        var live = new LiveSession(relay, hostSaves: _ => Task.FromResult<string?>(_folder));
        var receiving = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        live.Host.TransferProgress += _ => receiving.TrySetResult(true);
        await live.ConnectedAsync();

        var sending = live.Viewer.SendFileAsync(_source, CancellationToken.None);
        await LiveSession.Within(receiving.Task);
        Assert.NotEmpty(Directory.GetFiles(_folder));
        await live.DisposeAsync();
        await LiveSession.Within(sending.ContinueWith(_ => true));

        Assert.Empty(Directory.GetFiles(_folder));
    }

    private byte[] WriteSource(int size)
    {
        var data = new byte[size];
        new Random(size).NextBytes(data);
        File.WriteAllBytes(_source, data);
        return data;
    }

    public void Dispose()
    {
        File.Delete(_source);
        Directory.Delete(_folder, recursive: true);
    }
}
