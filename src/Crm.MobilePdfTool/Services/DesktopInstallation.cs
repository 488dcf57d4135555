/*
 * Checks whether the running executable is the copy recorded under a per-user uninstall registry
 * entry, and downloads an installer described by a JSON manifest from a fixed origin. PrepareAsync
 * reads the manifest through ReadManifestAsync and validates its name, size, hash format and
 * version. It then streams the installer into a local cache folder under a random name and checks
 * its length and SHA-256 before returning the path. That path can be passed to Launch.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace Crm.MobilePdfTool.Services;

public sealed class DesktopInstallation {
    private static readonly Uri Origin = new("https://www.velrilor.example/");
    private const string InstallerName = "VELRILOR-PDF-Studio-Installer.exe";
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\{79BEB8BB-5854-43BE-8749-67D2735B8113}_is1";

    public static bool IsInstalled {
        get {
            using var key = Registry.CurrentUser.OpenSubKey(UninstallKey);
            var location = key?.GetValue("InstallLocation") as string;
            // A missing key gives a null location and false. Otherwise the result is true only
            // when the full path of Crm.MobilePdfTool.exe inside InstallLocation matches the
            // current process path, ignoring case.
            return !string.IsNullOrWhiteSpace(location) && !string.IsNullOrWhiteSpace(Environment.ProcessPath) && string.Equals(Path.GetFullPath(Path.Combine(location, "Crm.MobilePdfTool.exe")), Path.GetFullPath(Environment.ProcessPath), StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Redirects are turned off, so a 3xx reply fails EnsureSuccessStatusCode instead of being
    /// followed.
    /// </summary>
    internal static HttpClient CreateClient() => new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromMinutes(3) };

    internal static async Task<string> ReadManifestAsync(HttpClient client, CancellationToken cancellation) {
        // The millisecond timestamp makes each manifest URL distinct, which works with the
        // no-cache headers to avoid stale copies.
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(Origin, "software-updates/mobile-pdf-tool/manifest.json?cb=" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));
        request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true, NoStore = true };
        using var response = await client.SendAsync(request, cancellation);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync(cancellation);
    }

    public static async Task<string> PrepareAsync(CancellationToken cancellation = default, HttpClient? client = null, string? cacheRoot = null, Action<int>? progress = null) {
        // Only a client created here is disposed, because ownedClient is null when the caller
        // supplies one.
        using var ownedClient = client == null ? CreateClient() : null;
        client ??= ownedClient!;
        var text = await ReadManifestAsync(client, cancellation);
        using var manifest = JsonDocument.Parse(text);
        var root = manifest.RootElement;
        var size = root.GetProperty("sizeBytes").GetInt64();
        var hash = root.GetProperty("sha256").GetString() ?? "";
        // Requires a matching file name, a size from 1 to 500,000,000 bytes, 64 hex digits of
        // hash, and a parsable version no lower than this assembly's version; an equal version
        // passes. A missing property makes GetProperty throw.
        if (root.GetProperty("fileName").GetString() != InstallerName || size <= 0 || size > 500_000_000 || hash.Length != 64 || !hash.All(Uri.IsHexDigit) || !Version.TryParse(root.GetProperty("version").GetString(), out var version) || version < typeof(DesktopInstallation).Assembly.GetName().Version) throw new InvalidDataException(UiLanguage.Text("Invalid installer manifest."));
        var directory = Path.GetFullPath(cacheRoot ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VELRILOR", "PdfStudio", "Installers"));
        // Rejects UNC paths and network drives, so the file that is hashed and launched sits on a
        // local disk.
        if (directory.StartsWith(@"\\", StringComparison.Ordinal) || new DriveInfo(Path.GetPathRoot(directory)!).DriveType == DriveType.Network) throw new IOException(UiLanguage.Text("The installer must be stored on a local drive."));
        Directory.CreateDirectory(directory);
        // A GUID name with FileMode.CreateNew never overwrites an existing file.
        var path = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".exe");
        // Any exception from here on, including cancellation, deletes the file before rethrowing.
        try {
            using var download = await client.GetAsync(new Uri(Origin, "resources_software/" + InstallerName), HttpCompletionOption.ResponseHeadersRead, cancellation);
            download.EnsureSuccessStatusCode();
            await using (var input = await download.Content.ReadAsStreamAsync(cancellation))
            await using (var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                var buffer = new byte[81920]; long total = 0; int read;
                while ((read = await input.ReadAsync(buffer, cancellation)) > 0) {
                    // Fails as soon as more bytes arrive than declared, before writing them.
                    total += read; if (total > size) throw new InvalidDataException(UiLanguage.Text("Installer verification failed."));
                    await output.WriteAsync(buffer.AsMemory(0, read), cancellation);
                    // Reports a percentage of the declared size; for example, 40,960 of 81,920
                    // bytes reports 50.
                    progress?.Invoke((int)(total * 100 / size));
                }
            }
            await using (var file = File.OpenRead(path)) {
                var actual = Convert.ToHexString(await SHA256.HashDataAsync(file, cancellation));
                // The length check catches short downloads. The hash comparison ignores case
                // because Convert.ToHexString returns uppercase.
                if (file.Length != size || !actual.Equals(hash, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException(UiLanguage.Text("Installer verification failed."));
            }
            return path;
        } catch { if (File.Exists(path)) File.Delete(path); throw; }
    }

    public static void Launch(string path) {
        // Starts the file through the shell and disposes the handle immediately, so nothing waits
        // for the installer to exit.
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true })?.Dispose();
    }
}
