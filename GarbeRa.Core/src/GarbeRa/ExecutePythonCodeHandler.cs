/*
 * Runs a Python snippet from the command's 'code' parameter inside the Revit context and returns
 * its message and data as a command result. When a window_id parameter is given, every outcome is
 * also shown in that editor window through WebViewBridge, including missing code and exceptions.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace GarbeRa
{
    public class ExecutePythonCodeHandler : ICommandHandler
    {
        public CommandResult Handle(CommandContext ctx)
        {
            string code = ctx.Parameters?.code?.ToString();
            string windowId = ctx.Parameters?.window_id?.ToString();
            object successObj = null;
            
            // Empty or whitespace-only code is rejected before the Python runner is initialized.
            if (string.IsNullOrWhiteSpace(code))
            {
                if (!string.IsNullOrWhiteSpace(windowId))
                {
                    WebViewBridge.ShowEditorExecutionResult(windowId, "No Python code provided in 'code' parameter.", null, false);
                }
                return CommandResult.Error("No Python code provided in 'code' parameter.", null);
            }

            try
            {
                // Ensure PythonRunner is initialized
                PythonRunner.Init(CommandExecutor.AssemblyPaths.PythonHome);
                
                // Item1 is the message text and Item2 the data dictionary.
                var result = PythonRunner.Run(code, ctx.Parameters, ctx.UIDoc, ctx.Doc);
                
                // Success stays true unless the data holds a "success" entry equal to boolean
                // false; for example, {"success": false} gives false, while no entry or
                // {"success": "false"} gives true.
                bool isSuccess = !result.Item2.TryGetValue("success", out successObj) || !object.Equals(successObj, false);
                
                if (!string.IsNullOrWhiteSpace(windowId))
                {
                    WebViewBridge.ShowEditorExecutionResult(windowId, result.Item1, result.Item2, isSuccess);
                }
                
                // isSuccess only affects the editor display; the returned result is built the same
                // way either way.
                var commandResult = new CommandResult();
                commandResult.ResultMessage = result.Item1;
                commandResult.ResponseData = result.Item2;
                return commandResult;
            }
            catch (Exception ex)
            {
                if (!string.IsNullOrWhiteSpace(windowId))
                {
                    // The stack trace goes under "trace" in both the window display and the
                    // returned error.
                    WebViewBridge.ShowEditorExecutionResult(windowId, "Direct Python execution error: " + ex.Message, new Dictionary<string, object> { { "trace", ex.StackTrace } }, false);
                }
                return CommandResult.Error("Direct Python execution error: " + ex.Message, new Dictionary<string, object> { { "trace", ex.StackTrace } });
            }
        }
    }
}
