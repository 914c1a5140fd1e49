/*
 * Lists the six outcomes an update check can end with.
 */
namespace GarbeRa.UpdateChecker;

internal enum CheckStatus
{
    NoLocalInstallation,
    NoSavedSession,
    NotAllowed,
    UpToDate,
    UpdateAvailable,
    Error
}
