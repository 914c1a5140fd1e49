/*
 * Installs a pending update whose version is named in a marker file in a fixed machine-wide
 * folder. StartStagedWorker copies the running executable to a uniquely named file under local app
 * data, prunes old copies, and launches the copy with install-pending arguments, so the install
 * runs from the copy rather than from the original executable. TryInstall reads and validates the
 * marker version and compares it with the local version file. If the local version is older, it
 * runs the matching installer elevated and waits for it. The marker is deleted only when the local
 * version already meets or reaches the target, so every failed or unverified attempt leaves it for
 * a retry.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace GarbeRa.UpdateChecker;

/// <summary>
/// Installs a downloaded update during the checker's user session, before Revit
/// is launched.
/// </summary>
internal static class PendingInstallerCoordinator
{
    /// <summary>
    /// Holds both the marker and the installers, which are named GarbeRa-installer-v{version}.exe.
    /// </summary>
    private const string UpdatesFolder = @"C:\GarbeRa\Updates";
    /// <summary>
    /// The marker's whole trimmed text is the pending version string.
    /// </summary>
    private const string PendingVersionFile = "pending_installer.txt";
    /// <summary>
    /// Read from the checker user's local app data after the installer exits. The value "deferred"
    /// suppresses the failure popup.
    /// </summary>
    private const string GateResultFile = "revit-gate-result.txt";
    private const string WorkerPrefix = "GarbeRaUpdateWorker-";

    /// <summary>
    /// Checks only that the marker exists. Its contents are validated later, in TryInstall.
    /// </summary>
    public static bool HasPendingMarker =>
        File.Exists(Path.Combine(UpdatesFolder, PendingVersionFile));

    /// <summary>
    /// Returns true as soon as the worker has started, without waiting for it. Any failure is
    /// logged, the user is warned, and false is returned; the marker is never touched here.
    /// </summary>
    public static bool StartStagedWorker(FileLogger logger)
    {
        try
        {
            var current = Environment.ProcessPath
                ?? throw new InvalidOperationException("Could not locate the update checker executable.");
            var workerRoot = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "GarbeRa",
                "UpdateWorkers");
            Directory.CreateDirectory(workerRoot);
            // Copies last written more than a day ago are deleted. Lock and permission errors are
            // swallowed, so a copy that is still running or locked cannot stop a new worker from
            // being staged.
            foreach (var previous in Directory.GetFiles(workerRoot, "GarbeRaUpdateWorker-*.exe"))
            {
                try
                {
                    if (File.GetLastWriteTimeUtc(previous) < DateTime.UtcNow.AddDays(-1))
                        File.Delete(previous);
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
            // The "N" Guid format gives 32 hex digits with no dashes, so each run gets a fresh
            // name and never collides with an earlier copy that is still in use.
            var worker = Path.Combine(workerRoot, WorkerPrefix + Guid.NewGuid().ToString("N") + ".exe");
            File.Copy(current, worker);

            using var process = Process.Start(new ProcessStartInfo
            {
                FileName = worker,
                Arguments = "--install-pending --staged-worker",
                WorkingDirectory = workerRoot,
                UseShellExecute = false,
                CreateNoWindow = true,
            });
            if (process == null)
                throw new InvalidOperationException("Windows did not start the staged updater.");
            logger.Info($"Staged updater worker started as PID {process.Id}.");
            return true;
        }
        catch (Exception ex)
        {
            logger.Error($"Could not stage updater worker: {ex.GetType().Name}: {ex.Message}");
            UserNotification.ShowWarning(
                "No se pudo preparar la actualización de GarbeRa. Sigue pendiente para volver a intentarlo.");
            return false;
        }
    }

    /// <summary>
    /// Returns false only when there is no marker. Every other path returns true, including
    /// failures, so a true result means an attempt was handled, not that it succeeded.
    /// </summary>
    public static bool TryInstall(AppPaths paths, FileLogger logger)
    {
        var markerPath = Path.Combine(UpdatesFolder, PendingVersionFile);
        if (!File.Exists(markerPath))
            return false;

        string version;
        try
        {
            version = File.ReadAllText(markerPath).Trim();
        }
        catch (Exception ex)
        {
            logger.Error($"Could not read pending installer version: {ex.GetType().Name}: {ex.Message}");
            // An unreadable marker is only logged: the user sees no warning and the marker is
            // kept.
            return true;
        }

        if (!Versioning.IsSafeVersion(version))
        {
            logger.Error("Pending installer marker contains an invalid version.");
            UserNotification.ShowWarning(
                "La actualización pendiente de GarbeRa no tiene una versión válida. Contacta con soporte.");
            return true;
        }

        var currentVersion = Versioning.ReadLocalVersion(paths.LocalVersionPath);
        // If either string fails Version.TryParse, IsAtLeast returns false, so an unreadable local
        // version leads to an install attempt. For example, local 2.1.0 against marker 2.0.5
        // counts as already installed, and the marker is removed.
        if (IsAtLeast(currentVersion, version))
        {
            logger.Info($"Removing stale pending installer marker v{version}; local version is {currentVersion}.");
            try { File.Delete(markerPath); }
            catch (Exception ex)
            {
                logger.Warn($"Could not remove stale pending installer marker: {ex.GetType().Name}: {ex.Message}");
            }
            return true;
        }

        var installer = Path.Combine(UpdatesFolder, $"GarbeRa-installer-v{version}.exe");
        if (!File.Exists(installer))
        {
            logger.Error($"Pending installer v{version} is missing at {installer}.");
            UserNotification.ShowWarning(
                $"No se encuentra el instalador pendiente de GarbeRa {version}. La actualización sigue pendiente.");
            return true;
        }

        var gateResultPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "GarbeRa",
            "UpdateChecker",
            GateResultFile);

        try
        {
            Directory.CreateDirectory(paths.DataRoot);
            // The old result is deleted first so that any value read after exit was written during
            // this run.
            if (File.Exists(gateResultPath))
                File.Delete(gateResultPath);

            var installerLog = Path.Combine(paths.DataRoot, $"installer-v{version}.log");
            var info = new ProcessStartInfo
            {
                FileName = installer,
                Arguments = $"/SILENT /NORESTART /LOG=\"{installerLog}\"",
                WorkingDirectory = UpdatesFolder,
                // UseShellExecute is required for the runas verb to show the elevation prompt.
                UseShellExecute = true,
                Verb = "runas",
            };

            logger.Info($"Starting pending installer v{version} through the scheduled checker.");
            using var process = Process.Start(info);
            if (process == null)
            {
                logger.Error("Windows did not return a process handle for the pending installer.");
                return true;
            }

            // Blocks until the installer ends, including any time the user spends in its dialogs.
            process.WaitForExit();
            var gateResult = ReadGateResult(gateResultPath);

            // A non-zero exit keeps the marker. If the gate result is "deferred"
            // (case-insensitive), the outcome is only logged and no popup appears.
            if (process.ExitCode != 0)
            {
                logger.Warn(
                    $"Pending installer v{version} exited with code {process.ExitCode}; gate={gateResult ?? "unknown"}.");
                if (!string.Equals(gateResult, "deferred", StringComparison.OrdinalIgnoreCase))
                {
                    UserNotification.ShowWarning(
                        $"No se pudo completar la actualización de GarbeRa {version}. " +
                        $"La actualización sigue pendiente y se volverá a intentar. Registro: {installerLog}");
                }
                return true;
            }

            // Success is judged by the version file, not by the exit code alone. For example, exit
            // code 0 with the local version still at 1.9 for target 2.0 keeps the marker and warns
            // the user.
            var installedVersion = Versioning.ReadLocalVersion(paths.LocalVersionPath);
            if (IsAtLeast(installedVersion, version))
            {
                logger.Info($"Pending installer v{version} completed and local version is now {installedVersion}.");
                try { File.Delete(markerPath); }
                catch (Exception ex)
                {
                    logger.Warn($"Could not remove completed pending installer marker: {ex.GetType().Name}: {ex.Message}");
                }
            }
            else
            {
                logger.Error(
                    $"Installer v{version} returned success but local version is {installedVersion ?? "unavailable"}.");
                UserNotification.ShowWarning(
                    $"El instalador de GarbeRa {version} terminó, pero no se pudo verificar la versión instalada. " +
                    $"Consulta el registro: {installerLog}");
            }
            return true;
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            logger.Info("User cancelled elevation for the pending installer.");
            UserNotification.ShowWarning(
                $"No se concedieron permisos para instalar GarbeRa {version}. La actualización sigue pendiente.");
            return true;
        }
        catch (Exception ex)
        {
            logger.Error($"Pending installer v{version} failed: {ex.GetType().Name}: {ex.Message}");
            UserNotification.ShowWarning(
                $"No se pudo iniciar la actualización de GarbeRa {version}. Sigue pendiente para volver a intentarlo.");
            return true;
        }
    }

    private static string? ReadGateResult(string path)
    {
        // A missing file or any read error yields null. That logs as "unknown" and counts as not
        // deferred.
        try { return File.Exists(path) ? File.ReadAllText(path).Trim() : null; }
        catch { return null; }
    }

    /// <summary>
    /// Compares as System.Version values, so "1.10" ranks above "1.9". A null or unparsable value
    /// on either side returns false.
    /// </summary>
    private static bool IsAtLeast(string? currentVersion, string targetVersion)
    {
        return Version.TryParse(currentVersion, out var current)
            && Version.TryParse(targetVersion, out var target)
            && current >= target;
    }

}
