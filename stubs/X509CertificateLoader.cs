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
            copy.AddPkcs8ShroudedKeyBag(key);
        return new X509Certificate2(copy.GetBytes(), copyPassword, keyStorageFlags);
    }
}
