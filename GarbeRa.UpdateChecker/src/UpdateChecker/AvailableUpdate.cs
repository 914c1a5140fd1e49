namespace GarbeRa.UpdateChecker;

/// <summary>
/// An update that passed manifest validation; Sha256 is lowercase hex and Size the exact byte count
/// the download must have.
/// </summary>
internal sealed record AvailableUpdate(
    string Version,
    string InstallerUrl,
    string? Sha256,
    string? PublishedAt,
    long Size);
