/*
 * Opens a new editor window in the web view, either blank or preloaded with a script's text. A
 * file_path ending in .py is read directly. Any other path is treated as a workspace script: a
 * leading segment names the workspace, which is checked for access, then the script is looked up
 * in the sync service's cache, falling back to a local .py file. The result gives the new window's
 * ids and title.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GarbeRa.Models;
using GarbeRa.Services;
using GarbeRa;

public class OpenCodeWindowHandler : ICommandHandler
{
    public CommandResult Handle(CommandContext ctx)
    {
        // Missing parameters become an empty code string, so the window opens blank when no
        // file_path is given.
        string initialCode = ctx.Parameters?.initial_code?.ToString() ?? "";
        string filePath = ctx.Parameters?.file_path?.ToString() ?? "";
        string title = ctx.Parameters?.title?.ToString();
        string resolvedScriptId = null;

        if (!string.IsNullOrEmpty(filePath))
        {
            string scriptLabel = filePath;
            string resolvedPath = filePath;
            string resolvedName = null;
            // Paths not ending in .py are workspace script references rather than local file
            // paths.
            if (!filePath.EndsWith(".py"))
            {
                string workspaceId = WorkspaceManager.ActiveWorkspaceId;
                string remotePath = filePath.Replace("\\", "/");
                // slash > 0 requires a non-empty leading segment, so 'teamA/tools/clean' gives
                // workspace 'teamA' and remote path 'tools/clean', while 'clean' or '/clean' keep
                // the active workspace and the whole path.
                int slash = remotePath.IndexOf('/');
                if (slash > 0)
                {
                    workspaceId = remotePath.Substring(0, slash);
                    remotePath = remotePath.Substring(slash + 1);
                    bool isPersonal =
                        string.Equals(workspaceId, "Human", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(workspaceId, "flow", StringComparison.OrdinalIgnoreCase);
                    // Human and flow skip both the active-workspace match and the accessibility
                    // check below.
                    if (!isPersonal &&
                        !string.Equals(workspaceId, WorkspaceManager.ActiveWorkspaceId, StringComparison.Ordinal))
                    {
                        return CommandResult.Error(
                            "Select the script's workspace before opening it.",
                            new Dictionary<string, object> { { "error", "workspace_not_selected" } });
                    }

                    try
                    {
                        if (!isPersonal)
                        {
                            var accessible = WorkspaceMcpCatalog.LoadAccessibleWorkspaces();
                            bool canOpen = accessible.Any(
                                w => w.WorkspaceId == workspaceId);
                            if (!canOpen)
                            {
                                return CommandResult.Error(
                                    "The script's workspace is no longer accessible.",
                                    new Dictionary<string, object> { { "error", "workspace_not_accessible" } });
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure while loading the accessible workspaces stops the open and
                        // returns the exception message.
                        return CommandResult.Error(
                            "Could not verify workspace access: " + ex.Message,
                            new Dictionary<string, object> { { "error", "workspace_access_check_failed" } });
                    }
                }
                if (!WorkspaceSyncService.TryResolveCachedScript(
                    workspaceId,
                    null,
                    remotePath,
                    out resolvedScriptId,
                    out resolvedName,
                    out resolvedPath))
                {
                    // If the cache has no match, the original filePath is used, not the
                    // workspace-stripped one: 'tools/clean' becomes tools\clean.py under the
                    // Python scripts folder.
                    resolvedPath = Path.Combine(
                        CommandExecutor.AssemblyPaths.PythonScripts,
                        filePath.Replace("/", "\\") + ".py");
                }
            }

            if (!File.Exists(resolvedPath))
                return CommandResult.Error($"File not found: {resolvedPath}", new Dictionary<string, object>
                {
                    { "error", "File not found" },
                    { "path", resolvedPath }
                });

            initialCode = File.ReadAllText(resolvedPath, System.Text.Encoding.UTF8);
            // An explicit title wins; otherwise the cached script name is used, and if there is
            // none, the requested path's file name without its extension.
            if (string.IsNullOrWhiteSpace(title))
                title = resolvedName ?? Path.GetFileNameWithoutExtension(scriptLabel);
        }

        string displayTitle = title ?? "Untitled Script";
        // short_id below takes the first eight characters, which is the GUID string's first group
        // before its first hyphen.
        string windowId = Guid.NewGuid().ToString();

        WebViewBridge.OpenEditorInWeb(windowId, displayTitle, initialCode, resolvedScriptId, null, null);

        var data = new Dictionary<string, object>
        {
            { "window_id", windowId },
            { "short_id", windowId.Substring(0, 8) },
            { "title", displayTitle }
        };
        // script_id appears only when a path was given, as an empty string when nothing resolved
        // from the cache.
        if (!string.IsNullOrEmpty(filePath))
            data["script_id"] = (resolvedScriptId != null) ? resolvedScriptId : "";
        data["loaded_from_file"] = !string.IsNullOrEmpty(filePath);

        return CommandResult.Ok("Code window opened successfully.", data);
    }
}
