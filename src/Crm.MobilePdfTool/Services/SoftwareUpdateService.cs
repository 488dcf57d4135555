/*
 * Tracks a software update as a state that UI code can follow through StateChanged.
 * CheckForUpdatesAsync reads a manifest and compares its version with the running assembly's
 * version. DownloadUpdateAsync prepares an update file and reports progress while it does.
 * LaunchPreparedUpdateAsync starts that file. The three calls share State and the prepared path,
 * so they only work in that order.
 */
using System.Net.Http;
using System.Text.Json;

namespace Crm.MobilePdfTool.Services;

public enum SoftwareUpdateStatus { None, Available, Downloading, ReadyToApply, Error }

public sealed record SoftwareUpdateManifest(string Version);

public sealed record SoftwareUpdateState(SoftwareUpdateStatus Status, SoftwareUpdateManifest? Manifest = null, int DownloadProgressPercent = 0, string? ErrorMessage = null)
{
    /// <summary>
    /// Any status except None, including Error, makes the update visible.
    /// </summary>
    public bool IsVisible => Status != SoftwareUpdateStatus.None;
}

public sealed class SoftwareUpdateService(HttpClient? client = null, string? downloadFolder = null)
{
    private readonly HttpClient _client = client ?? DesktopInstallation.CreateClient();
    private string? _preparedPath;

    public event EventHandler? StateChanged;
    public Version CurrentVersion { get; } = typeof(DesktopInstallation).Assembly.GetName().Version!;
    public SoftwareUpdateState State { get; private set; } = new(SoftwareUpdateStatus.None);

    public async Task CheckForUpdatesAsync()
    {
        try
        {
            var manifest = JsonSerializer.Deserialize<SoftwareUpdateManifest>(await DesktopInstallation.ReadManifestAsync(_client, CancellationToken.None), JsonSerializerOptions.Web)!;
            // For example, a manifest version of "2.1.0" against a current version of 2.0.5 gives
            // Available, and an equal or lower version gives None. A malformed version string
            // throws and ends in Error.
            SetState(new(Version.Parse(manifest.Version) > CurrentVersion ? SoftwareUpdateStatus.Available : SoftwareUpdateStatus.None, manifest));
        }
        catch (Exception ex) { SetState(new(SoftwareUpdateStatus.Error, ErrorMessage: ex.Message)); }
    }

    public async Task DownloadUpdateAsync()
    {
        var manifest = State.Manifest;
        try
        {
            SetState(new(SoftwareUpdateStatus.Downloading, manifest));
            // A new state is raised only when the percent changes, so repeated reports of the same
            // value fire no events.
            _preparedPath = await DesktopInstallation.PrepareAsync(default, _client, downloadFolder, percent => { if (percent != State.DownloadProgressPercent) SetState(new(SoftwareUpdateStatus.Downloading, manifest, percent)); });
            SetState(new(SoftwareUpdateStatus.ReadyToApply, manifest, 100));
        }
        catch (Exception ex) { SetState(new(SoftwareUpdateStatus.Error, manifest, ErrorMessage: ex.Message)); }
    }

    public Task<bool> LaunchPreparedUpdateAsync()
    {
        try
        {
            // File.Exists returns false for a null path, so launching before any download fails
            // here.
            if (State.Status != SoftwareUpdateStatus.ReadyToApply || !File.Exists(_preparedPath))
                throw new InvalidOperationException(UiLanguage.Text("No verified update is ready."));
            DesktopInstallation.Launch(_preparedPath);
            return Task.FromResult(true);
        }
        catch (Exception ex)
        {
            // The with expression keeps the manifest and progress while switching the status to
            // Error.
            SetState(State with { Status = SoftwareUpdateStatus.Error, ErrorMessage = ex.Message });
            return Task.FromResult(false);
        }
    }

    private void SetState(SoftwareUpdateState state)
    {
        State = state;
        StateChanged?.Invoke(this, EventArgs.Empty);
    }
}
