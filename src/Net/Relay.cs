using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using DistantDesktop.Shared;

namespace DistantDesktop.Net
{
    /// <summary>
    /// Relay-address parsing and the client half of the relay handshake.
    ///
    /// A "relay address" is the host and port of a relay process: for example
    /// 127.0.0.1, 203.0.113.7:7777, or a full URL with a scheme and path.
    ///
    /// The handshake: connect, offer a transport, read the relay's 1-byte verdict, then
    /// announce the role and session id.
    /// </summary>
    public static class RelayLink
    {
        public const int DefaultPort = 7777;

        /// <summary>
        /// How long the TCP connect may take before the relay is written off as
        /// unreachable.
        /// </summary>
        private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(20);

        /// <summary>
        /// Split a relay address into host and port. Accepts a bare host, host:port, or a
        /// full URL; IPv6 literals in brackets; defaults the port.
        /// </summary>
        public static (string Host, int Port) ParseAddress(string address, int defaultPort = DefaultPort)
        {
            string remainder = (address ?? string.Empty).Trim();
            int schemeIndex = remainder.IndexOf("://", StringComparison.Ordinal);
            if (schemeIndex >= 0)
                remainder = remainder[(schemeIndex + 3)..];
            remainder = remainder.TrimEnd('/');

            int slashIndex = remainder.IndexOf('/');
            if (slashIndex >= 0)
                remainder = remainder[..slashIndex];
            remainder = remainder.Trim();
            if (remainder.Length == 0)
                return ("127.0.0.1", defaultPort);

            // Bracketed IPv6 literal, optionally with a port: [::1]:7777.
            if (remainder[0] == '[')
            {
                int closeIndex = remainder.IndexOf(']');
                if (closeIndex > 1)
                {
                    string ipv6Host = remainder[1..closeIndex];
                    if (closeIndex + 1 < remainder.Length && remainder[closeIndex + 1] == ':'
                        && int.TryParse(remainder[(closeIndex + 2)..], out int p6) && p6 > 0 && p6 <= 65535)
                    {
                        return (ipv6Host, p6);
                    }
                    return (ipv6Host, defaultPort);
                }
            }

            int colonIndex = remainder.IndexOf(':');
            if (colonIndex > 0 && colonIndex == remainder.LastIndexOf(':'))
            {
                string host = remainder[..colonIndex];
                if (int.TryParse(remainder[(colonIndex + 1)..], out int port) && port > 0 && port <= 65535)
                    return (host, port);
            }
            return (remainder, defaultPort);
        }

        /// <summary>
        /// Open a TCP connection to the relay and negotiate the transport.
        /// Returns a connection ready for <see cref="SendRoleAsync"/>.
        /// </summary>
        public static async Task<RelayConnection> ConnectAsync(string address, CancellationToken ct, bool preferTls = true)
        {
            (string host, int port) = ParseAddress(address);
            string endpoint = $"{host}:{port}";

            TcpClient client = new();
            SslStream? tlsLayer = null;
            try
            {
                // Connect under a timeout linked to the caller's token, so an unreachable
                // relay surfaces promptly with a real message instead of after the OS gives
                // up on its own many seconds later.
                using (var connectCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    connectCts.CancelAfter(ConnectTimeout);
                    try
                    {
                        await client.ConnectAsync(host, port, connectCts.Token);
                    }
                    catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                    {
                        throw new RelayUnreachableException($"Timed out connecting to {endpoint}.");
                    }
                    catch (SocketException ex) when (ex.SocketErrorCode is SocketError.HostNotFound or SocketError.TryAgain or SocketError.NoData)
                    {
                        throw new RelayUnreachableException($"Could not resolve \"{host}\" - check the relay address.", ex);
                    }
                    catch (SocketException ex)
                    {
                        throw new RelayUnreachableException($"Could not reach {endpoint} ({ex.SocketErrorCode}).", ex);
                    }
                }

                client.NoDelay = true;
                NetworkStream stream = client.GetStream();

                bool useTls = false;
                if (preferTls)
                {
                    byte ack = await NegotiateAsync(stream, RelayHandshake.TransportTls, ct);
                    if (ack == RelayHandshake.AckOk)
                        useTls = true;
                    else if (ack != RelayHandshake.AckTlsUnavailable)
                        throw new RelayUnreachableException($"The relay at {endpoint} rejected the connection.");
                }
                else
                {
                    byte ack = await NegotiateAsync(stream, RelayHandshake.TransportPlain, ct);
                    if (ack != RelayHandshake.AckOk)
                        throw new RelayUnreachableException($"The relay at {endpoint} rejected the connection.");
                }

                if (useTls)
                {
                    tlsLayer = new SslStream(stream, leaveInnerStreamOpen: false);
                    await tlsLayer.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
                    {
                        TargetHost = host,
                        EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
                        CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
                        // The relay's certificate must pass the system's chain and host-name checks.
                        RemoteCertificateValidationCallback = (_, _, _, errors) => errors == SslPolicyErrors.None,
                    }, ct);
                }

                RelayConnection connection = new(client, tlsLayer ?? (Stream)stream, tlsLayer != null, endpoint);
                tlsLayer = null; // ownership moved into the connection
                return connection;
            }
            catch (OperationCanceledException)
            {
                DisposeQuietly(client, tlsLayer);
                throw;
            }
            catch (RelayUnreachableException)
            {
                DisposeQuietly(client, tlsLayer);
                throw;
            }
            catch (Exception ex)
            {
                DisposeQuietly(client, tlsLayer);
                throw new RelayUnreachableException($"The relay handshake with {endpoint} failed ({ex.Message}).", ex);
            }
        }

