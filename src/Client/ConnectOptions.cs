namespace DistantDesktop.Client;

/// <summary>What the viewer types to join a host: the relay, the host's id and PIN, and the optional security code.</summary>
public sealed record ConnectOptions(string RelayAddress, string SessionId, string Pin, string? SecurityCode, bool WantsControl);
