/*
 * Holds the byte codes exchanged with the relay while a connection is set up: the transport
 * choice, the acknowledgment, the role and the pairing status. It also turns a status code into
 * readable text.
 */
using System.Buffers.Binary;

namespace DistantDesktop.Shared;

public static class RelayHandshake
{
    public const byte TransportPlain = 0;
    public const byte TransportTls = 1;

    public const byte AckOk = 0;
    public const byte AckRejected = 1;
    public const byte AckTlsUnavailable = 2;

    public const byte RoleHost = 1;
    public const byte RoleController = 2;

    public const byte StatusGo = 0;
    public const byte StatusWaiting = 1;
    public const byte StatusNotFound = 2;
    public const byte StatusBusy = 3;
    public const byte StatusError = 4;

    /// <summary>
    /// MinRole and MaxRole bound the accepted role bytes, so one range check covers exactly host
    /// and controller.
    /// </summary>
    public const byte MinRole = RoleHost;
    public const byte MaxRole = RoleController;

    /// <summary>
    /// StatusError and any unknown byte both fall through to the generic rejection text.
    /// </summary>
    public static string DescribeStatus(byte status) => status switch
    {
        StatusGo => "paired",
        StatusWaiting => "waiting for a partner",
        StatusNotFound => "no session with that id is currently available",
        StatusBusy => "that session id is already in use",
        _ => "the relay rejected the request",
    };
}
