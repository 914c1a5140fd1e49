/*
 * Shows check results to the user in two ways: a tray balloon raised by a hidden PowerShell
 * process running a Windows Forms NotifyIcon script, and blocking Win32 MessageBoxW dialogs for
 * questions and plain results. Text placed in the script is escaped for PowerShell single-quoted
 * strings, and the script is passed Base64-encoded through -EncodedCommand.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace GarbeRa.UpdateChecker;

internal static class UserNotification
{
    /// <summary>
    /// Win32 MessageBox style flags, combined with bitwise OR; DialogResultYes is the value
    /// MessageBoxW returns when the user clicks Yes.
    /// </summary>
    private const uint MessageBoxOk = 0x00000000;
    private const uint MessageBoxYesNo = 0x00000004;
    private const uint MessageBoxInformation = 0x00000040;
    private const uint MessageBoxWarning = 0x00000030;
    private const uint MessageBoxSetForeground = 0x00010000;
    private const int DialogResultYes = 6;

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int MessageBoxW(nint windowHandle, string text, string caption, uint type);

    /// <summary>
    /// Fire-and-forget: Process.Start returns at once and disposing the Process does not wait for
    /// PowerShell. Any failure is only logged, so it does not break the check.
    /// </summary>
    public static void ShowBalloon(CheckResult result, string downloadsFolder, FileLogger logger)
    {
        try
        {
            var caption = EscapePowerShellSingleQuoted("Actualización de GarbeRa");
            var message = EscapePowerShellSingleQuoted(result.Message);
            var folder = EscapePowerShellSingleQuoted(downloadsFolder);
            var currentExecutable = EscapePowerShellSingleQuoted(Environment.ProcessPath ?? "GarbeRaUpdateChecker.exe");
            // Without a downloaded installer, a click relaunches this executable with
            // --interactive; otherwise it opens the downloads folder, whose path is double-quoted
            // so spaces stay in one argument.
            var clickAction = string.IsNullOrWhiteSpace(result.DownloadedInstallerPath)
                ? "$notify.add_BalloonTipClicked({ Start-Process -FilePath '" + currentExecutable + "' -ArgumentList '--interactive' });"
                : "$notify.add_BalloonTipClicked({ Start-Process explorer.exe -ArgumentList '\"" + folder + "\"' });";
            // The loop pumps messages for 90 × 100 ms, about 9 seconds, outliving the 8000 ms
            // balloon before Dispose removes the tray icon.
            var script = "Add-Type -AssemblyName System.Windows.Forms;" +
                         "Add-Type -AssemblyName System.Drawing;" +
                         "$notify=New-Object System.Windows.Forms.NotifyIcon;" +
                         "$notify.Icon=[System.Drawing.SystemIcons]::Information;" +
                         "$notify.Visible=$true;" +
                         $"$notify.BalloonTipTitle='{caption}';" +
                         $"$notify.BalloonTipText='{message}';" +
                         "$notify.BalloonTipIcon=[System.Windows.Forms.ToolTipIcon]::Info;" +
                         clickAction +
                         "$notify.ShowBalloonTip(8000);" +
                         // The balloon's click event is raised only while messages are pumped.
                         "for($i=0;$i -lt 90;$i++){[System.Windows.Forms.Application]::DoEvents();Start-Sleep -Milliseconds 100};$notify.Dispose();";
            // -EncodedCommand expects Base64 of UTF-16LE text, which is what Encoding.Unicode
            // produces.
            var encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
            var startInfo = new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = "-NoLogo -NoProfile -NonInteractive -WindowStyle Hidden -EncodedCommand " + encoded,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using var _ = Process.Start(startInfo);
        }
        catch (Exception exception)
        {
            logger.Warn($"Could not show Windows notification: {exception.GetType().Name}: {exception.Message}");
        }
    }

    /// <summary>
    /// Blocks until the user answers; only Yes returns true.
    /// </summary>
    public static bool AskToDownload(string version)
    {
        var result = MessageBoxW(
            IntPtr.Zero,
            "GarbeRa " + version + " está disponible.\n\n¿Quieres descargar el instalador ahora? No se instalará automáticamente.",
            "Actualización de GarbeRa",
            MessageBoxYesNo | MessageBoxInformation | MessageBoxSetForeground);
        return result == DialogResultYes;
    }

    public static void ShowResult(CheckResult result)
    {
        // Error results get the warning icon; every other status gets the information icon.
        var icon = result.Status == CheckStatus.Error ? MessageBoxWarning : MessageBoxInformation;
        MessageBoxW(IntPtr.Zero, result.Message, "GarbeRa Update Checker", MessageBoxOk | icon | MessageBoxSetForeground);
    }

    public static void ShowWarning(string message)
    {
        MessageBoxW(IntPtr.Zero, message, "GarbeRa Update Checker", MessageBoxWarning | MessageBoxSetForeground);
    }

    /// <summary>
    /// Doubles the straight single quote and the curly variants, because PowerShell also treats
    /// those as single-quote delimiters. For example, "it's" becomes "it''s", which PowerShell
    /// reads back as "it's".
    /// </summary>
    private static string EscapePowerShellSingleQuoted(string value)
    {
        var builder = new StringBuilder(value.Length);
        foreach (var character in value)
        {
            if (character is '\'' or '\u2018' or '\u2019' or '\u201A' or '\u201B') builder.Append(character);
            builder.Append(character);
        }
        return builder.ToString();
    }
}
