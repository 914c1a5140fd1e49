namespace GarbeRa.UpdateChecker;

/// <summary>
/// The backend's update assignment as judged for this account: TargetVersion is a version, "*"
/// (any version) or null when not allowed.
/// </summary>
internal sealed record UpdateAccess(bool Allowed, string? TargetVersion);
