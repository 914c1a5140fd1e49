/*
 * Entry point for an update checker that acts on its command-line options: it runs self-tests,
 * prints scheduled-task XML, removes or installs the scheduled tasks, hands a pending installer to
 * a separate staged worker, or runs an update check. Checks run under a named semaphore so only
 * one instance works at a time. A check wires an HttpClient with redirects disabled into the
 * service together with the JSON store and Firebase authorization. The result then goes to dialogs
 * for interactive runs, or to a throttled balloon for scheduled runs, and the notification is
 * recorded in saved state. SelfTests exercises versioning, manifest resolution, hashing and the
 * task XML, stopping at the first failed assertion.
 */
using System.Text.Json;
using System.Xml.Linq;

namespace GarbeRa.UpdateChecker;

internal static class Program
{
    /// <summary>
    /// The Local\ prefix scopes this named Windows semaphore to the current logon session, so
    /// instances in other sessions do not block each other.
    /// </summary>
    private const string InstanceSemaphoreName =
        @"Local\GarbeRaUpdateCheckerSemaphore";

    [STAThread]
    private static async Task<int> Main(string[] args)
    {
        CommandLineOptions options = CommandLineOptions.Parse(args);
        AppPaths paths = new();
        FileLogger logger = new(paths.LogPath);

        // Self-tests return before any task handling or semaphore acquisition.
        if (options.SelfTest)
            return await SelfTests.RunAsync(paths, logger);

        if (options.PrintTaskXml)
        {
            logger.Info(ScheduledTaskRegistration.BuildTaskXml(
                Environment.ProcessPath ?? "GarbeRaUpdateChecker.exe"));
            return 0;
        }

        if (options.RemoveTasks)
        {
            return ScheduledTaskRegistration.Remove(logger) ? 0 : 1;
        }

        // A failed task registration ends the run with exit code 1, and interactive users also get
        // a warning dialog.
        if (options.InstallTasks && !ScheduledTaskRegistration.Install(logger))
        {
            if (options.Interactive)
            {
                UserNotification.ShowWarning(
                    "No se pudo registrar la comprobación periódica de GarbeRa.");
            }

            return 1;
        }

        // Installing tasks alone ends here; with CheckNow the run continues into a normal check.
        if (options.InstallTasks && !options.CheckNow)
            return 0;

        // If a pending-installer marker exists, an install-pending or scheduled run that is not
        // already the staged worker starts that worker and exits without checking. The exit code
        // reflects only whether the worker started.
        if (options.StagedWorker is false &&
            (options.InstallPending || options.Scheduled) &&
            PendingInstallerCoordinator.HasPendingMarker)
        {
            return PendingInstallerCoordinator.StartStagedWorker(logger) ? 0 : 1;
        }

        using Semaphore instanceSemaphore = new(
            1,
            1,
            InstanceSemaphoreName);

        // The staged worker waits up to 20 seconds for the semaphore, while every other run gives
        // up at once. A busy semaphore is treated as success with exit code 0.
        if (!instanceSemaphore.WaitOne(
            options.StagedWorker
                ? TimeSpan.FromSeconds(20)
                : TimeSpan.Zero))
        {
            logger.Info("Another checker instance is already running.");
            return 0;
        }

        // Everything in this try runs only after the semaphore was acquired, which is why the
        // finally block can release it unconditionally.
        try
        {
            if (options.InstallPending)
            {
                PendingInstallerCoordinator.TryInstall(paths, logger);
                return 0;
            }

            // A scheduled run that manages to install a pending installer skips the network check.
            if (options.Scheduled &&
                PendingInstallerCoordinator.TryInstall(paths, logger))
            {
                return 0;
            }

            using HttpClientHandler handler = new()
            {
                AllowAutoRedirect = false
            };
            using HttpClient httpClient = new(handler)
            {
                Timeout = TimeSpan.FromMinutes(30)
            };

            JsonFileStore store = new(logger);
            FirebaseAuthorization firebaseAuthorization =
                new(httpClient, paths, logger);
            UpdateCheckerService service =
                new(httpClient, paths, logger, store, firebaseAuthorization);

            using CancellationTokenSource checkCancellationSource =
                new(TimeSpan.FromMinutes(4));
            // The first check has a four-minute budget covering authorization, the manifest and
            // any forced download.
            CheckResult result = await service.CheckAsync(
                options.ForceDownload,
                checkCancellationSource.Token);

            // The user is asked only when an update exists but nothing was downloaded. A yes
            // repeats the check with forceDownload and a 30-minute budget, matching the HttpClient
            // timeout.
            if (options.Interactive &&
                result.Status == CheckStatus.UpdateAvailable &&
                result.Update is not null &&
                result.DownloadedInstallerPath is null &&
                UserNotification.AskToDownload(result.Update.Version))
            {
                using CancellationTokenSource downloadCancellationSource =
                    new(TimeSpan.FromMinutes(30));
                result = await service.CheckAsync(
                    forceDownload: true,
                    downloadCancellationSource.Token);
            }

            CheckerSettings settings = service.LoadSettings();
            CheckerState state = service.LoadState();

            if (options.Interactive)
            {
                UserNotification.ShowResult(result);

                // After a successful download, the downloads folder is opened so the user can find
                // the installer.
                if (!string.IsNullOrWhiteSpace(result.DownloadedInstallerPath))
                {
                    ProcessLauncher.OpenFolder(paths.DownloadsFolder, logger);
                }
            }
            else if (options.Scheduled &&
                     result.Status == CheckStatus.UpdateAvailable &&
                     settings.ShowNotifications &&
                     ShouldNotify(state, settings, result.Update!.Version))
            {
                UserNotification.ShowBalloon(
                    result,
                    paths.DownloadsFolder,
                    logger);
                // Saving the version and time lets ShouldNotify suppress repeat balloons on later
                // scheduled runs.
                state.LastNotifiedVersion = result.Update.Version;
                state.LastNotifiedAtUtc = DateTime.UtcNow;
                service.SaveState(state);
            }

            // Only the Error status maps to exit code 1, so "no update" and "update available"
            // both exit with 0.
            return result.Status == CheckStatus.Error ? 1 : 0;
        }
        catch (Exception exception)
        {
            logger.Error($"Fatal checker error: {exception}");

            if (options.Interactive)
            {
                UserNotification.ShowWarning(
                    "No se pudo comprobar si hay actualizaciones de GarbeRa.");
            }

            return 1;
        }
        finally
        {
            instanceSemaphore.Release();
        }
    }

