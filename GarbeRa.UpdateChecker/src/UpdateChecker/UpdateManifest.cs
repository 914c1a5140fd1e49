namespace GarbeRa.UpdateChecker;

/// <summary>
/// The published latest-version manifest, e.g. {"product":"garbera","profile":"test","size":1234,
/// "version":"4.0.0","installerUrl":"https://.../o/...GarbeRa-installer-v4.0.0.exe",
/// "publishedAt":"2026-07-27T12:00:00Z","sha256":"..."}; ResolveAvailableUpdate validates it.
/// </summary>
internal sealed class UpdateManifest
{
    public string Product { get; set; } = "";
    public string Profile { get; set; } = "";
    public long Size { get; set; }
    public string Version { get; set; } = "";
    public string InstallerUrl { get; set; } = "";
    public string? PublishedAt { get; set; }
    public string? Sha256 { get; set; }
}
