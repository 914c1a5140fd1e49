/*
 * Turns command-line arguments into boolean switches. Each argument is trimmed and lowercased
 * before matching, so case and surrounding spaces do not matter. Unknown arguments are skipped,
 * and a repeated flag changes nothing.
 */
namespace GarbeRa.UpdateChecker;

internal sealed class CommandLineOptions
{
    /// <summary>
    /// The setters are private, so these values come only from Parse.
    /// </summary>
    public bool InstallTasks { get; private set; }
    public bool RemoveTasks { get; private set; }
    public bool CheckNow { get; private set; }
    public bool Scheduled { get; private set; }
    public bool Interactive { get; private set; }
    public bool ForceDownload { get; private set; }
    public bool SelfTest { get; private set; }
    public bool PrintTaskXml { get; private set; }
    public bool InstallPending { get; private set; }

    public bool StagedWorker { get; private set; }

    public static CommandLineOptions Parse(string[] args)
    {
        var options = new CommandLineOptions();
        // Order does not matter, and any combination of flags is accepted as given.
        foreach (var raw in args)
        {
            switch (raw.Trim().ToLowerInvariant())
            {
                case "--install-tasks": options.InstallTasks = true; break;
                case "--remove-tasks": options.RemoveTasks = true; break;
                case "--check-now": options.CheckNow = true; break;
                case "--scheduled": options.Scheduled = true; break;
                case "--interactive": options.Interactive = true; break;
                case "--download": options.ForceDownload = true; break;
                case "--self-test": options.SelfTest = true; break;
                case "--print-task-xml": options.PrintTaskXml = true; break;
                case "--install-pending": options.InstallPending = true; break;
                case "--staged-worker": options.StagedWorker = true; break;
            }
        }

        // This tests the raw argument count, not recognised flags, so a list of only unknown or
        // blank entries leaves every switch false.
        if (args.Length == 0)
        {
            options.Interactive = true;
            options.CheckNow = true;
        }

        return options;
    }
}
