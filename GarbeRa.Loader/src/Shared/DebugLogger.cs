using System;
using System.IO;

namespace GarbeRa
{
    /// <summary>
    /// Log sink shared by the Loader and Core (Core links this file). Called from background
    /// tasks as well as Revit's thread, so writes are serialized; a failing write is dropped.
    /// </summary>
    public static class DebugLogger
    {
        private static readonly object _lock = new object();

        public static string LogFilePath => Path.Combine(PluginPaths.RuntimeRoot, "logs", $"GarbeRa_{DateTime.Now:yyyyMMdd}.log");

        public static void Debug(string message) => Write("DEBUG", message);
        public static void Info(string message) => Write("INFO", message);
        public static void Warn(string message) => Write("WARN", message);
        public static void Error(string message) => Write("ERROR", message);

        private static void Write(string level, string message)
        {
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}";
            lock (_lock)
            {
                try
                {
                    var path = LogFilePath;
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    File.AppendAllText(path, line + Environment.NewLine);
                }
                catch
                {
                }
                System.Diagnostics.Debug.WriteLine(line);
            }
        }
    }
}
