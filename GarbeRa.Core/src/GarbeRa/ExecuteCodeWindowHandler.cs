/*
 * Runs the Python code held in an editor window and reports the outcome both to that window and to
 * the command caller. Handle reads window_id and from_llm from the parameters and fetches the
 * window's code from WebViewBridge. Runs flagged from_llm first ask the user through a Revit
 * TaskDialog unless EditorSettings says to skip it. Accepted code goes to PythonRunner with the
 * active documents, and its message and result dictionary are tagged with the window, shown in the
 * editor and returned. Any exception is shown in the window and returned as an error.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.UI;

namespace GarbeRa
{
    /// <summary>
    /// Handles the execute_code_window command.
    /// Executes Python code from the code editor window.
    /// Requires user confirmation for AI-requested runs unless skip preference is set.
    /// </summary>
    public class ExecuteCodeWindowHandler : ICommandHandler
    {
        public CommandResult Handle(CommandContext ctx)
        {
            string windowId = ctx.Parameters?.window_id?.ToString();
            // Only an explicit from_llm value of true marks the run as AI-requested; a missing
            // value means a user-initiated run.
            bool fromLlm = ctx.Parameters?.from_llm != null && (bool)ctx.Parameters.from_llm;

            if (string.IsNullOrEmpty(windowId))
            {
                return CommandResult.Error("window_id is required.",
                    new Dictionary<string, object> { { "error", "Missing window_id parameter" } });
            }

            try
            {
                // Null code becomes an empty string, so lineCount is at least 1; "a\nb\n" splits
                // into 3 parts and counts as 3 lines.
                string code = WebViewBridge.GetEditorState(windowId).Code ?? "";
                int lineCount = code.Split('\n').Length;

                // Show confirmation dialog unless skip preference is set
                var dialogResult = TaskDialogResult.Yes;

                // When no dialog is shown, dialogResult stays Yes and the code runs without
                // asking.
                if (fromLlm && !EditorSettings.SkipExecutionConfirmation)
                {
                    var dialog = new TaskDialog("Execute Python Code")
                    {
                        MainInstruction = "Execute code?",
                        MainContent = $"Window: {windowId.Substring(0, 8)}\nLines: {lineCount}\n\nRequested by: AI Assistant",
                        CommonButtons = TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No,
                        DefaultButton = TaskDialogResult.No,
                        VerificationText = "Don't show this again",
                        FooterText = "You can reset this in C:\\GarbeRa\\editor_settings.json"
                    };

                    dialogResult = dialog.Show();

                    // The skip preference is saved whenever the checkbox is ticked, even if the
                    // user answered No.
                    if (dialog.WasVerificationChecked())
                    {
                        EditorSettings.SkipExecutionConfirmation = true;
                    }
                }

                // Any answer other than Yes cancels, and this is reported as a successful command
                // with cancelled set rather than as an error.
                if (dialogResult != TaskDialogResult.Yes)
                {
                    return CommandResult.Ok("Execution cancelled by user.", new Dictionary<string, object>
                    {
                        { "cancelled", true },
                        { "executed", false },
                        { "window_id", windowId }
                    });
                }

                // Execute the code
                PythonRunner.Init(CommandExecutor.AssemblyPaths.PythonHome);
                dynamic execResult = PythonRunner.Run(code, ctx.Parameters, ctx.UIDoc, ctx.Doc);

                // Mark the result as executed for this window
                dynamic editorResult = execResult.Item2;
                editorResult["executed"] = true;
                editorResult["window_id"] = windowId;

                // The success flag is true only when the runner's dictionary holds a "success"
                // entry equal to boolean true.
                WebViewBridge.ShowEditorExecutionResult(
                    windowId,
                    execResult.Item1,
                    editorResult,
                    editorResult.ContainsKey("success") && Equals(editorResult["success"], true)
                );

                var result = new CommandResult();
                result.ResultMessage = execResult.Item1;
                result.ResponseData = editorResult;

                return result;
            }
            catch (Exception ex)
            {
                // This catch also receives failures from the state lookup, the dialog and the
                // Python init and run, so the window still gets a result with executed set to
                // false.
                var editorResult = new Dictionary<string, object>
                {
                    { "error", ex.Message },
                    { "trace", ex.StackTrace },
                    { "executed", false }
                };

                WebViewBridge.ShowEditorExecutionResult(
                    windowId,
                    "Execution error: " + ex.Message,
                    editorResult,
                    false
                );

                return CommandResult.Error("Execution error: " + ex.Message, editorResult);
            }
        }
    }
}
