using System;
using System.IO;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using GarbeRa.Services;

namespace GarbeRa
{
    /// <summary>
    /// Provides standard paths that every module can rely on.
    /// Use this instead of hardcoding paths so you only update in one place.
    /// </summary>
    public static class PluginPaths
    {
        /// <summary>
        /// Computed once, when the type is first used, so it stays the same for the whole process.
        /// </summary>
        private static readonly string _mcpSessionId = CreateMcpSessionId();

        /// <summary>
        /// Folder where this assembly is installed.
        /// </summary>
        public static string PluginFolder =>
            Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

        /// <summary>
        /// Hardcoded, and shared by every runtime path below.
        /// </summary>
        public static string RuntimeRoot => @"C:\GarbeRa";

        /// <summary>
        /// Built from process name and id, so two Revit instances running at once get separate
        /// session folders. It is recomputed on every read but stays the same within a process.
        /// </summary>
        public static string SessionId
        {
            get
            {
                var process = Process.GetCurrentProcess();
                return process.ProcessName + "-" + process.Id.ToString();
            }
        }

        public static string SessionRoot => Path.Combine(RuntimeRoot, "Sessions", SessionId);

        public static string SessionWorkspaceStatePath =>
            Path.Combine(SessionRoot, "workspace_state.json");

        public static string McpSessionId => _mcpSessionId;

        /// <summary>
        /// The UTC start time (yyyyMMddTHHmmssfff, millisecond precision) tells apart processes
        /// that later reuse the same name and id.
        /// </summary>
        private static string CreateMcpSessionId()
        {
            var process = Process.GetCurrentProcess();
            string processStartTime = process.StartTime.ToUniversalTime()
                .ToString("yyyyMMddTHHmmssfff", CultureInfo.InvariantCulture);
            return $"{process.ProcessName}-{process.Id}-{processStartTime}";
        }

        public static string PythonScriptsRoot => Path.Combine(RuntimeRoot, "PythonScripts");

        public static string WorkspaceCacheRoot => Path.Combine(SessionRoot, "PythonScripts");

        /// <summary>
        /// A null or empty id and "personal_unknown" both map to the "Human" folder.
        /// </summary>
        public static string GetWorkspaceCacheFolder(string workspaceId)
        {
            if (string.IsNullOrEmpty(workspaceId) || workspaceId == "personal_unknown")
                return Path.Combine(WorkspaceCacheRoot, "Human");

            return Path.Combine(WorkspaceCacheRoot, workspaceId);
        }

        /// <summary>
        /// Re-evaluated on every read, so it follows whichever workspace is active at that moment.
        /// </summary>
        public static string PythonScripts
        {
            get
            {
                string activeWorkspaceId = WorkspaceManager.ActiveWorkspaceId;
                return GetWorkspaceCacheFolder(activeWorkspaceId);
            }
        }

        /// <summary>
        /// Python runtime root - physically separated from the Revit Add-in.
        /// Python scripts use pathlib.Path for final path handling.
        /// This property only gives C# a root folder to start from.
        /// </summary>
        public static string PythonHome => Path.Combine(RuntimeRoot, "python310");

        /// <summary>
        /// Path to version.py.
        /// </summary>
        public static string VersionPyPath => Path.Combine(PythonScriptsRoot, "version.py");

        /// <summary>
        /// Path to memory.json (stored inside PythonScripts).
        /// </summary>
        public static string MemoryJsonPath => Path.Combine(PythonScriptsRoot, "memory.json");

        /// <summary>
        /// Path to tools.js at the runtime root.
        /// </summary>
        public static string ToolsJsPath => Path.Combine(RuntimeRoot, "tools.js");

        /// <summary>
        /// Path to the .env file at the runtime root.
        /// </summary>
        public static string EnvFilePath => Path.Combine(RuntimeRoot, ".env");

        /// <summary>
        /// Path to version.txt (module version).
        /// </summary>
        public static string VersionTxtPath => Path.Combine(PythonScriptsRoot, "version.txt");

        /// <summary>
        /// Profile name, sanitized into a folder-safe name.
        /// </summary>
        public static string ProfileId
        {
            // Letters, digits, '-', '_' and '.' are kept, and every other character becomes '_'.
            // "default" is returned only when the result is empty. The current input "test" comes
            // out unchanged.
            get
            {
                string raw = "test";
                var sb = new System.Text.StringBuilder(raw.Length);
                foreach (char c in raw)
                {
                    if (char.IsLetterOrDigit(c) || c == '-' || c == '_' || c == '.')
                        sb.Append(c);
                    else
                        sb.Append('_');
                }
                return sb.Length > 0 ? sb.ToString() : "default";
            }
        }

        /// <summary>
        /// Root folder: <c>C:\Users\{Windows}\AppData\Roaming\GarbeRa</c>.
        /// </summary>
        public static string AppDataRoot =>
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "GarbeRa"
            );

        /// <summary>
        /// Per-profile sub-folder inside <see cref="AppDataRoot"/>.
        /// </summary>
        public static string ProfileRoot => Path.Combine(AppDataRoot, ProfileId);

        /// <summary>
        /// On-disk path for the encrypted <c>AuthSession</c>.
        /// </summary>
        public static string AuthSessionFilePath =>
            Path.Combine(ProfileRoot, "auth_session.dat");

        /// <summary>
        /// On-disk path for the per-profile <c>.entropy</c> file.
        /// </summary>
        public static string EntropyFilePath =>
            Path.Combine(ProfileRoot, ".entropy");


        /// <summary>
        /// Path to the GarbeRa.Core.dll in the plugin folder.
        /// </summary>
        public static string CoreDllPath =
            Path.Combine(PluginFolder, "GarbeRa.Core.dll");
    }
}
