using System.Diagnostics;
using System.Reflection;
using DistantDesktop.Client;
using DistantDesktop.Core;
using DistantDesktop.Host;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DistantDesktop.Tests;

/// <summary>The relay stand-in from stubs/relay, started on a free loopback port for the tests.</summary>
public sealed class RelayFixture : IDisposable
{
    private readonly Process _process;

    public string Address { get; }

    public RelayFixture()
    {
        var path = typeof(RelayFixture).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "RelayPath").Value!;
        _process = Process.Start(new ProcessStartInfo("dotnet", $"\"{path}\" 0") { RedirectStandardOutput = true, UseShellExecute = false })!;
        var line = _process.StandardOutput.ReadLine() ?? throw new InvalidOperationException("The relay did not start.");
        Address = "127.0.0.1:" + line.Substring(line.LastIndexOf(':') + 1);
    }

    public void Dispose()
    {
        try { _process.Kill(); } catch (InvalidOperationException) { }
        _process.Dispose();
    }
}

[CollectionDefinition("relay")]
public sealed class RelayCollection : ICollectionFixture<RelayFixture>;

/// <summary>A host and a viewer paired through the relay, as the two windows run them.</summary>
public sealed class LiveSession : IAsyncDisposable
{
    public readonly HostSession Host;
    public readonly ControllerSession Viewer;
    public readonly Task HostRun;
    public readonly Task ViewerRun;
    public readonly TaskCompletionSource<string> HostSawPartner = new(TaskCreationOptions.RunContinuationsAsynchronously);
    public readonly TaskCompletionSource<string> ViewerConnected = new(TaskCreationOptions.RunContinuationsAsynchronously);
    public readonly TaskCompletionSource<string> HostSawPartnerLeave = new(TaskCreationOptions.RunContinuationsAsynchronously);
    public readonly TaskCompletionSource<string> ViewerDisconnected = new(TaskCreationOptions.RunContinuationsAsynchronously);
    public readonly List<string> ViewerErrors = new();
    public readonly List<string> ViewerNotices = new();
    private readonly CancellationTokenSource _cts = new();

    public readonly ConnectOptions Options;

    /// <param name="startViewer">False leaves running the viewer to the caller (the viewer window).</param>
    public LiveSession(RelayFixture relay, string? pin = null, Func<HostSession, string>? securityCode = null, string? sessionId = null,
        Func<FileOffer, Task<string?>>? hostSaves = null, bool startViewer = true)
    {
        var settings = new AppSettings { RelayAddress = relay.Address, Fps = 10 };
        Host = new HostSession(settings);
        Host.PartnerConnected += n => HostSawPartner.TrySetResult(n);
        Host.PartnerDisconnected += n => HostSawPartnerLeave.TrySetResult(n);
        if (hostSaves is not null)
            Host.FileOfferReceived += hostSaves;
        HostRun = Task.Run(() => Host.RunAsync(_cts.Token));
        // The host registers its id right after its relay link is up; the viewer asks for it after that.
        SpinWait.SpinUntil(() => Host.RelayEndPoint.Length > 0, TimeSpan.FromSeconds(20));
        Thread.Sleep(500);

        Viewer = new ControllerSession(settings);
        Viewer.Connected += n => ViewerConnected.TrySetResult(n);
        Viewer.Disconnected += r => ViewerDisconnected.TrySetResult(r);
        Viewer.ErrorMessage += e => { lock (ViewerErrors) ViewerErrors.Add(e); };
        Viewer.Notification += n => { lock (ViewerNotices) ViewerNotices.Add(n); };
        Options = new ConnectOptions(relay.Address, sessionId ?? Host.SessionId, pin ?? Host.Pin, (securityCode ?? (host => host.SecurityCode))(Host), true);
        ViewerRun = startViewer ? Task.Run(() => Viewer.RunAsync(Options, _cts.Token)) : Task.CompletedTask;
    }

    public async Task ConnectedAsync()
    {
        await Within(ViewerConnected.Task);
        await Within(HostSawPartner.Task);
    }

    public static async Task<T> Within<T>(Task<T> task, int seconds = 30)
    {
        if (await Task.WhenAny(task, Task.Delay(TimeSpan.FromSeconds(seconds))) != task)
            throw new TimeoutException("Nothing happened within " + seconds + " s.");
        return await task;
    }

    public async ValueTask DisposeAsync()
    {
        Viewer.SendDisconnect();
        await Task.WhenAny(Task.WhenAll(HostRun, ViewerRun), Task.Delay(3000));
        _cts.Cancel();
        await Task.WhenAny(Task.WhenAll(HostRun, ViewerRun), Task.Delay(10000));
        await Viewer.DisposeAsync();
        await Host.DisposeAsync();
    }
}
