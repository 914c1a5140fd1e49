using System;
using System.IO;

namespace GarbeRa
{
    /// <summary>
    /// Centralized path configuration for the plugin.
    /// Supports portable installation with DYNAMIC base path detection.
    /// </summary>
    public static class PluginPaths
    {
        /// <summary>
        /// Gets the root directory where the plugin is installed.
        /// Dynamically detects based on Loader assembly location.
        /// </summary>
        public static string PluginFolder
        {
            get
            {
                // Recomputed on every read from the Loader assembly's own file location.
                string loaderPath = System.Reflection.Assembly.GetExecutingAssembly().Location;
                return Path.GetDirectoryName(loaderPath);
            }
        }

        /// <summary>
        /// Fixed runtime root for scripts, logs and cached Python files.
        /// This intentionally does NOT depend on the installation path.
        /// </summary>
        public static string RuntimeRoot => @"C:\GarbeRa";

        /// <summary>
        /// Sesión del proceso Revit actual (p.ej. Revit-12345) para aislar scripts por sesión.
        /// </summary>
        public static string SessionId
        {
            get
            {
                var proc = System.Diagnostics.Process.GetCurrentProcess();
                // Gives the same value on every read for the life of the process, e.g.
                // "Revit-12345". Each Revit process therefore gets its own folder under Sessions.
                return proc.ProcessName + "-" + proc.Id;
            }
        }

        /// <summary>
        /// Raíz de carpetas por sesión de Revit (cada proceso Revit = carpeta propia).
        /// </summary>
        public static string SessionRoot => Path.Combine(RuntimeRoot, "Sessions", SessionId);

        public static string SessionWorkspaceStatePath
        {
            // Kept under the session root so two Revit processes never write the same state file.
            get { return Path.Combine(SessionRoot, "workspace_state.json"); }
        }

        public static string McpSessionId => _mcpSessionId;

        /// <summary>
        /// Computed once per process. Static initializers run in textual order, so this runs before
        /// CoreDllPath is set.
        /// </summary>
        private static readonly string _mcpSessionId = CreateMcpSessionId();

        private static string CreateMcpSessionId()
        {
            var proc = System.Diagnostics.Process.GetCurrentProcess();
            // UTC and the invariant culture keep the text independent of time zone and locale.
            // Adding the start time means a later process that reuses the same id still gets a
            // different value, e.g. "Revit-12345-yyyyMMddTHHmmssfff".
            string startTime = proc.StartTime.ToUniversalTime().ToString(
                "yyyyMMddTHHmmssfff",
                System.Globalization.CultureInfo.InvariantCulture);

            return proc.ProcessName + "-" + proc.Id + "-" + startTime;
        }

        /// <summary>
        /// Raíz compartida de scripts Python. No cambia con el workspace.
        /// </summary>
        public static string PythonScriptsRoot => Path.Combine(RuntimeRoot, "PythonScripts");

        /// <summary>
        /// Carpeta de caché de scripts de esta sesión de Revit.
        /// Estructura: Sessions/{sesion}/PythonScripts/{workspaceId}/
        /// Si no hay workspace, usa la carpeta "Human".
        /// </summary>
        public static string WorkspaceCacheRoot => Path.Combine(SessionRoot, "PythonScripts");

        /// <summary>Devuelve la subcarpeta de caché de scripts para un workspace dado.</summary>
        public static string GetWorkspaceCacheFolder(string workspaceId)
        {
            // Null, empty and "personal_unknown" all share the "Human" folder. Any other id is
            // used as a folder name unchanged.
            if (string.IsNullOrEmpty(workspaceId) || workspaceId == "personal_unknown")
                return Path.Combine(WorkspaceCacheRoot, "Human");
            return Path.Combine(WorkspaceCacheRoot, workspaceId);
        }

        /// <summary>
        /// Carpeta de scripts del workspace activo en ESTA sesión de Revit.
        /// "Human" es el default cuando no hay workspace activo.
        /// </summary>
        public static string PythonScripts
        {
            get
            {
                // Read on every access, so the folder follows workspace switches. Caching it would
                // keep pointing at the old workspace.
                var activeWsId = GarbeRa.Services.WorkspaceManager.ActiveWorkspaceId;
                return GetWorkspaceCacheFolder(activeWsId);
            }
        }

        /// <summary>
        /// Runtime Python location (NOT embedded with DLL).
        /// Fixed under the shared app runtime root.
        /// </summary>
        public static string PythonHome => Path.Combine(RuntimeRoot, "python310");

        /// <summary>
        /// Path to version.py in the shared Python scripts root.
        /// </summary>
        public static string VersionPyPath => Path.Combine(PythonScriptsRoot, "version.py");

        /// <summary>
        /// Path to memory.json in the shared Python scripts root.
        /// </summary>
        public static string MemoryJsonPath => Path.Combine(PythonScriptsRoot, "memory.json");

        /// <summary>
        /// Path to tools.js in the fixed runtime root.
        /// </summary>
        public static string ToolsJsPath => Path.Combine(RuntimeRoot, "tools.js");

        /// <summary>
        /// Path to .env in the fixed runtime root.
        /// </summary>
        public static string EnvFilePath => Path.Combine(RuntimeRoot, ".env");

        /// <summary>
        /// Path to version.txt in the shared Python scripts root.
        /// </summary>
        public static string VersionTxtPath => Path.Combine(PythonScriptsRoot, "version.txt");

        /// <summary>
        /// Profile identifier used to isolate runtime/session data per account profile.
        /// Characters other than letters, digits, '-', '_' and '.' become '_'; empty falls back to "default".
        /// </summary>
        public static string ProfileId
        {
            get
            {
                string rawProfile = "test";
                var sanitized = new System.Text.StringBuilder(rawProfile.Length);
                foreach (char ch in rawProfile)
                {
                    bool allowed = char.IsLetterOrDigit(ch) || ch == '-' || ch == '_' || ch == '.';
                    // Disallowed characters are replaced, not dropped, so "a/b" becomes "a_b".
                    // Path separators can never turn the id into more than one folder level.
                    sanitized.Append(allowed ? ch : '_');
                }
                // An empty result happens only for an empty input.
                return sanitized.Length > 0 ? sanitized.ToString() : "default";
            }
        }

        /// <summary>
        /// Base application data root for current user.
        /// </summary>
        public static string AppDataRoot => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "GarbeRa"
        );

        /// <summary>
        /// Profile root under AppData. Runtime/session artifacts live here, not in the install path.
        /// </summary>
        public static string ProfileRoot => Path.Combine(AppDataRoot, ProfileId);

        /// <summary>
        /// Path to the persisted authentication session file.
        /// </summary>
        public static string AuthSessionFilePath => Path.Combine(ProfileRoot, "auth_session.dat");

        /// <summary>
        /// Path to the local DPAPI entropy file for the profile.
        /// </summary>
        public static string EntropyFilePath => Path.Combine(ProfileRoot, ".entropy");

        /// <summary>
        /// Unlike the properties above, this is a field set once when the class is first used. It
        /// keeps the folder found at that moment and is not recomputed on later reads.
        /// </summary>
        public static string CoreDllPath = Path.Combine(PluginFolder, "GarbeRa.Core.dll");
    }
}
