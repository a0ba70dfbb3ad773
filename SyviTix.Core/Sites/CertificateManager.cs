/*
 * Creates a self-signed RSA certificate authority and the per-site server certificates it signs,
 * and keeps both as PEM files under the Ssl directory. EnsureCa loads the CA or reissues it.
 * EnsureSiteCertificate reuses a site's files only while IsCurrent confirms their names and
 * expiry; otherwise it mints a new key pair signed by the CA. One lock serializes both methods,
 * and the nested EnsureCa call works because C# locks are re-entrant. IsCaTrusted and TrustCa
 * check for the CA, or add it, in the current user's Root store by thumbprint.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace SyviTix.Core.Sites;

/// <summary>
/// Local certificate authority + per-site certificates, minted on this machine.
///
/// Each site gets its own certificate, signed by a CA that lives in this
/// directory; the CA itself is trusted once, per user, through CurrentUser\Root
/// (no admin rights).
/// </summary>
public sealed class CertificateManager
{
    private const string CaName = "CN=SyviTix Local Development CA, O=SyviTix";
    private readonly AppPaths _paths;
    private readonly object _lock = new();

    public CertificateManager(AppPaths paths) => _paths = paths;

    public string CaCertFile => Path.Combine(_paths.Ssl, "syvitix-ca.crt");
    private string CaKeyFile => Path.Combine(_paths.Ssl, "syvitix-ca.key");

    /// <summary>
    /// Returns the CA with its private key loaded from the PEM pair. The files are reused only if
    /// both exist and the CA expires more than 30 days from now. Otherwise a new key and
    /// certificate replace them, which changes the thumbprint, so IsCaTrusted reports false until
    /// TrustCa runs again.
    /// </summary>
    public X509Certificate2 EnsureCa()
    {
        lock (_lock)
        {
            if (File.Exists(CaCertFile) && File.Exists(CaKeyFile))
            {
                var existing = X509Certificate2.CreateFromPemFile(CaCertFile, CaKeyFile);
                if (existing.NotAfter > DateTime.Now.AddDays(30))
                    return existing;
            }

            Directory.CreateDirectory(_paths.Ssl);
            using var key = RSA.Create(3072);
            var request = new CertificateRequest(
                CaName, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

            // The CA flag is set with path length 0 and marked critical, so this CA may sign
            // end-entity certificates but no intermediate CAs.
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, true, 0, true));
            request.CertificateExtensions.Add(new X509KeyUsageExtension(
                X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
            request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));

            // Backdated one day so that small clock differences don't make it not yet valid, and
            // valid for ten years.
            var cert = request.CreateSelfSigned(
                DateTimeOffset.Now.AddDays(-1),
                DateTimeOffset.Now.AddYears(10));

            File.WriteAllText(CaCertFile, cert.ExportCertificatePem());
            File.WriteAllText(CaKeyFile, key.ExportPkcs8PrivateKeyPem());
            // Reloaded from the files just written, so the result matches what the reuse path
            // above returns.
            return X509Certificate2.CreateFromPemFile(CaCertFile, CaKeyFile);
        }
    }

    /// <summary>PEM certificate + key for a site, regenerated when the host set changes.</summary>
    public (string CertPath, string KeyPath) EnsureSiteCertificate(Models.Site site)
    {
        lock (_lock)
        {
            var dir = Path.Combine(_paths.Ssl, "sites");
            Directory.CreateDirectory(dir);
            var certPath = Path.Combine(dir, site.Domain + ".crt");
            var keyPath = Path.Combine(dir, site.Domain + ".key");
            // Host names are lowercased and deduplicated so that IsCurrent compares plain sets;
            // for example, Example.test and example.test count once.
            var names = site.AllHostNames.Select(n => n.ToLowerInvariant()).Distinct().ToList();

            if (File.Exists(certPath) && File.Exists(keyPath) && IsCurrent(certPath, names))
                return (certPath, keyPath);

            // Disposed at the end of this scope; each EnsureCa call returns a fresh object loaded
            // from disk.
            using var ca = EnsureCa();
            using var key = RSA.Create(2048);
            var request = new CertificateRequest(
                $"CN={site.Domain}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

            var sans = new SubjectAlternativeNameBuilder();
            foreach (var name in names)
                sans.AddDnsName(name);
            request.CertificateExtensions.Add(sans.Build());

            // This is a leaf certificate, not a CA, and the key usages and the serverAuth OID
            // below limit it to TLS server authentication.
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
            request.CertificateExtensions.Add(new X509KeyUsageExtension(
                X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
                new OidCollection { new("1.3.6.1.5.5.7.3.1") } /* serverAuth */, false));
            request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
            // Links the leaf to the CA's subject key identifier so that clients can match it to
            // its issuer.
            request.CertificateExtensions.Add(
                X509AuthorityKeyIdentifierExtension.CreateFromCertificate(ca, true, false));

            using var serial = RandomNumberGenerator.Create();
            var serialBytes = new byte[16];
            serial.GetBytes(serialBytes);
            // Clearing the top bit keeps the 16-byte serial a positive DER integer.
            serialBytes[0] &= 0x7F;

            // Valid for 397 days and backdated one day, like the CA.
            using var signed = request.Create(
                ca,
                DateTimeOffset.Now.AddDays(-1),
                DateTimeOffset.Now.AddDays(397),
                serialBytes);

            File.WriteAllText(certPath, signed.ExportCertificatePem());
            File.WriteAllText(keyPath, key.ExportPkcs8PrivateKeyPem());
            return (certPath, keyPath);
        }
    }

    /// <summary>
    /// A site certificate counts as current only while it expires more than 30 days out and its DNS
    /// names equal the requested set, order ignored. Adding or removing an alias therefore forces a
    /// reissue.
    /// </summary>
    private static bool IsCurrent(string certFile, IReadOnlyCollection<string> names)
    {
        try
        {
            using var cert = X509Certificate2.CreateFromPem(File.ReadAllText(certFile));
            if (cert.NotAfter < DateTime.Now.AddDays(30)) return false;
            var sans = cert.Extensions.OfType<X509SubjectAlternativeNameExtension>()
                .FirstOrDefault()?.EnumerateDnsNames().Select(n => n.ToLowerInvariant()).ToHashSet()
                       ?? [];
            return sans.SetEquals(names);
        }
        catch
        {
            return false; // unreadable/garbled -> just re-mint
        }
    }

    /// <summary>
    /// Only reads: with no CA file it returns false without creating one. It matches by thumbprint,
    /// so a reissued CA is not seen as trusted.
    /// </summary>
    public bool IsCaTrusted()
    {
        if (!File.Exists(CaCertFile)) return false;
        using var ca = X509Certificate2.CreateFromPem(File.ReadAllText(CaCertFile));
        using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadOnly);
        return store.Certificates.Find(X509FindType.FindByThumbprint, ca.Thumbprint, false).Count > 0;
    }

    /// <summary>Trust the CA for the current user only — no elevation prompt.</summary>
    public void TrustCa()
    {
        using var ca = EnsureCa();
        // The copy is rebuilt from the DER export and holds only the public certificate, so the
        // private key is not added to the Root store.
        using var publicCopy = new X509Certificate2(ca.Export(X509ContentType.Cert));
        using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        store.Add(publicCopy);
    }
}
