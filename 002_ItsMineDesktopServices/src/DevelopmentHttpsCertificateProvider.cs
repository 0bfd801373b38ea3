/*
 * Supplies the TLS certificate for the local API. It reuses a stored self-signed certificate while
 * that certificate still fits this machine, and otherwise creates a new one. On both paths it adds
 * the public part to the current user's trusted root store. GetCertificate drives every step: it
 * restricts the storage folder, loads or regenerates the PFX, writes a public .cer beside a new
 * PFX, and then trusts the result.
 */
using System.IO;
using System.Net;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using ItsMine.Core.Services;

namespace ItsMine.Desktop.Services;

public sealed class DevelopmentHttpsCertificateProvider
{
    private const string LogSource = "DevelopmentHttpsCertificate";
    private const string CertificateName = "ItsMine Development HTTPS";
    private const string CertificateFileName = "ItsMine.Development.Https.pfx";
    private const string PublicCertificateFileName = "ItsMine.Development.Https.cer";
    private readonly ILogService logService;

    public DevelopmentHttpsCertificateProvider(ILogService logService)
    {
        this.logService = logService;
    }

    public X509Certificate2 GetCertificate()
    {
        // Runs on every call, so the folder's access rules are reapplied even when the folder
        // already exists.
        CreatePrivateCertificateDirectory();

        var certificatePath = GetCertificatePath();
        var publicCertificatePath = GetPublicCertificatePath();
        // Read once, then used both to test an existing certificate and to fill the SAN of a new
        // one.
        var localAddresses = LocalNetworkService.GetLocalIPv4Addresses();

        if (File.Exists(certificatePath))
        {
            try
            {
                var existingCertificate = LoadRuntimeCertificate(certificatePath);
                // A certificate is reused only while it has not expired and its SAN still holds the
                // machine name and every current IPv4 address; an expired certificate, a new address
                // or a renamed machine falls through to regeneration.
                if (CertificateMatchesEnvironment(existingCertificate, localAddresses))
                {
                    TrustCertificate(existingCertificate);
                    return existingCertificate;
                }
            }
            catch (CryptographicException exception)
            {
                logService.Warning(LogSource, "Development HTTPS certificate could not be loaded and will be regenerated: " + exception.Message);
                File.Delete(certificatePath);
            }
        }

        // A certificate that loaded but no longer matches is not deleted; the write below
        // overwrites it.
        var certificatePackage = CreateCertificatePackage(localAddresses);
        File.WriteAllBytes(certificatePath, certificatePackage);
        // The new package is reloaded from disk rather than kept in memory, so a new certificate
        // gets the same key flags as a reused one.
        var certificate = LoadRuntimeCertificate(certificatePath);
        // Only the public certificate is written here, without the private key, at the path
        // GetPublicCertificatePath returns.
        File.WriteAllBytes(publicCertificatePath, certificate.Export(X509ContentType.Cert));
        TrustCertificate(certificate);
        logService.Information(LogSource, "Development HTTPS certificate created: " + publicCertificatePath);
        return certificate;
    }

    public static string GetPublicCertificatePath()
    {
        return Path.Combine(GetCertificateDirectory(), PublicCertificateFileName);
    }

    private static string GetCertificatePath()
    {
        return Path.Combine(GetCertificateDirectory(), CertificateFileName);
    }

    private static string GetCertificateDirectory()
    {
        // CommonApplicationData is machine-wide rather than per user, which is why
        // CreatePrivateCertificateDirectory narrows the folder's permissions.
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Vellalio", "ItsMine", "Certificates");
    }

    /// <summary>
    /// The PFX holds the private key without a password, so the folder is kept for the current user
    /// alone.
    /// </summary>
    private static void CreatePrivateCertificateDirectory()
    {
        var directory = Directory.CreateDirectory(GetCertificateDirectory());
        if (OperatingSystem.IsWindows())
        {
            var security = new DirectorySecurity();
            // Drops inherited permissions, so only the rule added next applies. Its inheritance
            // flags carry that rule down to the files in the folder.
            security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
            security.AddAccessRule(new FileSystemAccessRule(
                WindowsIdentity.GetCurrent().User!,
                FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow));
            directory.SetAccessControl(security);
        }
        else
        {
            // Equivalent to mode 700: read, write and traverse for the owner only.
            directory.UnixFileMode = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute;
        }
    }

    private static byte[] CreateCertificatePackage(IPAddress[] localAddresses)
    {
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest(
            "CN=" + CertificateName,
            rsa,
            HashAlgorithmName.SHA256,
            RSASignaturePadding.Pkcs1);

        var subjectAlternativeName = new SubjectAlternativeNameBuilder();
        subjectAlternativeName.AddDnsName("localhost");
        subjectAlternativeName.AddDnsName(Environment.MachineName);
        // localhost and loopback cover connections from this machine. Each IPv4 address added
        // below lets a peer connect by that address.
        subjectAlternativeName.AddIpAddress(IPAddress.Loopback);
        foreach (var address in localAddresses)
        {
            subjectAlternativeName.AddIpAddress(address);
        }

        request.CertificateExtensions.Add(subjectAlternativeName.Build());
        // Marks the certificate as not a certificate authority.
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, false));
        // Limits use to server authentication.
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));

        // Backdated five minutes so that a peer whose clock runs slightly behind still sees the
        // certificate as valid. After the two years, CertificateMatchesEnvironment fails and a new
        // certificate is made.
        var notBefore = DateTimeOffset.UtcNow.AddMinutes(-5);
        var notAfter = notBefore.AddYears(2);
        using var certificate = request.CreateSelfSigned(notBefore, notAfter);
        // Exported without a password, private key included.
        return certificate.Export(X509ContentType.Pfx);
    }

    private static X509Certificate2 LoadRuntimeCertificate(string certificatePath)
    {
        return X509CertificateLoader.LoadPkcs12FromFile(
            certificatePath,
            password: null,
            keyStorageFlags: X509KeyStorageFlags.Exportable | X509KeyStorageFlags.EphemeralKeySet);
    }

    private static bool CertificateMatchesEnvironment(X509Certificate2 certificate, IPAddress[] localAddresses)
    {
        var subjectAlternativeName = certificate.Extensions["2.5.29.17"]?.Format(false) ?? string.Empty;
        // The check is textual: the machine name and each address's string form must appear
        // somewhere in that text.
        return certificate.NotAfter > DateTime.Now
               && subjectAlternativeName.Contains(Environment.MachineName, StringComparison.OrdinalIgnoreCase)
               && localAddresses.All(address => subjectAlternativeName.Contains(address.ToString(), StringComparison.OrdinalIgnoreCase));
    }

    private static void TrustCertificate(X509Certificate2 certificate)
    {
        using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        // The thumbprint lookup keeps repeated starts from adding duplicate root entries.
        if (store.Certificates.Find(X509FindType.FindByThumbprint, certificate.Thumbprint, false).Count > 0)
        {
            return;
        }

        // Round-tripping through the Cert export means only the public part, with no private key,
        // enters the root store.
        using var publicCertificate = X509CertificateLoader.LoadCertificate(certificate.Export(X509ContentType.Cert));
        store.Add(publicCertificate);
    }
}
