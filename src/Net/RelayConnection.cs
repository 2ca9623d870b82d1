/*
 * Bundles the socket, its stream, a flag for TLS and the endpoint text of one relay link.
 * Disposing it closes the stream first and then the socket.
 */
using System.Net.Security;
using System.Net.Sockets;

namespace DistantDesktop.Net;

/// <summary>
/// One established link to the relay. <see cref="IsTls"/> tells whether the link is encrypted.
/// </summary>
public sealed class RelayConnection : IDisposable
{
    internal RelayConnection(TcpClient client, Stream stream, bool isTls, string endpoint)
    {
        Client = client;
        Stream = stream;
        IsTls = isTls;
        Endpoint = endpoint;
    }

    public TcpClient Client { get; }
    public Stream Stream { get; }
    public bool IsTls { get; }
    public string Endpoint { get; }

    public void Dispose()
    {
        // Each step swallows its own exception, so a failed stream close still lets the socket
        // close.
        try { Stream.Dispose(); } catch { }
        try { Client.Dispose(); } catch { }
    }
}