    /// <summary>
    /// Returns true for a version not yet notified, where the ordinal, case-sensitive comparison
    /// counts "4.0.0" and "v4.0.0" as different. It also returns true when no notification time is
    /// stored, or once the reminder interval has passed. Example: same version, last notified 3
    /// hours ago, ReminderHours 4 gives false; at 4 hours it gives true.
    /// </summary>
    private static bool ShouldNotify(
        CheckerState state,
        CheckerSettings settings,
        string version)
    {
        if (!string.Equals(
            state.LastNotifiedVersion,
            version,
            StringComparison.Ordinal))
        {
            return true;
        }

        // A ReminderHours of zero or below is clamped to 1, so reminders repeat at most hourly.
        int hours = Math.Max(settings.ReminderHours, 1);
        if (state.LastNotifiedAtUtc is null)
            return true;

        return DateTime.UtcNow - state.LastNotifiedAtUtc.Value >=
               TimeSpan.FromHours(hours);
    }
}

/// <summary>
/// Runs without network access and reports its outcome only through the log and the exit code.
/// </summary>
internal static class SelfTests
{
    public static async Task<int> RunAsync(AppPaths paths, FileLogger logger)
    {
        try
        {
            // Each Assert throws on failure, so the first failing check skips the rest and lands
            // in the catch, which returns 1.
            Assert(Versioning.IsNewer("3.4.2", "3.5.0"),
                "Version comparison failed.");
            Assert(!Versioning.IsNewer("3.5.0", "3.4.2"),
                "Version downgrade accepted.");
            Assert(Versioning.IsSafeVersion("3.5.0"),
                "Safe version rejected.");
            Assert(!Versioning.IsSafeVersion("3.5.0-beta"),
                "Unsafe version accepted.");

            UpdateManifest manifest = JsonSerializer.Deserialize(
                """
                {
                  "product": "garbera",
                  "profile": "emulator",
                  "size": 1234,
                  "version": "4.0.0",
                  "installerUrl": "https://example.test/v0/b/pmm-test/o/releases%2FGarbeRa-installer-v4.0.0.exe",
                  "publishedAt": "2026-07-27T12:00:00Z",
                  "sha256": "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa"
                }
                """,
                CheckerJsonContext.Default.UpdateManifest)!;
            manifest.Profile = "test";
            // The test expects a "*" target to resolve the 4.0.0 manifest while keeping its hash
            // and size, and a "4.1.0" target to be rejected.
            AvailableUpdate? update = UpdateCheckerService.ResolveAvailableUpdate(
                "*",
                manifest,
                "https://example.test/v0/b/pmm-test");
            Assert(update?.Version == "4.0.0", "Manifest resolution failed.");
            Assert(update?.Sha256?.Length == 64,
                "Manifest SHA-256 was not preserved.");
            Assert(update?.Size == 1234,
                "Installer size was not preserved.");
            Assert(UpdateCheckerService.ResolveAvailableUpdate(
                       "4.1.0",
                       manifest,
                       "https://example.test/v0/b/pmm-test") is null,
                   "Target mismatch accepted.");

            // With the hash cleared, resolution must fail, so a manifest without SHA-256 is never
            // offered.
            manifest.Sha256 = null;
            Assert(UpdateCheckerService.ResolveAvailableUpdate(
                       "*",
                       manifest,
                       "https://example.test/v0/b/pmm-test") is null,
                   "Missing SHA-256 accepted.");

            // A GUID-named directory under the data root keeps the test file apart from concurrent
            // runs and is deleted after all checks pass.
            string directory = Path.Combine(
                paths.DataRoot,
                "self-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            string filePath = Path.Combine(directory, "hash.txt");
            await File.WriteAllTextAsync(filePath, "GarbeRa");
            string hash = await Hashing.ComputeSha256Async(
                filePath,
                CancellationToken.None);
            // Only the length is checked: 64 hex characters for a 32-byte digest, not a specific
            // value.
            Assert(hash.Length == 64, "SHA-256 calculation failed.");

            XDocument taskDocument = XDocument.Parse(
                ScheduledTaskRegistration.BuildTaskXml(
                    @"C:\Program Files\GarbeRa\checker.exe"));
            XNamespace taskNamespace =
                "http://schemas.microsoft.com/windows/2004/02/mit/task";
            // Single() throws when an element is missing or repeated, which also fails the test
            // through the catch.
            Assert(taskDocument.Descendants(
                       taskNamespace + "LogonTrigger").Count() == 1,
                   "Logon trigger missing.");
            // PT4H is the ISO 8601 duration of four hours used as the trigger repetition interval.
            Assert(taskDocument.Descendants(
                       taskNamespace + "Interval").Single().Value == "PT4H",
                   "Four-hour trigger missing.");
            Assert(taskDocument.Descendants(
                       taskNamespace + "Arguments").Single().Value ==
                       "--scheduled",
                   "Scheduled argument missing.");

            Directory.Delete(directory, true);
            logger.Info("SELF-TEST PASSED");
            return 0;
        }
        catch (Exception exception)
        {
            logger.Error($"SELF-TEST FAILED: {exception}");
            return 1;
        }
    }

    private static void Assert(bool condition, string message)
    {
        if (!condition)
            throw new InvalidOperationException(message);
    }
}
