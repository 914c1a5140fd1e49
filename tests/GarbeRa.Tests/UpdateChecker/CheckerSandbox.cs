using GarbeRa.UpdateChecker;

namespace GarbeRa.Tests.UpdateChecker;

/// <summary>
/// A fresh current directory (C:\GarbeRa\... are relative names here) whose subfolders stand for
/// LocalApplicationData and ApplicationData (XDG_DATA_HOME / XDG_CONFIG_HOME), so AppPaths lands
/// inside it. Environment variables are restored on dispose. Use in [Collection("ProcessState")].
/// </summary>
internal sealed class CheckerSandbox : IDisposable
{
    private readonly TempCurrentDirectory _directory = new();
    private readonly Dictionary<string, string> _saved = new();

    public CheckerSandbox()
    {
        SetVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Root, "local")).FullName);
        SetVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(Root, "roaming")).FullName);
        Paths = new AppPaths();
    }

    public string Root => _directory.Path;
    public AppPaths Paths { get; }

    public void SetVariable(string name, string value)
    {
        _saved.TryAdd(name, Environment.GetEnvironmentVariable(name));
        Environment.SetEnvironmentVariable(name, value);
    }

    public void WriteLocalVersion(string version)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Paths.LocalVersionPath));
        File.WriteAllText(Paths.LocalVersionPath, "[Version]\r\nCurrent=" + version + "\r\n");
    }

    /// <summary>Runs the checker's entry point (the synchronous wrapper of async Main) and captures stdout.</summary>
    public (int ExitCode, string Output) RunMain(params string[] args)
    {
        TextWriter previous = Console.Out;
        StringWriter output = new();
        Console.SetOut(output);
        try
        {
            object exitCode = typeof(CommandLineOptions).Assembly.EntryPoint.Invoke(null, new object[] { args });
            return ((int)exitCode, output.ToString());
        }
        finally
        {
            Console.SetOut(previous);
        }
    }

    public void Dispose()
    {
        foreach (KeyValuePair<string, string> variable in _saved)
            Environment.SetEnvironmentVariable(variable.Key, variable.Value);
        _directory.Dispose();
    }
}
