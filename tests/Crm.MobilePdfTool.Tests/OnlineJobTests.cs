/*
 * Tests the licence gate and the update/installer download against an in-memory HTTP handler. The
 * handler always publishes a manifest for version 99.0.0 whose size and SHA-256 describe the
 * shared random Installer bytes. The installer body it serves is whatever array the test passes
 * in, so any other bytes fail verification. Each test instance works in its own temporary folder,
 * which Dispose deletes.
 */
using System.Net;
using System.Security.Cryptography;
using Crm.MobilePdfTool.Services;
using Velrilor.Licensing;
using Xunit;

namespace Crm.MobilePdfTool.Tests;

public sealed class OnlineJobTests : IDisposable
{
    /// <summary>
    /// Random bytes generated once and shared by all tests, so the manifest hash always matches
    /// this array and nothing else.
    /// </summary>
    private static readonly byte[] Installer = RandomNumberGenerator.GetBytes(200_000);
    private readonly string _folder = Directory.CreateTempSubdirectory("pdf-studio-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>
    /// manifestStatus only changes the manifest response's status code; the body still describes
    /// Installer. Passing served other than Installer simulates a corrupted download.
    /// </summary>
    private sealed class UpdateServer(byte[] served, HttpStatusCode manifestStatus = HttpStatusCode.OK) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Routing is on the path alone, so the test HttpClient needs no base address; any
            // other path gets 404.
            var response = request.RequestUri!.AbsolutePath switch
            {
                "/software-updates/mobile-pdf-tool/manifest.json" => new HttpResponseMessage(manifestStatus)
                {
                    Content = new StringContent($$"""{"version":"99.0.0","fileName":"VELRILOR-PDF-Studio-Installer.exe","sizeBytes":{{Installer.Length}},"sha256":"{{Convert.ToHexString(SHA256.HashData(Installer))}}"}""")
                },
                "/resources_software/VELRILOR-PDF-Studio-Installer.exe" => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(served) },
                _ => new HttpResponseMessage(HttpStatusCode.NotFound)
            };
            return Task.FromResult(response);
        }
    }

    [Fact]
    public async Task LicenceGateRefusesWithoutTheLicenceServer()
    {
        // RequireActiveAsync on this LicenseApplication always completes with a LicenseException,
        // as shown in the licensing code.
        using var licensing = new LicenseApplication("https://www.vendor.example", LicensedPdfOperation.Product);
        var ran = false;

        // The operation lambda sets ran as a side effect, so ran stays false unless the gate calls
        // past the licence check; the exception must propagate unchanged.
        await Assert.ThrowsAsync<LicenseException>(() => LicensedPdfOperation.RunAsync(() => licensing.RequireActiveAsync(), _ => Task.FromResult(ran = true)));
        Assert.False(ran);
    }

    [Theory]
    [InlineData("active", "app-other")]
    [InlineData("expired", LicensedPdfOperation.Product)]
    public async Task LicenceGateRefusesOtherProductsAndStatuses(string status, string product)
    {
        var ran = false;
        // The expiry is a year ahead, so refusal can only come from the product or status. The
        // cases are an active licence for another product, and an expired licence for this
        // product.
        var entitlement = new LicenseEntitlement(status, product, "Company", "Holder", DateTimeOffset.Now.AddYears(1));

        var exception = await Assert.ThrowsAsync<LicenseException>(() => LicensedPdfOperation.RunAsync(() => Task.FromResult(entitlement), _ => Task.FromResult(ran = true)));
        // The expected text goes through UiLanguage.Text, so the assertion holds under whichever
        // UI language is current.
        Assert.Equal(UiLanguage.Text("An active PDF Studio licence is required. Open Settings to activate this computer."), exception.Message);
        Assert.False(ran);
    }

    [Fact]
    public async Task InstallerIsKeptOnlyWhenItsBytesMatchTheManifest()
    {
        // PrepareAsync returns the path of the verified installer inside _folder.
        string path = await DesktopInstallation.PrepareAsync(default, new HttpClient(new UpdateServer(Installer)), _folder);
        Assert.Equal(Installer, File.ReadAllBytes(path));

        File.Delete(path);
        byte[] tampered = (byte[])Installer.Clone();
        // Flipping the low bit of the last byte keeps the length equal to the manifest's
        // sizeBytes, so only the hash can reveal the change.
        tampered[^1] ^= 1;
        await Assert.ThrowsAsync<InvalidDataException>(() => DesktopInstallation.PrepareAsync(default, new HttpClient(new UpdateServer(tampered)), _folder));
        // A rejected download must leave no file behind, including any partial one.
        Assert.Empty(Directory.GetFiles(_folder));
    }

    [Fact]
    public async Task UpdateIsCheckedDownloadedAndReadyToApply()
    {
        var service = new SoftwareUpdateService(new HttpClient(new UpdateServer(Installer)), _folder);
        var seen = new List<SoftwareUpdateStatus>();
        // Records the status at every StateChanged event, so transient states such as Downloading
        // can be checked after the run.
        service.StateChanged += (_, _) => seen.Add(service.State.Status);

        await service.CheckForUpdatesAsync();
        Assert.Equal(SoftwareUpdateStatus.Available, service.State.Status);
        Assert.Equal("99.0.0", service.State.Manifest?.Version);

        await service.DownloadUpdateAsync();
        Assert.Equal(SoftwareUpdateStatus.ReadyToApply, service.State.Status);
        Assert.Equal(100, service.State.DownloadProgressPercent);
        Assert.Contains(SoftwareUpdateStatus.Downloading, seen);
        // Exactly one file must remain, and it must be byte-identical to what the manifest
        // describes.
        Assert.Equal(Installer, File.ReadAllBytes(Assert.Single(Directory.GetFiles(_folder))));
    }

    [Fact]
    public async Task UpdateFailuresGiveErrorAndKeepTheManifestForARetry()
    {
        // A 500 on the manifest leaves no manifest, so there is nothing prepared and launching
        // reports false instead of throwing.
        var failedCheck = new SoftwareUpdateService(new HttpClient(new UpdateServer(Installer, HttpStatusCode.InternalServerError)), _folder);
        await failedCheck.CheckForUpdatesAsync();
        Assert.Equal(SoftwareUpdateStatus.Error, failedCheck.State.Status);
        Assert.Null(failedCheck.State.Manifest);
        Assert.False(await failedCheck.LaunchPreparedUpdateAsync());

        // Three served bytes match neither size nor hash. The check itself succeeded, so the
        // manifest is kept for a retry while the status becomes Error with the verification
        // message.
        var failedDownload = new SoftwareUpdateService(new HttpClient(new UpdateServer([1, 2, 3])), _folder);
        await failedDownload.CheckForUpdatesAsync();
        await failedDownload.DownloadUpdateAsync();
        Assert.Equal(SoftwareUpdateStatus.Error, failedDownload.State.Status);
        Assert.Equal("99.0.0", failedDownload.State.Manifest?.Version);
        Assert.Equal(UiLanguage.Text("Installer verification failed."), failedDownload.State.ErrorMessage);
    }
}
