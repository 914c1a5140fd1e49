/*
 * Saves the code currently shown in an editor window as a named script. It reads the text from the
 * WebViewBridge editor state, hands the write to SetPythonCodeHandler with a new context, and adds
 * window_id to that handler's result. Only when the result holds saved as boolean true is the
 * bridge told that the editor is saved. A failure in that last step is logged and recorded in the
 * result but leaves the save reported as successful.
 */
using System;
using System.Collections.Generic;
using GarbeRa;

public class SaveCodeWindowHandler : ICommandHandler
{
public CommandResult Handle(CommandContext ctx)
{
    dynamic parameters = ctx.Parameters;
    string windowId = parameters?.window_id?.ToString();
    string scriptName = parameters?.script_name?.ToString();

    // Unlike IsNullOrWhiteSpace, this check lets whitespace-only values through.
    if (string.IsNullOrEmpty(windowId) || string.IsNullOrEmpty(scriptName))
    {
        return CommandResult.Error("window_id and script_name are required.", new Dictionary<string, object>
        {
            { "error", "Missing required parameters" }
        });
    }

    try
    {
        var state = WebViewBridge.GetEditorState(windowId);
        // An editor with null code is saved as an empty script.
        string code = state.Code ?? "";

        var setHandler = new SetPythonCodeHandler();
        // The context copies the app, UI document, document and script collection, and it passes
        // script_name and code as an anonymous object for the delegated handler to read.
        var setCtx = new CommandContext
        {
            App = ctx.App,
            UIDoc = ctx.UIDoc,
            Doc = ctx.Doc,
            PythonScripts = ctx.PythonScripts,
            Parameters = new { script_name = scriptName, code = code }
        };

        var result = setHandler.Handle(setCtx);
        result.ResponseData["window_id"] = windowId;

        // Saved counts only if the value is a boxed bool true; a missing key or the string "true"
        // leaves the editor unconfirmed.
        bool saved = result.ResponseData.TryGetValue("saved", out object savedValue)
            && savedValue is bool savedFlag && savedFlag;

        if (saved)
        {
            try
            {
                // script_id is optional and becomes null when the result lacks it.
                string scriptId = result.ResponseData.TryGetValue("script_id", out object scriptIdValue)
                    ? scriptIdValue?.ToString()
                    : null;

                // The exact text that was written is passed along, together with the script id.
                WebViewBridge.MarkEditorSaved(windowId, code, scriptId);
                result.ResponseData["editor_state_updated"] = true;
            }
            catch (Exception ex)
            {
                // The script is already stored, so this catch only flags the editor update and
                // keeps the successful result.
                DebugLogger.Warn($"[SaveCodeWindowHandler] Script saved, but editor confirmation failed: {ex.Message}");
                result.ResponseData["editor_state_updated"] = false;
                result.ResponseData["editor_state_error"] = ex.Message;
            }
        }

        return result;
    }
    catch (Exception ex)
    {
        // This catch covers failures in GetEditorState or in the delegated handler.
        return CommandResult.Error("Error saving code: " + ex.Message, new Dictionary<string, object>
        {
            { "error", ex.Message },
            { "saved", false }
        });
    }
}
}
