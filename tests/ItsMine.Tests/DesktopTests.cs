/*
 * Tests of the desktop side: the development HTTPS certificate, and the API host that receives a
 * phone's library inventory. The certificate test is marked unsupported on Windows, as it reads
 * Unix file modes, and at the end it removes older roots from the user's trust store. The API test
 * starts the host on port 58443 and talks to it over HTTPS.
 */
using System.Net;
using System.Net.Http.Json;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ItsMine.Core.Models;
using ItsMine.Core.Services;
using ItsMine.Desktop.Services;

namespace ItsMine.Tests;

public sealed class DesktopTests
{
    [Fact]
    [UnsupportedOSPlatform("windows")]
    public void CertificateIsWrittenAndReused()
    {
        var provider = new DevelopmentHttpsCertificateProvider(new LogService());

        using var first = provider.GetCertificate();
        // A second call must return the certificate stored by the first, with the same thumbprint.
        using var second = provider.GetCertificate();

        Assert.True(first.HasPrivateKey);
        Assert.Equal(first.Thumbprint, second.Thumbprint);
        var subjectAlternativeName = first.Extensions["2.5.29.17"]!.Format(false);
        Assert.Contains("localhost", subjectAlternativeName);
        Assert.Contains(Environment.MachineName, subjectAlternativeName);
        // The public certificate file must hold the same certificate as the one returned with its
        // key.
        Assert.Equal(first.Thumbprint, X509CertificateLoader.LoadCertificateFromFile(DevelopmentHttpsCertificateProvider.GetPublicCertificatePath()).Thumbprint);
        var certificatePath = Path.ChangeExtension(DevelopmentHttpsCertificateProvider.GetPublicCertificatePath(), ".pfx");
        Assert.True(File.Exists(certificatePath));
        // The private key has no password, so no other user may enter its folder.
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute, File.GetUnixFileMode(Path.GetDirectoryName(certificatePath)!));

        // A stored certificate that still fits the machine but has expired is replaced.
        using var key = RSA.Create(2048);
        // Uses the machine name and every local IPv4 address as alternative names, so the stored
        // file matches this machine in all but its dates.
        var request = new CertificateRequest("CN=Expired", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var subjectAlternativeNameBuilder = new SubjectAlternativeNameBuilder();
        subjectAlternativeNameBuilder.AddDnsName(Environment.MachineName);
        foreach (var address in LocalNetworkService.GetLocalIPv4Addresses())
        {
            subjectAlternativeNameBuilder.AddIpAddress(address);
        }
        request.CertificateExtensions.Add(subjectAlternativeNameBuilder.Build());
        using (var expired = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddYears(-3), DateTimeOffset.UtcNow.AddYears(-1)))
        {
            // Overwrites the stored .pfx with the expired certificate and its key, exported
            // without a password.
            File.WriteAllBytes(certificatePath, expired.Export(X509ContentType.Pfx));
        }
        using var renewed = provider.GetCertificate();
        // The provider must have created a new certificate rather than returned the expired one.
        Assert.True(renewed.NotAfter > DateTime.Now);

        // The replaced certificates leave the trust store: OpenSSL can't tell roots of one name apart.
        using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        foreach (var replaced in store.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, renewed.Subject, false))
        {
            // Keeps only the renewed root and removes the earlier roots with the same subject.
            if (replaced.Thumbprint != renewed.Thumbprint)
            {
                store.Remove(replaced);
            }
        }
    }

    [Fact]
    public async Task ApiHostReceivesAndAnswersTheInventoryOverHttps()
    {
        var logService = new LogService();
        var inventoryService = new LibraryInventoryService(logService, new EventBus());
        var host = new DesktopApiHostService(logService, inventoryService, new DevelopmentHttpsCertificateProvider(logService));
        host.Start();
        try
        {
            // The client uses default certificate validation, so its requests succeed only if the
            // host's certificate is trusted on this machine.
            using var client = new HttpClient { BaseAddress = new Uri("https://127.0.0.1:58443") };
            // Before any inventory has been posted, the GET answers 404.
            Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/api/library/inventory")).StatusCode);
            // A POST with no body is rejected with 400.
            Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsync("/api/library/inventory", null)).StatusCode);

            // The JSON leaves out the summary and most asset fields; the inventory still
            // deserialises, with defaults for the missing parts.
            var posted = await client.PostAsync("/api/library/inventory", new StringContent(
                """{"deviceInformation":{"deviceName":"Ann's phone"},"assets":[{"assetIdentifier":"a1"},{"assetIdentifier":"a2","mediaType":"video"}]}""",
                System.Text.Encoding.UTF8,
                "application/json"));
            posted.EnsureSuccessStatusCode();
            var inventory = (await posted.Content.ReadFromJsonAsync<LibraryInventory>())!;
            Assert.Equal("Ann's phone", inventory.DeviceInformation.DeviceName);
            Assert.Equal(["a1", "a2"], inventory.Assets.Select(asset => asset.AssetIdentifier));

            var current = (await client.GetFromJsonAsync<LibraryInventory>("/api/library/inventory"))!;
            Assert.Equal(inventory.InventoryId, current.InventoryId);
            // The stored inventory keeps per-asset fields such as the media type.
            Assert.Equal("video", current.Assets[1].MediaType);
        }
        finally
        {
            host.Stop();
        }
    }
}
