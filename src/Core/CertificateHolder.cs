using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace DistantDesktop.Core;

/// <summary>
/// A certificate plus the key it was signed with, disposed together.
/// </summary>
public sealed class CertificateHolder : IDisposable
{
    public X509Certificate2 Certificate { get; }
    private readonly RSA _key;

    /// <summary>The short display string viewer and host compare to confirm they're talking to each other.</summary>
    public string SecurityCode { get; internal set; } = "";

    internal CertificateHolder(X509Certificate2 certificate, RSA key)
    {
        Certificate = certificate;
        _key = key;
    }

    public void Dispose()
    {
        Certificate.Dispose();
        _key.Dispose();
    }
}

public static class CertHelper
{
    /// <summary>
    /// Create a throwaway self-signed certificate for this session.
    /// </summary>
    public static CertificateHolder CreateSelfSigned()
    {
        var key = RSA.Create(2048);
        try
        {
            var request = new CertificateRequest(
                "CN=DistantDesktop-" + Environment.MachineName,
                key,
                HashAlgorithmName.SHA256,
                RSASignaturePadding.Pkcs1);

            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
            request.CertificateExtensions.Add(new X509KeyUsageExtension(
                X509KeyUsageFlags.DigitalSignature, critical: false));
            request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));

            var notBefore = DateTimeOffset.UtcNow.AddDays(-1);
            using var created = request.CreateSelfSigned(notBefore, notBefore.AddDays(30));

            // Re-import so the key is usable for the TLS handshake.
            var certificate = X509CertificateLoader.LoadPkcs12(
                created.Export(X509ContentType.Pfx),
                null,
                X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);

            return new CertificateHolder(certificate, key) { SecurityCode = ComputeSecurityCode(certificate) };
        }
        catch
        {
            key.Dispose();
            throw;
        }
    }

    /// <summary>First 12 hex chars of the cert hash, formatted as XXXX-XXXX-XXXX. Both sides compute it.</summary>
    public static string ComputeSecurityCode(X509Certificate cert)
    {
        if (cert is null) return "";
        var hash = System.Convert.ToHexString(SHA256.HashData(cert.GetRawCertData()).AsSpan(0, 6));
        return $"{hash[..4]}-{hash[4..8]}-{hash[8..]}";
    }
}
