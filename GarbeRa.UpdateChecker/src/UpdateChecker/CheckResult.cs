/*
 * Immutable result of a check: status, message, and optional update and installer path.
 */
namespace GarbeRa.UpdateChecker;

internal sealed record CheckResult(
    CheckStatus Status,
    string Message,
    AvailableUpdate? Update = null,
    string? DownloadedInstallerPath = null);
