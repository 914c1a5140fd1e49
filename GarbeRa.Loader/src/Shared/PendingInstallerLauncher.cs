using System;
using System.Diagnostics;
using System.IO;

namespace GarbeRa
{
    /// <summary>
    /// At Revit shutdown, starts the full installer that InstallerAutoUpdater staged:
    /// C:\GarbeRa\Updates\pending_installer.txt names the version, and
    /// GarbeRa-installer-v{version}.exe beside it is the verified installer. Shared by the Loader
    /// and Core (Core links this file), so it reads the marker itself. True means the installer
    /// was started and the caller skips the partial update scripts. The marker stays until the
    /// installed version catches up, so a cancelled install is offered again.
    /// </summary>
    public static class PendingInstallerLauncher
    {
        private const string UpdatesFolder = @"C:\GarbeRa\Updates";

        public static bool TryLaunch(string callerTag)
        {
            string markerPath = Path.Combine(UpdatesFolder, "pending_installer.txt");
            try
            {
                if (!File.Exists(markerPath))
                    return false;

                string pendingVersion = File.ReadAllText(markerPath).Trim();
                string currentVersion = ConfigReader.GetVersion();
                Version pending;
                Version current;
                if (!Version.TryParse(pendingVersion, out pending) ||
                    !Version.TryParse(currentVersion, out current) ||
                    pending <= current)
                {
                    // Same rule as InstallerAutoUpdater: an equal, older or unparsable version is
                    // stale and its marker is removed.
                    File.Delete(markerPath);
                    DebugLogger.Info("[PendingInstallerLauncher] " + callerTag + ": removed stale pending installer marker (local=" + currentVersion + ", pending=" + pendingVersion + ")");
                    return false;
                }

                string installerPath = Path.Combine(UpdatesFolder, "GarbeRa-installer-v" + pendingVersion + ".exe");
                if (!File.Exists(installerPath))
                {
                    DebugLogger.Warn("[PendingInstallerLauncher] " + callerTag + ": pending installer v" + pendingVersion + " is missing");
                    return false;
                }

                // "runas" asks for elevation; declining the prompt surfaces as Win32Exception.
                Process process = Process.Start(new ProcessStartInfo
                {
                    FileName = installerPath,
                    Arguments = "/SILENT /NORESTART",
                    Verb = "runas",
                    UseShellExecute = true,
                    WorkingDirectory = UpdatesFolder
                });
                process?.Dispose();
                DebugLogger.Info("[PendingInstallerLauncher] " + callerTag + ": started pending installer v" + pendingVersion);
                return true;
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                DebugLogger.Info("[PendingInstallerLauncher] " + callerTag + ": installer not started (" + ex.Message + ")");
                return false;
            }
            catch (Exception ex)
            {
                DebugLogger.Warn("[PendingInstallerLauncher] " + callerTag + ": " + ex.GetType().Name + ": " + ex.Message);
                return false;
            }
        }
    }
}
