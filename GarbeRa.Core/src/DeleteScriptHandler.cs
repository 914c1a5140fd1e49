using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Autodesk.Revit.UI;
using GarbeRa;
using GarbeRa.Services;

/// <summary>
/// Handler to delete a custom Revit script.
/// </summary>
public class DeleteScriptHandler : ICommandHandler
{
    public CommandResult Handle(CommandContext ctx)
    {
        // A missing or null parameter yields null rather than throwing, so it falls into the
        // required-name check below.
        string scriptName = ctx.Parameters?.script_name?.ToString();
        
        if (string.IsNullOrWhiteSpace(scriptName))
        {
            return CommandResult.Error("Script name is required.", new Dictionary<string, object>
            {
                { "error", "Missing script_name parameter" }
            });
        }
        
        try
        {
            var wsId = GarbeRa.Services.WorkspaceManager.ActiveWorkspaceId;
            // Task.Run moves the async call off the calling thread before blocking on Result; any
            // failure surfaces as an AggregateException caught by the outer handler.
            var role = Task.Run(() => GarbeRa.Services.WorkspaceManager.GetCurrentUserRoleAsync(wsId)).Result;

            // Guests cannot delete scripts
            if (role == "guest")
            {
                return CommandResult.Error("Permission denied: guests cannot delete scripts.", new Dictionary<string, object>
                {
                    { "error", "permission_denied" }
                });
            }

            // Editors can only delete scripts they created (or files without Firestore metadata)
            string scriptBaseName = scriptName.Substring(scriptName.LastIndexOfAny(new[] { '/', '\\' }) + 1);

            // Roles other than guest and editor skip the creator check and may delete any script.
            if (role == "editor")
            {
                var creator = Task.Run(() =>
                    GarbeRa.Services.WorkspaceSyncService.GetScriptCreatorAsync(wsId, scriptBaseName)).Result;

                // A null creator (no cloud metadata) or the "workspace" creator is treated as
                // deletable by any editor.
                if (creator != null && creator != GarbeRa.SharedState.CurrentUserUid && creator != "workspace")
                {
                    return CommandResult.Error("Permission denied: editors can only delete their own scripts.", new Dictionary<string, object>
                    {
                        { "error", "permission_denied" }
                    });
                }
            }

            // Show confirmation dialog
            var confirmDialog = new TaskDialog("Confirm Delete")
            {
                MainInstruction = "Delete Script",
                MainContent = $"Are you sure you want to delete '{scriptBaseName}'?",
                CommonButtons = TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No,
                DefaultButton = TaskDialogResult.No
            };

            if (confirmDialog.Show() != TaskDialogResult.Yes)
            {
                return CommandResult.Ok($"Delete cancelled for '{scriptBaseName}'.", new Dictionary<string, object>
                {
                    { "cancelled", true }
                });
            }

            // Only the part after the last '/' or '\' is used, so the file is always looked up directly
            // in the scripts folder with a .py extension.
            string scriptPath = Path.Combine(PluginPaths.PythonScripts, scriptBaseName + ".py");

            // A missing local file is not an error; the cloud copy is still removed and success is
            // reported.
            if (File.Exists(scriptPath))
                File.Delete(scriptPath);

            // Remove from Firestore
            try { Task.Run(() => GarbeRa.Services.WorkspaceSyncService.DeleteScriptFromCloudAsync(wsId, scriptBaseName)).Wait(); }
            catch (Exception ex) { DebugLogger.Info("[DeleteScriptHandler] Firestore delete error: " + ex.Message); }

            // Refresh the panel if it's open
            ScriptManagerPane.RefreshIfOpen();

            // Success is reported even when the cloud delete failed, since that error is only
            // logged above.
            return CommandResult.Ok($"Script '{scriptBaseName}' deleted successfully.", new Dictionary<string, object>
            {
                { "script_name", scriptBaseName },
                { "deleted", true }
            });
        }
        catch (Exception ex)
        {
            return CommandResult.Error($"Error deleting script: {ex.Message}", new Dictionary<string, object>
            {
                { "error", ex.Message }
            });
        }
    }
}
