using System.Security.Cryptography;

namespace DistantDesktop.Core;

/// <summary>
/// The host's session id and PIN. New values are digits only, which is already their normalised
/// form; what a user types is normalised by dropping spaces, dashes and any other separator.
/// </summary>
public static class SessionCodes
{
    public static string NewSessionId() => RandomDigits(9);

    public static string NewPin() => RandomDigits(6);

    public static string NormalizeId(string? typed) => DigitsAndLetters(typed);

    public static string NormalizePin(string? typed) => DigitsAndLetters(typed);

    private static string DigitsAndLetters(string? typed) =>
        new((typed ?? "").Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());

    private static string RandomDigits(int count)
    {
        var bytes = new byte[count];
        using (var rng = RandomNumberGenerator.Create())
            rng.GetBytes(bytes);
        return new string(bytes.Select(b => (char)('0' + b % 10)).ToArray());
    }
}