        /// <summary>
        /// Announce the session's role and id to the relay. The caller then calls
        /// <see cref="ReadStatusAsync"/> for the relay's verdict.
        /// </summary>
        public static async Task SendRoleAsync(RelayConnection connection, byte role, string sessionId, CancellationToken ct)
        {
            byte[] sessionBytes = Encoding.UTF8.GetBytes(sessionId);
            if (sessionBytes.Length > 64)
                sessionBytes = sessionBytes.AsSpan(0, 64).ToArray();

            byte[] message = new byte[2 + sessionBytes.Length];
            message[0] = role;
            message[1] = (byte)sessionBytes.Length;
            Buffer.BlockCopy(sessionBytes, 0, message, 2, sessionBytes.Length);
            await connection.Stream.WriteAsync(message, ct);
            await connection.Stream.FlushAsync(ct);
        }

        /// <summary>
        /// Read the relay's 1-byte verdict on the session announcement. A closed
        /// connection reads as <see cref="RelayHandshake.StatusError"/>. A started read on a
        /// plain link does not heed the token, so cancelling closes the link, which ends the read.
        /// </summary>
        public static async Task<byte> ReadStatusAsync(RelayConnection connection, CancellationToken ct)
        {
            byte[] buffer = new byte[1];
            using (ct.Register(connection.Dispose))
            {
                try
                {
                    return await connection.Stream.ReadAsync(buffer, ct) == 0
                        ? RelayHandshake.StatusError
                        : buffer[0];
                }
                catch when (ct.IsCancellationRequested)
                {
                    throw new OperationCanceledException(ct);
                }
            }
        }

        public static string DescribeStatus(byte status) => RelayHandshake.DescribeStatus(status);

        private static async Task<byte> NegotiateAsync(Stream stream, byte transport, CancellationToken ct)
        {
            await stream.WriteAsync(new[] { transport }, ct);
            await stream.FlushAsync(ct);
            byte[] ack = new byte[1];
            if (await stream.ReadAsync(ack, ct) == 0)
                throw new IOException("The relay closed the connection.");
            return ack[0];
        }

        private static void DisposeQuietly(IDisposable? client, IDisposable? tlsLayer)
        {
            try { tlsLayer?.Dispose(); } catch { }
            try { client?.Dispose(); } catch { }
        }
    }

    /// <summary>
    /// The relay could not be used - the host is unreachable, the address is wrong, or
    /// the handshake failed.
    /// </summary>
    public sealed class RelayUnreachableException : IOException
    {
        public RelayUnreachableException(string message, Exception? inner = null) : base(message, inner) { }
    }
}
