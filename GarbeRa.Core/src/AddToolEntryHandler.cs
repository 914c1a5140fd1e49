/*
 * Takes a tool name, description and input schema from the command parameters, asks the user to
 * confirm in a Revit task dialog, then splices a new JSON object into the array in a fixed
 * tools.js file just before its last "];". A backup copy is made before the first confirmed write
 * and is never overwritten afterwards. Missing parameters, a missing file, a missing closing
 * bracket and exceptions inside the try block come back as error results. Declining the dialog
 * returns a success result marked as cancelled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.Revit.UI;
using Newtonsoft.Json;

/// <summary>
/// Handler to add a new tool entry to the tools.js file.
/// </summary>
public class AddToolEntryHandler : ICommandHandler
{
    public CommandResult Handle(CommandContext ctx)
    {
        // A missing parameter yields null here rather than throwing, so it is caught by the
        // required-parameter check below.
        string toolName = ctx.Parameters?.name?.ToString();
        string description = ctx.Parameters?.description?.ToString();
        // The schema is kept as the raw parameter object and later serialized as it is, so its
        // structure is never validated.
        var inputSchema = ctx.Parameters?.inputSchema;
        
        if (string.IsNullOrWhiteSpace(toolName) || string.IsNullOrWhiteSpace(description) || inputSchema == null)
        {
            return CommandResult.Error("Tool name, description and inputSchema are required.", new Dictionary<string, object>
            {
                { "error", "Missing required parameters: name, description, inputSchema" }
            });
        }

        try
        {
            string toolsJsPath = @"C:\GarbeRa\tools.js";
            string backupPath = @"C:\GarbeRa\tools.bck";
            
            if (!File.Exists(toolsJsPath))
            {
                return CommandResult.Error("tools.js file not found.", new Dictionary<string, object>
                {
                    { "error", "File not found" }
                });
            }

            // Show confirmation dialog
            var dialog = new TaskDialog("Confirm tools.js modification")
            {
                MainInstruction = "⚠️ Modify system configuration",
                MainContent = $"Do you want to add the new tool '{toolName}' to the tools.js file?\n\nDescription: {description}\n\nThis action will modify the MCP system configuration.",
                ExpandedContent = $"File path: {toolsJsPath}\nTool name: {toolName}\nAn automatic backup will be created if it doesn't exist.",
                FooterText = "⚠️ This action requires administrator permissions and may affect system operation.",
                CommonButtons = TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No,
                DefaultButton = TaskDialogResult.No,
                AllowCancellation = true
            };
            
            TaskDialogResult result = dialog.Show();
            
            // Closing or cancelling the dialog is treated the same as No, since anything other
            // than Yes returns before the file is touched.
            if (result != TaskDialogResult.Yes)
            {
                return CommandResult.Ok($"Operation cancelled. Tool '{toolName}' was not added to tools.js", new Dictionary<string, object>
                {
                    { "cancelled", true },
                    { "tool_name", toolName },
                    { "reason", "User cancelled the operation" }
                });
            }

            // Create backup if it doesn't exist
            if (!File.Exists(backupPath))
            {
                // The copy is made only when no backup exists, so later runs never replace it and
                // it keeps the content from before the first confirmed change.
                File.Copy(toolsJsPath, backupPath);
            }
            
            // Read current content
            string content = File.ReadAllText(toolsJsPath, System.Text.Encoding.UTF8);
            
            // Find the position before the closing ];
            int closeBracketPos = content.LastIndexOf("];");
            // The entry is inserted before the last "];" in the file, so if the file holds several
            // arrays closed that way, only the last one is extended.
            if (closeBracketPos == -1)
            {
                return CommandResult.Error("Invalid tools.js format - closing bracket not found.", new Dictionary<string, object>
                {
                    { "error", "Invalid format" }
                });
            }

            // Create new tool object with proper formatting using JsonConvert
            var toolEntry = new Dictionary<string, object>();
            toolEntry.Add("name", toolName);
            toolEntry.Add("description", description);
            toolEntry["inputSchema"] = inputSchema;
            
            string jsonString = JsonConvert.SerializeObject(toolEntry, Formatting.Indented);
            
            // Add proper indentation for array context
            string[] lines = jsonString.Split('\n');
            // Prefixing every line with two spaces shifts the whole object one level inward; for
            // example "{" becomes "  {" and a property line indented by two spaces ends up
            // indented by four.
            for (int i = 0; i < lines.Length; i++)
            {
                lines[i] = "  " + lines[i];
            }
            string newToolJson = string.Join("\n", lines);

            // Insert before closing bracket with proper comma placement
            string beforeBracket = content.Substring(0, closeBracketPos).TrimEnd();
            // This part starts at "];", so the closing bracket and everything after it are kept
            // unchanged.
            string afterBracket = content.Substring(closeBracketPos);
            
            // Add comma if the array is not empty (doesn't end with just '[')
            string comma = beforeBracket.TrimEnd().EndsWith("[") ? "" : ",";
            // If the trimmed text before the bracket ends with "[", the array was empty and no
            // comma is added; otherwise "... }" becomes "... },", followed by the new object and
            // then "];".
            string newContent = beforeBracket + comma + "\n" + newToolJson + "\n" + afterBracket;
            
            // Write back to file
            File.WriteAllText(toolsJsPath, newContent, System.Text.Encoding.UTF8);
            
            // backup_created reports whether a backup file exists now, not whether this call
            // created it.
            return CommandResult.Ok($"Tool '{toolName}' added successfully to tools.js (confirmed by user)", new Dictionary<string, object>
            {
                { "tool_name", toolName },
                { "file_path", toolsJsPath },
                { "backup_created", File.Exists(backupPath) },
                { "confirmed", true },
                { "user_approved", true }
            });
        }
        catch (Exception ex)
        {
            // Exceptions from file access, the dialog or serialization are returned with their
            // message instead of being rethrown.
            return CommandResult.Error($"Error adding tool entry: {ex.Message}", new Dictionary<string, object>
            {
                { "error", ex.Message }
            });
        }
    }
}
