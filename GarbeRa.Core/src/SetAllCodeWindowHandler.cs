/*
 * Replaces the whole content of the editor window named by window_id with the given code through
 * WebViewBridge, then reports how many lines the new text has. A missing window id or a null code
 * returns an error before the bridge is called; an empty code string is accepted. Any exception
 * from the bridge becomes an error result carrying its message.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using GarbeRa;

/// <summary>
/// CodeEditor.set_all_code — replace all code content in a CodeEditor window.
/// Params: { "window_id": "...", "code": "..." }
/// </summary>
public class SetAllCodeWindowHandler : ICommandHandler
{
    public CommandResult Handle(CommandContext ctx)
    {
        string windowId = ctx.Parameters?.window_id?.ToString();
        string code = ctx.Parameters?.code?.ToString();

        if (string.IsNullOrEmpty(windowId) || code == null)
        {
            return CommandResult.Error(
                "window_id and code are required.",
                new Dictionary<string, object> { { "error", "Missing required parameters" } });
        }

        try
        {
            WebViewBridge.SetEditorCode(windowId, code);

            // Counts '\n' separators plus one, so "a\nb\n" gives 3 and "" gives 1.
            int lineCount = code.Split('\n').Length;
            return CommandResult.Ok(
                $"All code replaced successfully ({lineCount} lines).",
                new Dictionary<string, object>
                {
                    { "window_id", windowId },
                    { "line_count", lineCount },
                    { "replaced", true }
                });
        }
        catch (Exception ex)
        {
            return CommandResult.Error(
                $"Error setting code: {ex.Message}",
                new Dictionary<string, object> { { "error", ex.Message } });
        }
    }
}
