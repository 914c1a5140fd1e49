/*
 * Closes the code editor window named by window_id through WebViewBridge.CloseEditor, optionally
 * discarding unsaved changes, and returns the outcome as a CommandResult with a data dictionary. A
 * missing window_id and any exception from the bridge both produce an Error result with closed set
 * to false.
 */
using System;
using System.Collections.Generic;
using GarbeRa;

public class CloseCodeWindowHandler : ICommandHandler
{
    public CommandResult Handle(CommandContext ctx)
    {
        dynamic parameters = ctx.Parameters;
        string windowId = parameters?.window_id?.ToString();
        // Unsaved changes are kept unless discard_unsaved parses as true.
        bool discardUnsaved = false;
        string discardUnsavedText = parameters?.discard_unsaved?.ToString();

        if (string.IsNullOrWhiteSpace(windowId))
        {
            return CommandResult.Error("window_id is required.", new Dictionary<string, object>
            {
                { "error", "missing_window_id" },
                { "closed", false }
            });
        }

        if (!string.IsNullOrWhiteSpace(discardUnsavedText))
        {
            // TryParse accepts "true" or "false" in any letter case and sets the flag to false on
            // other text such as "yes", so unparseable input keeps unsaved changes.
            bool.TryParse(discardUnsavedText, out discardUnsaved);
        }

        try
        {
            // The bridge reports whether unsaved code was actually thrown away, which is returned
            // as discarded_unsaved.
            bool discardedUnsavedCode = WebViewBridge.CloseEditor(windowId, discardUnsaved);

            return CommandResult.Ok(
                "Code editor closed successfully.",
                new Dictionary<string, object>
                {
                    { "window_id", windowId },
                    { "closed", true },
                    { "discarded_unsaved", discardedUnsavedCode }
                });
        }
        catch (Exception ex)
        {
            // The exception message appears both in the message text and in the error field.
            return CommandResult.Error(
                "Could not close code editor: " + ex.Message,
                new Dictionary<string, object>
                {
                    { "window_id", windowId },
                    { "closed", false },
                    { "error", ex.Message }
                });
        }
    }
}
