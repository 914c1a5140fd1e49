namespace GarbeRa.UpdateChecker;

/// <summary>
/// state.json: what the last check found, downloaded and notified.
/// </summary>
internal sealed class CheckerState
{
    public DateTime? LastCheckedAtUtc { get; set; }
    public string? AvailableVersion { get; set; }
    public string? InstallerUrl { get; set; }
    public string? Sha256 { get; set; }
    public string? DownloadedInstallerPath { get; set; }
    /// <summary>"verified" or "sha256_missing"; null when nothing was attempted.</summary>
    public string? DownloadStatus { get; set; }
    public string? LastNotifiedVersion { get; set; }
    public DateTime? LastNotifiedAtUtc { get; set; }
}
