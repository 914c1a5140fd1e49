// Stand-in for Windows' schtasks.exe (the Task Scheduler command line), used where there is no
// Task Scheduler. It does the work for the calls GarbeRaUpdateChecker makes:
//   schtasks /Create /TN <name> /XML <file> [/F]   register a task from its XML (/F replaces)
//   schtasks /Delete /TN <name> [/F]               remove a task (asks Y/N on stdin without /F)
//   schtasks /Query [/TN <name>] [/XML]            list tasks, or print a task's XML
// Tasks are kept as files "<escaped name>.xml" in $SCHTASKS_STORE, or else in
// <LocalApplicationData>/schtasks-standin. Exit code 0 on success, 1 on any error, as schtasks does.
using System.Text;
using System.Xml.Linq;

/// <summary>
/// Parses the arguments into one verb with its options and hands it to Create, Delete or Query,
/// which keep each task as an XML file in the store folder. A task's file name is its name with
/// leading backslashes trimmed, then URI-escaped, and Query unescapes it back. Every error goes
/// through Fail, which writes to stderr and returns 1.
/// </summary>
internal static class Program
{
    private static readonly XNamespace TaskNamespace = "http://schemas.microsoft.com/windows/2004/02/mit/task";

    private static int Main(string[] args)
    {
        string? verb = null;
        string? name = null;
        string? xmlFile = null;
        bool force = false;
        bool queryXml = false;
        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i].ToUpperInvariant())
            {
                case "/CREATE": case "/DELETE": case "/QUERY":
                    if (verb is not null) return Fail("Invalid syntax. Only one operation may be given.");
                    verb = args[i].ToUpperInvariant();
                    break;
                case "/TN":
                    if (++i >= args.Length) return Fail("Invalid syntax. Value expected for '/TN'.");
                    name = args[i];
                    break;
                case "/XML":
                    if (verb == "/QUERY") { queryXml = true; break; }
                    if (++i >= args.Length) return Fail("Invalid syntax. Value expected for '/XML'.");
                    xmlFile = args[i];
                    break;
                case "/F":
                    force = true;
                    break;
                default:
                    return Fail($"Invalid argument/option - '{args[i]}'.");
            }
        }

        string store = Environment.GetEnvironmentVariable("SCHTASKS_STORE") is { Length: > 0 } configured
            ? configured
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,
                Environment.SpecialFolderOption.Create), "schtasks-standin");
        Directory.CreateDirectory(store);

        switch (verb)
        {
            case "/CREATE":
                return Create(store, name, xmlFile, force);
            case "/DELETE":
                return Delete(store, name, force);
            case "/QUERY":
                return Query(store, name, queryXml);
            default:
                return Fail("Invalid syntax. Specify /Create, /Delete or /Query.");
        }
    }

    private static int Create(string store, string? name, string? xmlFile, bool force)
    {
        if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(xmlFile))
            return Fail("Invalid syntax. /Create needs /TN and /XML.");
        if (!File.Exists(xmlFile))
            return Fail("The system cannot find the file specified.");

        XDocument document;
        try
        {
            // XDocument.Load detects the UTF-16 byte order mark the real schtasks expects.
            document = XDocument.Load(xmlFile);
        }
        catch (Exception exception)
        {
            return Fail($"The task XML is malformed. {exception.Message}");
        }
        // Accepts only a Task root that contains an Exec element, whereas the real Task Scheduler
        // also registers tasks whose action is a COM handler.
        if (document.Root?.Name != TaskNamespace + "Task" ||
            !document.Root.Descendants(TaskNamespace + "Exec").Any())
        {
            return Fail("The task XML is malformed.");
        }

        string path = TaskPath(store, name);
        if (File.Exists(path) && !force)
            return Fail("Cannot create a file when that file already exists.");

        File.Copy(xmlFile, path, overwrite: true);
        Console.WriteLine($"SUCCESS: The scheduled task \"{name}\" has successfully been created.");
        return 0;
    }

    private static int Delete(string store, string? name, bool force)
    {
        if (string.IsNullOrWhiteSpace(name))
            return Fail("Invalid syntax. /Delete needs /TN.");
        string path = TaskPath(store, name);
        if (!File.Exists(path))
            return Fail("The system cannot find the file specified.");

        if (!force)
        {
            Console.Write($"WARNING: Are you sure you want to remove the task \"{name}\" (Y/N)? ");
            if (!string.Equals(Console.ReadLine()?.Trim(), "y", StringComparison.OrdinalIgnoreCase))
                return 0;
        }

        File.Delete(path);
        Console.WriteLine($"SUCCESS: The scheduled task \"{name}\" was successfully deleted.");
        return 0;
    }

    private static int Query(string store, string? name, bool xml)
    {
        List<string> paths = name is null
            ? Directory.GetFiles(store, "*.xml").Order(StringComparer.Ordinal).ToList()
            : new List<string> { TaskPath(store, name) };
        if (name is not null && !File.Exists(paths[0]))
            return Fail("The system cannot find the file specified.");

        foreach (string path in paths)
        {
            if (xml)
            {
                Console.WriteLine(XDocument.Load(path).ToString());
                continue;
            }
            string taskName = Uri.UnescapeDataString(Path.GetFileNameWithoutExtension(path));
            XElement? enabled = XDocument.Load(path).Root?.Element(TaskNamespace + "Settings")?.Element(TaskNamespace + "Enabled");
            // Prints only the name and Ready or Disabled, with no headings, whereas the real
            // schtasks /Query table also has a Next Run Time column.
            Console.WriteLine($"{taskName,-40} {(enabled?.Value == "false" ? "Disabled" : "Ready")}");
        }
        return 0;
    }

    private static string TaskPath(string store, string name) =>
        Path.Combine(store, Uri.EscapeDataString(name.TrimStart('\\')) + ".xml");

    private static int Fail(string message)
    {
        Console.Error.WriteLine("ERROR: " + message);
        return 1;
    }
}
