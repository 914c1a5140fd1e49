namespace GarbeRa.UpdateChecker;

/// <summary>
/// Appends timestamped lines to the checker's log file and echoes each message to the console, so
/// output such as --print-task-xml's XML or the self-test verdict reaches the user too. A log file
/// that cannot be written never stops the checker.
/// </summary>
internal sealed class FileLogger
{
    private readonly string _path;
    private readonly object _sync = new();

    public FileLogger(string path)
    {
        _path = path;
    }

    public void Info(string message) => Write("INFO", message, Console.Out);

    public void Warn(string message) => Write("WARN", message, Console.Out);

    public void Error(string message) => Write("ERROR", message, Console.Error);

    private void Write(string level, string message, TextWriter console)
    {
        lock (_sync)
        {
            console.WriteLine(message);
            try
            {
                string? directory = Path.GetDirectoryName(_path);
                if (!string.IsNullOrEmpty(directory))
                    Directory.CreateDirectory(directory);
                File.AppendAllText(
                    _path,
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}");
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                Console.Error.WriteLine($"Could not write the log file {_path}: {exception.Message}");
            }
        }
    }
}
