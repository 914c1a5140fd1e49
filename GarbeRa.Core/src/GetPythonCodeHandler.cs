/*
 * Returns a Python script's text with "Line N:" prefixes, looked up by name in the context's
 * script dictionary or read from disk under the scripts folder. A name with a leading workspace
 * segment is first checked against the active workspace and the accessible-workspace catalog;
 * personal prefixes skip those checks. After that, lookup runs in order: normalised dictionary
 * key, file path for any name containing a slash, then the raw name as a key. A slashed name that
 * misses on disk returns an error without reaching the last lookup, and IsInsideFolder keeps file
 * reads inside the checked folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

public class GetPythonCodeHandler : ICommandHandler
{
    public CommandResult Handle(CommandContext ctx)
    {
        // Null-conditionals on the dynamic Parameters give null when Parameters or script_name is
        // absent; null then skips every lookup and ends at the final not-found result.
        string scriptName = ctx.Parameters?.script_name?.ToString();

        // Normalise backslash → forward-slash so both "Subfolder/Name" and
        // "Subfolder\Name" are accepted.
        string normalized = scriptName?.Replace("\\", "/");

        // When a workspace prefix is present ("WorkspaceId/path/Script"), validate
        // access before serving the code so private scripts are not exposed.
        int slashIdx = normalized?.IndexOf('/') ?? -1;
        // Only a slash after at least one character counts as a workspace prefix; for
        // "Team1/Sub/Script" the id is "Team1", while "/x" or "Script" skip the access checks.
        if (slashIdx > 0)
        {
            string workspaceId = normalized.Substring(0, slashIdx);
            // Personal prefixes match in any case and bypass both the active-workspace and catalog
            // checks.
            bool isPersonal = string.Equals(workspaceId, "Human",   StringComparison.OrdinalIgnoreCase)
                           || string.Equals(workspaceId, "flow", StringComparison.OrdinalIgnoreCase);
            // Other prefixes must equal the active workspace id exactly, case included.
            if (!isPersonal && !string.Equals(workspaceId, GarbeRa.Services.WorkspaceManager.ActiveWorkspaceId, StringComparison.Ordinal))
                return CommandResult.Error(
                    "Select the script's workspace before reading its code.",
                    new Dictionary<string, object> { ["error"] = "workspace_not_selected" });
            // Any exception while loading the catalog becomes an error result instead of escaping
            // the handler.
            try
            {
                if (!isPersonal &&
                    !WorkspaceMcpCatalog.LoadAccessibleWorkspaces().Any(w => w.WorkspaceId == workspaceId))
                    return CommandResult.Error(
                        "The script's workspace is no longer accessible.",
                        new Dictionary<string, object> { ["error"] = "workspace_not_accessible" });
            }
            catch (Exception ex)
            {
                return CommandResult.Error(
                    "Could not verify workspace access: " + ex.Message,
                    new Dictionary<string, object> { ["error"] = "workspace_access_check_failed" });
            }
        }

        // 1) Try dictionary lookup with normalized key
        if (normalized != null && ctx.PythonScripts.TryGetValue(normalized, out string code))
        {
            // The reply reports the normalised key, so a request for "A\B" comes back as "A/B".
            var numbered = NumberLines(code);
            return CommandResult.Ok("Python code retrieved successfully.", new Dictionary<string, object>
            {
                ["script_name"] = normalized,
                ["code"] = numbered
            });
        }

        // 2) Try direct file access for nested paths
        if (scriptName != null && (scriptName.Contains("/") || scriptName.Contains("\\")))
        {
            // Slashes become backslashes and ".py" is appended, so "Team1/Sub/Script" maps to
            // <scripts>\Team1\Sub\Script.py; a leading slash makes the part rooted, and
            // Path.Combine then drops the scripts folder.
            var relativeFilePath = scriptName.Replace("/", "\\");
            var scriptsFolder = CommandExecutor.AssemblyPaths.PythonScripts;
            var filePath = Path.Combine(scriptsFolder, relativeFilePath + ".py");

            // Rejects names such as "../x" that resolve outside the scripts folder, or outside the
            // folder of the workspace prefix that was checked above.
            string checkedFolder = slashIdx > 0 ? Path.Combine(scriptsFolder, normalized.Substring(0, slashIdx)) : scriptsFolder;
            // With a prefix the file must resolve inside that workspace's subfolder, so
            // "Team1/../Other/x" is rejected even though it stays in the scripts folder.
            if (IsInsideFolder(checkedFolder, filePath) && File.Exists(filePath))
            {
                var fileCode = File.ReadAllText(filePath);
                var numbered = NumberLines(fileCode);
                return CommandResult.Ok("Python code retrieved successfully.", new Dictionary<string, object>
                {
                    ["script_name"] = scriptName,
                    ["code"] = numbered
                });
            }
            else
            {
                // The message includes the resolved path and every known dictionary key.
                return CommandResult.Error($"Python script '{scriptName}' not found at path '{filePath}'.", new Dictionary<string, object>
                {
                    ["available_scripts"] = string.Join(", ", ctx.PythonScripts.Keys)
                });
            }
        }

        // 3) Lookup in dictionary with the name as given
        if (scriptName != null && ctx.PythonScripts.TryGetValue(scriptName, out string scriptCode))
        {
            var numbered = NumberLines(scriptCode);
            return CommandResult.Ok("Python code retrieved successfully.", new Dictionary<string, object>
            {
                ["script_name"] = scriptName,
                ["code"] = numbered
            });
        }

        // A null name lands here and appears as empty quotes in the message.
        return CommandResult.Error($"Python script '{scriptName}' not found.", new Dictionary<string, object>
        {
            ["available_scripts"] = string.Join(", ", ctx.PythonScripts.Keys)
        });
    }

    /// <summary>
    /// Both paths are made absolute before comparing, so ".." segments are resolved; an empty base
    /// means the current directory, and any exception from path resolution counts as outside.
    /// </summary>
    private static bool IsInsideFolder(string baseFolder, string path)
    {
        try
        {
            string root = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder);
            // The trailing separator stops a sibling such as "Scripts2\x.py" from matching the
            // base "Scripts".
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
                root += Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(path);
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Adds explicit line numbers in "Line N: text" format so the AI always
    /// knows exact positions for use with replace_lines.
    /// </summary>
    private static string NumberLines(string code)
    {
        var lines = code.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
        var sb = new StringBuilder();
        for (int i = 0; i < lines.Length; i++)
        {
            sb.AppendLine($"Line {i + 1}: {lines[i]}");
        }
        return sb.ToString().TrimEnd();
    }
}
