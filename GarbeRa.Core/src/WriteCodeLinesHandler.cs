/*
 * Inserts lines into an editor window's code by reading its current text from WebViewBridge,
 * editing it as a list of lines, and writing the joined result back. Entries apply in array order
 * against the already changed list, so later line numbers see earlier insertions. Existing lines
 * move down rather than being overwritten. The write comes after the loop, so any failing entry
 * leaves the editor unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using GarbeRa;

/// <summary>
/// CodeEditor.write_code_lines — insert lines at given positions in a CodeEditor window.
/// Params: { "window_id": "...", "lines": [ { "line_number": N, "code": "..." } ] }
/// </summary>
public class WriteCodeLinesHandler : ICommandHandler
{
    public CommandResult Handle(CommandContext ctx)
    {
        string windowId = ctx.Parameters?.window_id?.ToString();
        var linesArray = ctx.Parameters?.lines;

        if (string.IsNullOrEmpty(windowId) || linesArray == null)
        {
            return CommandResult.Error(
                "window_id and lines array are required.",
                new Dictionary<string, object> { { "error", "Missing required parameters" } });
        }

        try
        {
            var state = WebViewBridge.GetEditorState(windowId);
            var currentCode = state.Code ?? "";
            var lines = currentCode.Replace("\r\n", "\n").Split('\n').ToList();

            int linesWritten = 0;
            foreach (dynamic lineEntry in linesArray)
            {
                // With lines [a,b] and line_number 5, padding gives [a,b,"",""] and "x" lands
                // fifth; line_number 0 or less throws from Insert and hits the catch.
                int lineNum = Convert.ToInt32(lineEntry.line_number);
                string newCode = lineEntry.code?.ToString() ?? "";

                // Extend list if needed, so that line lineNum - 1 exists and the insert lands there
                while (lines.Count < lineNum - 1)
                    lines.Add("");

                // Insert at the target line (1-based)
                lines.Insert(lineNum - 1, newCode);
                linesWritten++;
            }

            var updated = string.Join("\n", lines);
            WebViewBridge.SetEditorCode(windowId, updated);

            return CommandResult.Ok(
                $"{linesWritten} lines written successfully.",
                new Dictionary<string, object>
                {
                    { "window_id", windowId },
                    { "lines_written", linesWritten }
                });
        }
        catch (Exception ex)
        {
            return CommandResult.Error(
                $"Error writing lines: {ex.Message}",
                new Dictionary<string, object> { { "error", ex.Message } });
        }
    }
}
