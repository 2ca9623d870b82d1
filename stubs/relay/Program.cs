/*
 * Stand-in for the relay server, which can't be had here. It speaks what RelayLink, HostSession and
 * ControllerSession speak: transport byte and ack (a TLS offer gets "TLS unavailable", as no client
 * would trust a certificate of its own), then role, id length and id; a host waits under its id
 * until a viewer asks for it, then both get StatusGo and the relay copies bytes both ways until
 * either side closes.
 * Usage: relay [port]   (7777 by default; 0 picks a free port). Listens on 127.0.0.1 only.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using static DistantDesktop.Shared.RelayHandshake;

var port = args.Length > 0 ? int.Parse(args[0]) : 7777;
var waiting = new Dictionary<string, Pairing>();
var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"Relay listening on 127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}");

while (true)
    _ = ServeAsync(await listener.AcceptTcpClientAsync());

async Task ServeAsync(TcpClient client)
{
    using (client)
    {
        try
        {
            client.NoDelay = true;
            using var stream = await NegotiateAsync(client.GetStream());
            if (stream is null)
                return;
            var role = await ReadByteAsync(stream);
            var id = Encoding.UTF8.GetString(await ReadExactAsync(stream, await ReadByteAsync(stream)));
            if (role < MinRole || role > MaxRole)
                await SendAsync(stream, StatusError);
            else if (role == RoleHost)
                await HostAsync(id, stream);
            else
                await ViewerAsync(id, stream);
        }
        catch (Exception)
        {
            // A client that goes away mid-way only ends its own connection.
        }
    }
}

async Task<Stream?> NegotiateAsync(NetworkStream stream)
{
    var transport = await ReadByteAsync(stream);
    if (transport != TransportPlain && transport != TransportTls)
    {
        await SendAsync(stream, AckRejected);
        return null;
    }

    // Clients only take a relay certificate that their machine trusts, which a stand-in can't have:
    // a TLS offer is answered with "TLS unavailable" and the hop stays plain.
    await SendAsync(stream, transport == TransportTls ? AckTlsUnavailable : AckOk);
    return stream;
}

async Task HostAsync(string id, Stream host)
{
    var entry = new Pairing();
    lock (waiting)
    {
        if (!waiting.TryAdd(id, entry))
            entry = null;
    }
    if (entry is null)
    {
        await SendAsync(host, StatusBusy);
        return;
    }

    try
    {
        await SendAsync(host, StatusWaiting);
        // A read that ends before a viewer comes means the host went away: its id is freed.
        var first = new byte[1];
        var read = host.ReadAsync(first, 0, 1);
        if (await Task.WhenAny(read, entry.Partner.Task) == read)
        {
            lock (waiting)
            {
                if (waiting.TryGetValue(id, out var current) && current == entry)
                    waiting.Remove(id);
            }
        }
        if (!entry.Partner.Task.IsCompleted)
            return;

        using var viewer = entry.Partner.Task.Result;
        await SendAsync(viewer, StatusGo);
        await SendAsync(host, StatusGo);
        var toViewer = Task.Run(async () =>
        {
            var n = await read;
            if (n == 0)
                return;
            await viewer.WriteAsync(first.AsMemory(0, n));
            await host.CopyToAsync(viewer);
        });
        await Task.WhenAny(toViewer, viewer.CopyToAsync(host));
    }
    finally
    {
        entry.Done.TrySetResult();
    }
}

async Task ViewerAsync(string id, Stream viewer)
{
    Pairing? entry;
    lock (waiting)
    {
        if (waiting.Remove(id, out entry))
            entry.Partner.SetResult(viewer);
    }
    if (entry is null)
        await SendAsync(viewer, StatusNotFound);
    else
        await entry.Done.Task;
}

static async Task<byte> ReadByteAsync(Stream stream) => (await ReadExactAsync(stream, 1))[0];

static async Task<byte[]> ReadExactAsync(Stream stream, int count)
{
    var buffer = new byte[count];
    await stream.ReadExactlyAsync(buffer);
    return buffer;
}

static async Task SendAsync(Stream stream, byte value)
{
    await stream.WriteAsync(new[] { value });
    await stream.FlushAsync();
}

/// <summary>A host waiting under its id: the viewer that takes it, and the end of their piping.</summary>
sealed class Pairing
{
    public readonly TaskCompletionSource<Stream> Partner = new(TaskCreationOptions.RunContinuationsAsynchronously);
    public readonly TaskCompletionSource Done = new(TaskCreationOptions.RunContinuationsAsynchronously);
}
