/*
 * Returns the code of one editor window, fetched through WebViewBridge.GetEditorState, as "Line N:
 * text" rows over an optional 1-based inclusive range. Any exception, including a failed
 * Convert.ToInt32 on a range bound, becomes an error result carrying the message and window id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GarbeRa; // For WebViewBridge

namespace GarbeRa
{
    /// <summary>
    /// Handles the read_code_window command
    /// </summary>
    public class ReadCodeWindowHandler : ICommandHandler
    {
        public CommandResult Handle(CommandContext ctx)
        {
            string windowId = ctx.Parameters?.window_id?.ToString();

            try
            {
                int? startLine = ctx.Parameters?.start_line != null ? (int?)Convert.ToInt32(ctx.Parameters.start_line) : null;
                int? endLine = ctx.Parameters?.end_line != null ? (int?)Convert.ToInt32(ctx.Parameters.end_line) : null;
                // Get current editor state
                var editorState = WebViewBridge.GetEditorState(windowId);
                // Normalizing CRLF first keeps a trailing \r off each line; null code yields one
                // empty line, so the array is never empty.
                var codeLines = (editorState.Code ?? "").Replace("\r\n", "\n").Split('\n');

                // Adjust line range
                var startIdx = Math.Max(0, startLine.GetValueOrDefault(1) - 1);
                // An end before the start collapses to the start line: start_line 5 and end_line 3
                // give indexes 4 and 4, one line.
                var endIdx = Math.Max(startIdx, (endLine ?? codeLines.Length) - 1);
                startIdx = Math.Min(startIdx, Math.Max(codeLines.Length - 1, 0));
                endIdx = Math.Min(endIdx, Math.Max(codeLines.Length - 1, 0));

                var sb = new System.Text.StringBuilder();
                var lines = codeLines.Skip(startIdx).Take(endIdx - startIdx + 1).ToArray();
                
                for (int i = 0; i < lines.Length; i++)
                {
                    sb.AppendLine($"Line {startIdx + i + 1}: {lines[i]}");
                }

                var resultCode = sb.ToString().TrimEnd();

                var message = "Code read successfully.";
                var data = new Dictionary<string, object>
                {
                    ["window_id"] = windowId,
                    ["code"] = resultCode,
                    ["line_count"] = resultCode.Split('\n').Length
                };

                return CommandResult.Ok(message, data);
            }
            catch (Exception ex)
            {
                return CommandResult.Error($"Error reading code window: {ex.Message}", 
                    new Dictionary<string, object> 
                    { 
                        ["error"] = ex.Message,
                        ["window_id"] = windowId
                    });
            }
        }
    }
}
