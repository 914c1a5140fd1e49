/*
 * Applies a list of text replacements to one editor window's code. It reads the code once through
 * WebViewBridge, applies each replacement in turn to a working copy, and writes the copy back only
 * if something changed. It returns a result for each replacement and a success count.
 */
using GarbeRa;
using System;
using System.Collections.Generic;
using System.Linq;

public class ReplaceCodeContentHandler : ICommandHandler
{
    public CommandResult Handle(CommandContext ctx)
    {
        string windowId = ctx.Parameters?.window_id?.ToString();
        dynamic replacements = ctx.Parameters?.replacements;
        
        // An empty window_id or missing replacements ends the command before the editor is read.
        if (string.IsNullOrEmpty(windowId) || replacements == null)
        {
            return CommandResult.Error("window_id and replacements array are required.", new Dictionary<string, object> { { "error", "Missing required parameters" } });
        }

        try
        {
            var replacementResults = new List<Dictionary<string, object>>();
            // Missing editor code is treated as empty text, so no match can succeed.
            string currentCode = WebViewBridge.GetEditorState(windowId).Code ?? "";
            bool codeModified = false;

            // Replacements run in order on the evolving text, so a later old_content must match
            // text as earlier replacements left it.
            foreach (dynamic repl in replacements)
            {
                string oldContent = repl.old_content?.ToString() ?? "";
                string newContent = repl.new_content?.ToString() ?? "";

                // Validate minimum length for old_content to prevent unintended substitutions
                if (oldContent.Length < 20)
                {
                    // This entry has no old_content preview, and it counts as a failure in the
                    // final tally.
                    replacementResults.Add(new Dictionary<string, object> {
                        { "warning", "Text is not specific enough to prevent unintended substitutions. Minimum 20 characters required." },
                        { "old_content_length", oldContent.Length },
                        { "success", false }
                    });
                    continue;
                }

                List<int> linesModified = new List<int>();
                int index = currentCode.IndexOf(oldContent, StringComparison.Ordinal);
                
                if (index >= 0)
                {
                    // Line number of the first match
                    int lineNum = currentCode.Substring(0, index).Split('\n').Length;
                    linesModified.Add(lineNum);
                    
                    // Replace changes every occurrence, but only the first occurrence's line is
                    // recorded.
                    currentCode = currentCode.Replace(oldContent, newContent);
                    codeModified = true;
                }

                // The preview keeps at most 50 characters and always gets "...", even when nothing
                // was cut.
                replacementResults.Add(new Dictionary<string, object> {
                    { "old_content", oldContent.Substring(0, Math.Min(50, oldContent.Length)) + "..." },
                    { "lines_affected", linesModified },
                    { "success", linesModified.Count > 0 }
                });
            }

            if (codeModified)
            {
                // The code is written back once, after all replacements.
                WebViewBridge.SetEditorCode(windowId, currentCode);
            }

            var successCount = replacementResults.Count(r => (bool)r["success"]);

            return CommandResult.Ok($"{successCount}/{replacementResults.Count} replacement(s) successful.", new Dictionary<string, object>
            {
                { "window_id", windowId },
                { "replacements", replacementResults }
            });
        }
        catch (Exception ex)
        {
            // An exception before SetEditorCode leaves the editor unchanged.
            return CommandResult.Error("Error replacing code content: " + ex.Message, new Dictionary<string, object> { { "error", ex.Message } });
        }
    }
}
