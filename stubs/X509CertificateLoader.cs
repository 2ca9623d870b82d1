/*
 * Stand-in for X509CertificateLoader.LoadPkcs12 (Microsoft.Bcl.Cryptography on Windows). Mono cannot
 * import the password-less PKCS#12 that X509Certificate2.Export writes, so the certificate and key
 * are copied into one with a password, which Mono loads with its key. Compiled only off Windows.
 */
using Mono.Security.X509;
using X509Certificate2 = System.Security.Cryptography.X509Certificates.X509Certificate2;
using X509KeyStorageFlags = System.Security.Cryptography.X509Certificates.X509KeyStorageFlags;

namespace System.Security.Cryptography.X509Certificates;

public static class X509CertificateLoader
{
    public static X509Certificate2 LoadPkcs12(byte[] data, string? password, X509KeyStorageFlags keyStorageFlags)
    {
        var source = new PKCS12(data, password);
        var copyPassword = Guid.NewGuid().ToString("N");
        var copy = new PKCS12 { Password = copyPassword };
        foreach (Mono.Security.X509.X509Certificate certificate in source.Certificates)
            copy.AddCertificate(certificate);
        foreach (AsymmetricAlgorithm key in source.Keys)
            copy.AddPkcs8ShroudedKeyBag(new ShortestFormRsa((RSA)key));
        return new X509Certificate2(copy.GetBytes(), copyPassword, keyStorageFlags);
    }
}

/// <summary>
/// Hands a key to PKCS#12 with each number in its shortest form. Mono's RSA exports D, P, Q, DP, DQ
/// and InverseQ padded with leading zero bytes, and Mono's certificate loader drops a key written
/// that way, so about one certificate in a hundred would load without its key.
/// </summary>
internal sealed class ShortestFormRsa : RSA
{
    private readonly RSA _key;

    public ShortestFormRsa(RSA key)
    {
        _key = key;
        KeySizeValue = key.KeySize;
    }

    public override RSAParameters ExportParameters(bool includePrivateParameters)
    {
        var parameters = _key.ExportParameters(includePrivateParameters);
        parameters.D = Shortest(parameters.D);
        parameters.P = Shortest(parameters.P);
        parameters.Q = Shortest(parameters.Q);
        parameters.DP = Shortest(parameters.DP);
        parameters.DQ = Shortest(parameters.DQ);
        parameters.InverseQ = Shortest(parameters.InverseQ);
        return parameters;
    }

    public override void ImportParameters(RSAParameters parameters) => throw new NotSupportedException();

    private static byte[]? Shortest(byte[]? value)
    {
        if (value is null)
            return null;
        var start = 0;
        while (start < value.Length - 1 && value[start] == 0)
            start++;
        return value.AsSpan(start).ToArray();
    }
}
