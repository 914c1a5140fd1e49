/*
 * Lists loaded scripts with name and character count, either all of them or those whose key starts
 * with a given folder plus "/". Any exception becomes an error result carrying its message.
 */
using System;
using System.Collections.Generic;
using System.Linq;

public class ListPythonScriptsHandler : ICommandHandler
{
    public CommandResult Handle(CommandContext ctx)
    {
        // A missing or null folder parameter becomes empty and selects the list-all branch.
        string folder = ctx.Parameters?.folder?.ToString() ?? "";

        try
        {
            var scriptList = new Dictionary<string, object>();

            if (string.IsNullOrEmpty(folder))
            {
                // List all scripts
                foreach (var item in ctx.PythonScripts)
                {
                    string folderPath = "Root";
                    if (item.Key.Contains("/"))
                    {
                        // Only the first segment is kept, trailing slash included: "Team1/Sub/X"
                        // gives "Team1/".
                        folderPath = item.Key.Substring(0, item.Key.IndexOf("/") + 1);
                    }

                    scriptList[item.Key] = new Dictionary<string, object>
                    {
                        ["name"] = item.Key,
                        ["path"] = folderPath,
                        ["size"] = item.Value.Length
                    };
                }
            }
            else
            {
                // List scripts in specific folder
                string prefix = folder + "/";
                // Nested keys match too, so folder "Team1" returns "Sub/X" for "Team1/Sub/X".
                foreach (var item in ctx.PythonScripts.Where(s => s.Key.StartsWith(prefix)))
                {
                    string scriptName = item.Key.Substring(prefix.Length);
                    scriptList[scriptName] = new Dictionary<string, object>
                    {
                        ["name"] = scriptName,
                        ["full_name"] = item.Key,
                        ["size"] = item.Value.Length
                    };
                }
            }

            // The folder field reads "All" when no folder was given.
            return CommandResult.Ok($"Found {scriptList.Count} Python scripts.", new Dictionary<string, object>
            {
                ["scripts"] = scriptList,
                ["total_count"] = scriptList.Count,
                ["folder"] = string.IsNullOrEmpty(folder) ? "All" : folder
            });
        }
        catch (Exception ex)
        {
            return CommandResult.Error($"Error listing Python scripts: {ex.Message}", new Dictionary<string, object>
            {
                ["error"] = ex.Message
            });
        }
    }
}
