using System.Diagnostics;

namespace GarbeRa.UpdateChecker;

internal static class ProcessLauncher
{
    /// <summary>
    /// Opens the folder in Windows Explorer; failures are logged, never thrown.
    /// </summary>
    public static void OpenFolder(string folder, FileLogger logger)
    {
        try
        {
            using Process? _ = Process.Start(new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = "\"" + folder + "\"",
                UseShellExecute = true
            });
        }
        catch (Exception exception)
        {
            logger.Warn($"Could not open {folder}: {exception.GetType().Name}: {exception.Message}");
        }
    }
}
