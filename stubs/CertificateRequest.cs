/*
 * Stand-in for System.Security.Cryptography.X509Certificates.CertificateRequest, which Mono's
 * System.Core lacks (CertHelper.CreateSelfSigned would throw TypeLoadException). Compiled only off
 * Windows, with just the members CertHelper calls; Mono's Mono.Security builds and signs the certificate.
 */
using System.Collections.ObjectModel;
using Mono.Security;
using Mono.Security.X509;
using X509Certificate2 = System.Security.Cryptography.X509Certificates.X509Certificate2;
using X509Extension = System.Security.Cryptography.X509Certificates.X509Extension;
using X509KeyStorageFlags = System.Security.Cryptography.X509Certificates.X509KeyStorageFlags;

namespace System.Security.Cryptography.X509Certificates;

public sealed class CertificateRequest
{
    private readonly string _subjectName;
    private readonly RSA _key;
    private readonly HashAlgorithmName _hashAlgorithm;

    public CertificateRequest(string subjectName, RSA key, HashAlgorithmName hashAlgorithm, RSASignaturePadding padding)
    {
        _subjectName = subjectName;
        _key = key;
        _hashAlgorithm = hashAlgorithm;
        var parameters = key.ExportParameters(false);
        var rsaPublicKey = new ASN1(0x30);
        rsaPublicKey.Add(ASN1Convert.FromUnsignedBigInteger(parameters.Modulus));
        rsaPublicKey.Add(ASN1Convert.FromUnsignedBigInteger(parameters.Exponent));
        PublicKey = new PublicKey(new Oid("1.2.840.113549.1.1.1"), new AsnEncodedData(new byte[] { 0x05, 0x00 }),
            new AsnEncodedData(rsaPublicKey.GetBytes()));
    }

    public Collection<X509Extension> CertificateExtensions { get; } = new();

    public PublicKey PublicKey { get; }

    /// <summary>The certificate with its private key, loaded from a password-protected PKCS#12 Mono can read.</summary>
    public X509Certificate2 CreateSelfSigned(DateTimeOffset notBefore, DateTimeOffset notAfter)
    {
        var serial = Guid.NewGuid().ToByteArray();
        serial[0] &= 0x7F;
        var builder = new X509CertificateBuilder(3)
        {
            SerialNumber = serial,
            IssuerName = _subjectName,
            SubjectName = _subjectName,
            NotBefore = notBefore.UtcDateTime,
            NotAfter = notAfter.UtcDateTime,
            SubjectPublicKey = _key,
            Hash = _hashAlgorithm.Name,
        };
        foreach (var extension in CertificateExtensions)
        {
            var asn = new ASN1(0x30);
            asn.Add(ASN1Convert.FromOid(extension.Oid!.Value));
            if (extension.Critical)
                asn.Add(new ASN1(0x01, new byte[] { 0xFF }));
            asn.Add(new ASN1(0x04, extension.RawData));
            builder.Extensions.Add(new Mono.Security.X509.X509Extension(asn));
        }

        var password = Guid.NewGuid().ToString("N");
        var pkcs12 = new PKCS12 { Password = password };
        pkcs12.AddCertificate(new Mono.Security.X509.X509Certificate(builder.Sign(_key)));
        pkcs12.AddPkcs8ShroudedKeyBag(new ShortestFormRsa(_key));
        return new X509Certificate2(pkcs12.GetBytes(), password, X509KeyStorageFlags.Exportable);
    }
}
