namespace DistantDesktop.Core;

/// <summary>
/// A file offer as shown to the user.
/// </summary>
public sealed record FileOffer(int Id, long Size, string FileName);
