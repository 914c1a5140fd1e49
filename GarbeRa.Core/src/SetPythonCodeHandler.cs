using GarbeRa.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

public class SetPythonCodeHandler : ICommandHandler
{
    public CommandResult Handle(CommandContext ctx)
    {
        string scriptName = ctx.Parameters?.script_name?.ToString();
        string code = ctx.Parameters?.code?.ToString();

        // Empty code is allowed; only a null code is rejected.
        if (string.IsNullOrWhiteSpace(scriptName) || code == null)
        {
            return CommandResult.Error("Script name and code are required.", new Dictionary<string, object>
            {
                ["error"] = "Missing required parameters: script_name and code"
            });
        }

        // The MCP contract is that edits made through Claude Code are applied
        // immediately to the active authenticated workspace. Do not depend on
        // whether the web UI later runs Write or Save, and never touch local
        // PersonalScripts when no valid workspace is active.
        try
        {
            // "Tools/My.py" is saved as "My"; folder parts are dropped.
            string normalizedScriptName = NormalizeScriptName(scriptName);
            if (string.IsNullOrWhiteSpace(normalizedScriptName))
            {
                return CommandResult.Error("Script name is invalid.", new Dictionary<string, object>
                {
                    ["error"] = "invalid_script_name",
                    ["saved"] = false
                });
            }

            string wsId = GarbeRa.Services.WorkspaceManager.ActiveWorkspaceId;
            // "personal_unknown" counts as no workspace, so nothing is written.
            if (string.IsNullOrWhiteSpace(wsId) || wsId == "personal_unknown")
            {
                return CommandResult.Error("Cannot save script: no active authenticated workspace.", new Dictionary<string, object>
                {
                    ["error"] = "missing_active_workspace",
                    ["saved"] = false
                });
            }

            // Check role before writing. Guests may no longer create scripts through
            // the MCP path, even if an old account/workspace id still exists locally.
            string role = Task.Run(() => GarbeRa.Services.WorkspaceManager.GetCurrentUserRoleAsync(wsId)).Result;
            // Only "guest" is blocked; any other role, including null, goes on.
            if (role == "guest")
            {
                return CommandResult.Error("Permission denied: guests cannot create or edit scripts.", new Dictionary<string, object>
                {
                    ["error"] = "permission_denied"
                });
            }

            // Editors may only overwrite their own scripts. Admin and owner can overwrite
            // any existing script in the workspace.
            if (role == "editor")
            {
                string creatorUid = Task.Run(() => GarbeRa.Services.WorkspaceSyncService.GetScriptCreatorAsync(wsId, normalizedScriptName)).Result;
                // A null creator, taken as a new script, and creator "workspace" both let an
                // editor write.
                if (creatorUid != null
                    && creatorUid != GarbeRa.SharedState.CurrentUserUid
                    && creatorUid != "workspace")
                {
                    return CommandResult.Error("Permission denied: editors can only edit their own scripts.", new Dictionary<string, object>
                    {
                        ["error"] = "permission_denied"
                    });
                }
            }

            // Checked before the upload so the message can say created or overwritten.
            bool scriptExisted = GarbeRa.Services.WorkspaceSyncService.TryResolveCachedScript(
                wsId, null, normalizedScriptName, out _, out _, out _);

            // Upload to Firestore first. The cached PY file is always keyed by
            // scriptId; the name is display metadata only.
            string resultScriptId;
            try
            {
                // The Firestore upload comes first; the local cache is checked only after it
                // succeeds.
                resultScriptId = Task.Run(() => GarbeRa.Services.WorkspaceSyncService.UploadScriptAsync(wsId, normalizedScriptName, code, GarbeRa.SharedState.CurrentUserUid)).Result;
            }
            catch (Exception syncEx)
            {
                GarbeRa.DebugLogger.Error($"[SetPythonCodeHandler] Firestore upload error: {syncEx.Message}");
                return CommandResult.Error(
                    $"Could not save Python script '{normalizedScriptName}' to the active workspace: {syncEx.Message}",
                    new Dictionary<string, object>
                    {
                        ["error"] = "workspace_sync_failed",
                        ["details"] = syncEx.Message,
                        ["script_name"] = normalizedScriptName,
                        ["workspace_id"] = wsId,
                        ["saved"] = false,
                        ["cloud_saved"] = false
                    });
            }

            // After Firestore succeeds, resolve the local workspace cache file and refresh
            // open script panes so the new script shows without a manual refresh.
            if (!GarbeRa.Services.WorkspaceSyncService.TryResolveCachedScript(
                    wsId, resultScriptId, normalizedScriptName, out _, out string _, out string savedFilePath))
            {
                // The cloud copy is already saved, so "saved" is true even though this is an
                // error.
                return CommandResult.Error(
                    $"Script '{normalizedScriptName}' was saved to the workspace, but its ID-backed local cache file is missing.",
                    new Dictionary<string, object>
                    {
                        ["error"] = "local_cache_write_failed",
                        ["script_name"] = normalizedScriptName,
                        ["script_id"] = resultScriptId,
                        ["workspace_id"] = wsId,
                        ["saved"] = true,
                        ["cloud_saved"] = true,
                        ["local_saved"] = false
                    });
            }
            // Panes refresh only after both the cloud and the local copy are confirmed.
            GarbeRa.ScriptManagerPane.RefreshIfOpen();
            GarbeRa.WebViewScriptManagerPane.RefreshIfOpen();
            string message = scriptExisted
                ? $"Python script '{normalizedScriptName}' overwritten successfully."
                : $"Python script '{normalizedScriptName}' saved successfully.";
            return CommandResult.Ok(message, new Dictionary<string, object>
            {
                ["script_name"] = normalizedScriptName,
                ["script_id"] = resultScriptId,
                ["workspace_id"] = wsId,
                ["file_path"] = savedFilePath,
                // This response is now success-only, but keep stable machine-readable
                // fields so Claude can continue to distinguish cloud/local/create/overwrite.
                ["saved"] = true,
                ["cloud_saved"] = true,
                ["local_saved"] = true,
                ["created"] = !scriptExisted,
                ["overwritten"] = scriptExisted,
                ["confirmation_source"] = "claude_user_request"
            });
        }
        catch (Exception ex)
        {
            // Reports the raw name because normalizing may itself have thrown.
            return CommandResult.Error($"Error saving Python script '{scriptName}': {ex.Message}", new Dictionary<string, object>
            {
                ["error"] = ex.Message
            });
        }
    }

    /// <summary>
    /// Returns null for names that cannot be a single file name.
    /// </summary>
    private static string NormalizeScriptName(string scriptName)
    {
        string normalized = scriptName.Trim().Replace("/", "\\");

        // Accept a model-provided ".py" or folder path, but always store the
        // script by its file-name identity. Empty or obviously invalid names
        // fail before any Firestore write is attempted.
        normalized = Path.GetFileName(normalized);
        if (normalized.EndsWith(".py", StringComparison.OrdinalIgnoreCase))
        {
            // "Run.py" becomes "Run"; the check ignores case, so ".PY" is removed as well.
            normalized = normalized.Substring(0, normalized.Length - 3);
        }

        if (string.IsNullOrWhiteSpace(normalized) ||
            normalized == "." ||
            normalized == ".." ||
            normalized.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            return null;
        }

        return normalized;
    }
}
