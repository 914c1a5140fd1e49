/*
 * Queues one command at a time, from a broker or the local UI, into a single static slot and runs
 * it when Revit raises the external event that calls Execute. TryQueueCommand fills the slot and
 * records the command's task_id. Execute reads action, task_id and parameters from the slot. It
 * then checks the target session and document, loads the Python scripts, and may replace a
 * workspace script's code with a WebView snapshot, a freshly synced copy or a cached file. It
 * dispatches to a registered handler or a Python script, posts a JSON result to Server.BaseUrl +
 * "/response" unless that is suppressed, and frees the slot through MarkCommandCompleted.
 * CancelQueuedCommand can empty the slot while a command runs, which is why HoldsTask is checked
 * before any response is posted.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using GarbeRa;

/// <summary>
/// All queue state is static, so every instance of this handler shares the one slot. Commands are
/// read only through dynamic member access (action, task_id, parameters) and JObject.FromObject, so
/// any object exposing those public members can be queued.
/// </summary>
public class CommandExecutor : IExternalEventHandler
{
    /// <summary>
    /// Null means the slot is free. TryQueueCommand refuses every new command while this is
    /// non-null, so at most one command waits or runs at a time.
    /// </summary>
    public static object PendingCommand = null;
    private static readonly object PendingCommandLock = new object();
    /// <summary>
    /// Holds task ids that were queued and not yet completed or cancelled. Comparison is ordinal,
    /// so "Task1" and "task1" are different ids. Empty task ids are never added.
    /// </summary>
    private static readonly HashSet<string> InFlightTaskIds = new HashSet<string>(StringComparer.Ordinal);

    /// <summary>
    /// Returns false with a reason instead of queuing. Example: queuing A with task "t1" succeeds.
    /// Queuing B with "t1" then fails as a duplicate. Queuing C with "t2" while A is still pending
    /// fails with "another command is pending (task_id='t1')".
    /// </summary>
    public static bool TryQueueCommand(object command, out string reason)
    {
        // A null task_id becomes an empty string, which skips the duplicate check and is never
        // recorded in InFlightTaskIds.
        string taskId = (command as dynamic)?.task_id ?? "";

        lock (PendingCommandLock)
        {
            // The duplicate check runs before the slot check, so a repeated id is reported as a
            // duplicate even while the slot is busy.
            if (!string.IsNullOrEmpty(taskId) && InFlightTaskIds.Contains(taskId))
            {
                reason = "duplicate task_id '" + taskId + "' is already in flight";
                return false;
            }

            if (PendingCommand != null)
            {
                string existingTaskId = (PendingCommand as dynamic)?.task_id ?? "<null>";
                reason = "another command is pending (task_id='" + existingTaskId + "')";
                return false;
            }

            // The slot and the id set are updated inside the same lock, so no other caller can see
            // one changed without the other.
            PendingCommand = command;
            if (!string.IsNullOrEmpty(taskId))
                InFlightTaskIds.Add(taskId);

            reason = null;
            return true;
        }
    }

    /// <summary>
    /// Frees the single pending slot and forgets the task_id. The slot is cleared only while it
    /// still holds taskId's command, so a command queued after that task was cancelled stays
    /// queued. Every exit path of Execute must call this exactly once.
    /// </summary>
    private static void MarkCommandCompleted(string taskId)
    {
        lock (PendingCommandLock)
        {
            if (!string.IsNullOrEmpty(taskId))
                InFlightTaskIds.Remove(taskId);

            // The id was already removed above, even when the slot now holds a different command
            // that must stay queued.
            if (HoldsTask(taskId))
                PendingCommand = null;
        }
    }

    /// <summary>
    /// True while the pending slot still holds taskId's command. A task cancelled while it ran no
    /// longer holds it, and the slot may already hold the next command.
    /// </summary>
    private static bool HoldsTask(string taskId) =>
        ((string)((dynamic)PendingCommand)?.task_id ?? "<null>") == taskId;

    /// <summary>
    /// Empties the slot only when it holds this task's command; otherwise it does nothing. Clearing
    /// the slot does not interrupt a running Execute. It only makes HoldsTask false there, so that
    /// run's standard response is skipped.
    /// </summary>
    public static void CancelQueuedCommand(string taskId)
    {
        lock (PendingCommandLock)
        {
            var current = PendingCommand;
            if (current == null)
                return;

            // A missing task_id compares as "", so a cancel with an empty taskId matches a queued
            // command that has no task_id.
            bool belongsToTask =
                (string)(((dynamic)current).task_id ?? "") == taskId;

            if (!belongsToTask)
                return;

            InFlightTaskIds.Remove(taskId);
            PendingCommand = null;
        }
    }

    /// <summary>
    /// Maps action names to handler instances. Each instance is created once and reused for every
    /// command. Matching is ordinal, so the case must be exact. Actions not found here fall through
    /// to Python scripts keyed by the same name.
    /// </summary>
    private static readonly Dictionary<string, ICommandHandler> Handlers =
    new Dictionary<string, ICommandHandler>(StringComparer.Ordinal)
    {
        { "get_python_code", new GetPythonCodeHandler() },
        { "set_python_code", new SetPythonCodeHandler() },
        { "list_python_scripts", new ListPythonScriptsHandler() },
        { "search_workspace_scripts", new SearchWorkspaceScriptsHandler() },
        { "select_workspace", new SelectWorkspaceHandler() },
        { "execute_python_code", new ExecutePythonCodeHandler() },
        { "delete_script", new DeleteScriptHandler() },
        { "add_tool_entry", new AddToolEntryHandler() },
        { "open_code_window", new OpenCodeWindowHandler() },
        { "list_code_windows", new ListCodeWindowsHandler() },
        { "read_code_window", new ReadCodeWindowHandler() },
        { "replace_code_content", new ReplaceCodeContentHandler() },
        { "write_code_lines", new WriteCodeLinesHandler() },
        { "set_all_code_window", new SetAllCodeWindowHandler() },
        { "save_code_window", new SaveCodeWindowHandler() },
        { "close_code_window", new CloseCodeWindowHandler() },
        { "execute_code_window", new ExecuteCodeWindowHandler() }
    };

    /// <summary>
    /// The fields are static readonly and are computed once, when the type is first used.
    /// PythonScripts is the workspace cache root, passed as the second root to
    /// PythonScriptLoader.LoadRuntimeScripts.
    /// </summary>
    public static class AssemblyPaths
    {
        /// <summary>
        /// Folder of the assembly that contains this code.
        /// </summary>
        public static readonly string PluginFolder =
            Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

        public static readonly string PythonScripts =
            GarbeRa.PluginPaths.WorkspaceCacheRoot;

        public static readonly string PythonHome =
            GarbeRa.PluginPaths.PythonHome;
    }

    /// <summary>
    /// Runs the command in the slot within Revit's API context. Every exit that read a command
    /// frees the slot, including the early exits for session and document checks, the Python early
    /// exit and the global catch.
    /// </summary>
    public void Execute(UIApplication app)
    {
        string resultMessage = null;
        Dictionary<string, object> responseData = null;
        bool suppressStandardResponse = false;
        string taskId = null;

        try
        {
            // Set before the slot is inspected, so later code can reach the current UIApplication
            // even when the command fails.
            MCPListenerCommand.SetCurrentUIApplication(app);

            // Nothing was queued, so there is nothing to clear or answer.
            if (PendingCommand == null)
            {
                GarbeRa.DebugLogger.Warn("[MCP][CommandExecutor] Execute() called but PendingCommand is null — no-op");
                return;
            }

            UIDocument uidoc = app.ActiveUIDocument;
            // With no open document both uidoc and doc are null, and handlers receive a null Doc.
            Document doc = uidoc?.Document;
            string action = (string)((dynamic)PendingCommand).action;
            // A missing task_id becomes "<null>", the same fallback HoldsTask uses, so a command
            // without an id still counts as held by this run.
            taskId = (string)((dynamic)PendingCommand)?.task_id ?? "<null>";
            dynamic parameters = ((dynamic)PendingCommand).parameters;

            // Optional fields are read from this JObject copy, where an absent field simply yields
            // null.
            JObject commandEnvelope = JObject.FromObject(PendingCommand);
            string targetSessionId = commandEnvelope.Value<string>("target_session_id");
            // Suppressed when the command came from the WebView or names no target session. A
            // ScriptExecutionCommand has neither origin nor target_session_id, so its result is
            // never posted.
            suppressStandardResponse =
                string.Equals(
                    commandEnvelope.Value<string>("origin"),
                    "webview",
                    StringComparison.Ordinal)
                || string.IsNullOrWhiteSpace(targetSessionId);

            // The session check runs only when a target session was given. An empty or blank
            // target skips it.
            if (!string.IsNullOrWhiteSpace(targetSessionId) &&
                !string.Equals(
                    targetSessionId,
                    GarbeRa.PluginPaths.McpSessionId,
                    StringComparison.Ordinal))
            {
                GarbeRa.DebugLogger.Error(
                    "[MCP][CommandExecutor] Target session mismatch | expected='" +
                    targetSessionId + "', current='" +
                    GarbeRa.PluginPaths.McpSessionId + "', task_id='" + taskId + "'");

                // SendResponse reads the task id from the slot, which still holds this command at
                // this point.
                SendResponse(
                    "The selected Revit session changed before execution. No action was performed.",
                    new Dictionary<string, object>
                    {
                        { "error", "target_session_mismatch" },
                        { "expected_session_id", targetSessionId },
                        { "current_session_id", GarbeRa.PluginPaths.McpSessionId }
                    });

                MarkCommandCompleted(taskId);
                return;
            }

            // target_document_id is optional. The check is skipped when the field is absent or an
            // explicit JSON null.
            var expectedDocumentRaw = commandEnvelope["target_document_id"];
            if (expectedDocumentRaw != null && expectedDocumentRaw.Type != JTokenType.Null)
            {
                int expectedDocumentId = expectedDocumentRaw.Value<int>();
                if (doc == null || doc.GetHashCode() != expectedDocumentId)
                {
                    string expectedTitle = commandEnvelope.Value<string>("target_document_title") ?? "";
                    string currentTitle = doc?.Title ?? "<none>";
                    int currentDocumentId = doc != null ? doc.GetHashCode() : -1;

                    GarbeRa.DebugLogger.Warn(
                        "[MCP][CommandExecutor] Target document changed | expected='" +
                        expectedTitle + "' (" + expectedDocumentId + "), current='" +
                        currentTitle + "' (" + currentDocumentId + "), task_id='" + taskId + "'");

                    SendResponse(
                        "The active Revit model changed after session selection. No action was performed. Select the session again.",
                        new Dictionary<string, object>
                        {
                            { "error", "target_document_changed" },
                            { "expected_document", expectedTitle },
                            { "current_document", currentTitle }
                        });

                    MarkCommandCompleted(taskId);
                    return;
                }
            }

            GarbeRa.DebugLogger.Info(
                "[MCP][CommandExecutor] Execute() start → action='" + action +
                "', task_id='" + taskId +
                "', hasDoc=" + (doc != null));

            // === Load all Python scripts ===
            var scripts = PythonScriptLoader.LoadRuntimeScripts(
                GarbeRa.PluginPaths.PythonScriptsRoot,
                AssemblyPaths.PythonScripts);

            // === Build typed context ONCE — stable across all dispatch paths ===
            var context = new CommandContext
            {
                App          = app,
                UIDoc        = uidoc,
                Doc          = doc,
                Parameters   = parameters,
                PythonScripts = scripts
            };

            // === Sync workspace scripts before executing script from workspace folder ===
            // Only applies when action is not a built-in handler.
            if (!Handlers.ContainsKey(action))
            {
                // Takes the text before the first slash, e.g. "ws1/tools/a.py" gives "ws1".
                // Built-in actions without a slash give null.
                var workspaceId = GetWorkspaceIdFromScriptAction(action);
                // A second action form is parsed by WorkspaceSyncService into a workspace id and a
                // script id. It is used both for the snapshot check and for the cache lookup
                // below.
                bool parsedWorkspaceAction = GarbeRa.Services.WorkspaceSyncService.TryParseScriptIdAction(
                    action,
                    out string actionWorkspaceId,
                    out string actionScriptId);
                var scriptCodeParam = commandEnvelope["parameters"]?["script_code"];
                // All conditions must hold: the action parses as a script id, the origin is
                // "webview", parameters.workspace_id and parameters.script_id equal the parsed
                // values, and parameters.script_code is a JSON string. Only then is the WebView's
                // code used, without any sync.
                bool hasWebViewScriptSnapshot =
                    parsedWorkspaceAction
                    && string.Equals(
                        commandEnvelope.Value<string>("origin"),
                        "webview",
                        StringComparison.Ordinal)
                    && string.Equals(
                        commandEnvelope["parameters"]?["workspace_id"]?.ToString(),
                        actionWorkspaceId,
                        StringComparison.Ordinal)
                    && string.Equals(
                        commandEnvelope["parameters"]?["script_id"]?.ToString(),
                        actionScriptId,
                        StringComparison.Ordinal)
                    && scriptCodeParam != null
                    && scriptCodeParam.Type == JTokenType.String;

                if (hasWebViewScriptSnapshot)
                {
                    // Stored under the action key itself, so the later scripts.TryGetValue(action)
                    // picks up this code.
                    scripts[action] = scriptCodeParam.Value<string>();
                    context.PythonScripts = scripts;
                    GarbeRa.DebugLogger.Info(
                        "[MCP][CommandExecutor] Using WebView script snapshot for '" + action + "'");
                }
                else if (!string.IsNullOrEmpty(workspaceId))
                {
                    GarbeRa.DebugLogger.Info(
                        "[MCP][CommandExecutor] Syncing workspace '" + workspaceId +
                        "' before executing script '" + action + "'");

                    // Blocks for at most 15 seconds. When it returns false, the scripts loaded
                    // earlier are kept.
                    bool synced = TrySyncWorkspaceScriptsBeforeExecution(workspaceId);
                    if (synced)
                    {
                        // Reloaded because the sync may have written new files under the cache
                        // root.
                        scripts = PythonScriptLoader.LoadRuntimeScripts(
                            GarbeRa.PluginPaths.PythonScriptsRoot,
                            AssemblyPaths.PythonScripts);
                        context.PythonScripts = scripts;

                        GarbeRa.DebugLogger.Info(
                            $"[MCP][CommandExecutor] Reloaded Python scripts after sync → " +
                            $"count={scripts.Count}");
                    }
                }

                // Runs after the sync attempt, whether it succeeded or not, so a freshly
                // downloaded file is the one read here.
                if (parsedWorkspaceAction && !hasWebViewScriptSnapshot)
                {
                    if (GarbeRa.Services.WorkspaceSyncService.TryResolveCachedScript(
                            actionWorkspaceId,
                            actionScriptId,
                            null,
                            out string actionKey,
                            out string relativePath,
                            out string fullPath))
                    {
                        // Read as UTF-8 and stored under the action key, replacing any code loaded
                        // under that key. A read failure propagates to the global catch.
                        scripts[action] = File.ReadAllText(fullPath, System.Text.Encoding.UTF8);
                        context.PythonScripts = scripts;

                        GarbeRa.DebugLogger.Info(
                            "[MCP][CommandExecutor] Script ID '" + actionKey +
                            "' resolved to '" + actionWorkspaceId + "/" + relativePath + "'");
                    }
                    else
                    {
                        // When the script is not found, dispatch still uses whatever scripts holds
                        // under the action; if nothing is there, the action is reported as not
                        // supported.
                        GarbeRa.DebugLogger.Warn(
                            "[MCP][CommandExecutor] Script ID '" + actionScriptId +
                            "' was not found in workspace '" + actionWorkspaceId + "' cache");
                    }
                }
            }

            // === Handler dispatch ===
            if (Handlers.TryGetValue(action, out var handler))
            {
                // Built-in handlers take precedence over any Python script with the same key.
                GarbeRa.DebugLogger.Info("[MCP][CommandExecutor] Handler resolved → " + handler.GetType().Name);

                try
                {
                    // Handler exceptions are caught here, so a failing handler still yields a
                    // normal response carrying the error and trace instead of taking the global
                    // failure path.
                    var result = handler.Handle(context);
                    resultMessage = result.ResultMessage;
                    responseData  = result.ResponseData;

                    // Logs at most 120 characters. A null result message logs as empty text,
                    // because the conditional access yields null before Substring runs.
                    GarbeRa.DebugLogger.Info("[MCP][CommandExecutor] Handler '" + handler.GetType().Name + "' completed → result='" + resultMessage?.Substring(0, Math.Min(120, resultMessage?.Length ?? 0)) + "'");
                }
                catch (Exception exh)
                {
                    GarbeRa.DebugLogger.Error("[MCP][CommandExecutor] Handler '" + handler.GetType().Name + "' threw " + exh.GetType().Name + ": " + exh.Message);
                    GarbeRa.DebugLogger.Error("[MCP][CommandExecutor] StackTrace: " + exh.StackTrace);
                    resultMessage = "Handler error: " + exh.Message;
                    responseData  = new Dictionary<string, object>
                        { { "error", exh.Message }, { "trace", exh.StackTrace } };
                }
            }
            else if (scripts.TryGetValue(action, out string pythonCode))
            {
                // === Python script fallback ===
                GarbeRa.DebugLogger.Info("[MCP][CommandExecutor] Action '" + action + "' resolved as Python script fallback (len=" + (pythonCode?.Length ?? 0) + ")");

                // May replace uidoc and doc through ref when the script opens or closes documents.
                // It returns false only when saving before a close throws. In that case no
                // standard response is posted, even for a command that was not suppressed.
                bool shouldContinue = ExecutePythonScript(app, ref uidoc, ref doc, parameters, out resultMessage, out responseData, pythonCode);
                if (!shouldContinue)
                {
                    GarbeRa.DebugLogger.Info("[MCP][CommandExecutor] Python fallback requested early exit (no standard response sent)");
                    NotifyWebViewScriptFinished(action);
                    MarkCommandCompleted(taskId);
                    return;
                }
            }
            else
            {
                GarbeRa.DebugLogger.Warn("[MCP][CommandExecutor] Action '" + action + "' NOT FOUND in handlers nor in Python scripts");
                // An unknown action is answered with a message and empty data rather than an
                // error.
                resultMessage = $"Function '{action}' not supported.";
                responseData  = new Dictionary<string, object>();
            }

            // === Build and send response ===
            // Skipped for WebView-originated commands, commands without a target session and
            // commands cancelled while they ran (SendResponse reads the task id from the slot).
            if (!suppressStandardResponse && HoldsTask(taskId))
                SendResponse(resultMessage, responseData);

            // Freed before the WebView is notified. On this path the notification is sent for
            // every action, handler or script.
            MarkCommandCompleted(taskId);
            GarbeRa.DebugLogger.Info("[MCP][CommandExecutor] Execute() end → action='" + action + "', PendingCommand cleared");

            NotifyWebViewScriptFinished(action);
        }
        catch (Exception exGlobal)
        {
            // PendingCommand is read again here because the local action is out of scope in this
            // catch; the task id is this run's, or the slot's when the failure came before it was
            // read. If the slot was already cleared, these fall back to "<null>".
            string actionCtx = (string)((dynamic)PendingCommand)?.action ?? "<null>";
            // This run's task id is used when it was already read. Otherwise the id is taken from
            // the slot, so the slot is freed only if it still holds that id.
            string exTaskId  = taskId ?? (string)((dynamic)PendingCommand)?.task_id ?? "<null>";
            GarbeRa.DebugLogger.Error("[MCP][CommandExecutor] Execute() GLOBAL FAILED → action='" + actionCtx + "', task_id='" + exTaskId + "', " + exGlobal.GetType().Name + ": " + exGlobal.Message);
            GarbeRa.DebugLogger.Error("[MCP][CommandExecutor] StackTrace: " + exGlobal.StackTrace);

            try
            {
                // A suppressed command has no broker to answer, so the failure is shown in the
                // editor window named by parameters.window_id, if there is one.
                if (suppressStandardResponse)
                {
                    // The slot may already be empty after a cancel, in which case no window id is
                    // found.
                    var jsonCommand = PendingCommand == null
                        ? null
                        : JObject.FromObject(PendingCommand);
                    string windowId = jsonCommand?["parameters"]?["window_id"]?.ToString();

                    if (!string.IsNullOrWhiteSpace(windowId))
                    {
                        GarbeRa.WebViewBridge.ShowEditorExecutionResult(
                            windowId,
                            "Execution failed: " + exGlobal.Message);
                    }
                }
                else if (HoldsTask(exTaskId))
                {

                // Posted only while the slot still holds this task, because SendResponse reads the
                // task id from the slot.
                SendResponse(
                    "Unhandled execution error: " + exGlobal.Message,
                    new Dictionary<string, object>
                    {
                        { "error", exGlobal.Message },
                        { "trace", exGlobal.StackTrace }
                    });
                }
            }
            catch (Exception exSend)
            {
                // A failure while reporting is only logged, so the cleanup below still runs.
                GarbeRa.DebugLogger.Error("[MCP][CommandExecutor] SendResponse after global failure also failed: " + exSend.GetType().Name + ": " + exSend.Message);
            }

            // Frees the slot on every failure path, so one broken command does not block all later
            // ones.
            MarkCommandCompleted(exTaskId);
            NotifyWebViewScriptFinished(actionCtx);
        }
    }

    // ── Standard JSON-RPC response sender ──────────────────────────────────────
    private void SendResponse(string resultMessage, Dictionary<string, object> responseData)
    {
        // The task id comes from the slot, so this must be called before MarkCommandCompleted. It
        // falls back to "unknown" when the slot is empty.
        string taskId    = (string)((dynamic)PendingCommand)?.task_id ?? "unknown";
        // Null data is replaced with an empty dictionary, so only the result, task id and session
        // id can fail validation.
        var    responsePayload = new Dictionary<string, object>
        {
            { "result",    resultMessage },
            { "data",      responseData  ?? new Dictionary<string, object>() },
            { "timestamp", DateTime.Now.ToString("o") },
            { "task_id",   taskId },
            { "session_id", GarbeRa.PluginPaths.McpSessionId }
        };

        // Example: a handler returning a null ResultMessage fails the "result is string" check.
        // The broker then receives the ENGINE_FAILURE fallback instead of an empty result.
        if (!IsValidResponse(responsePayload))
        {
            SendFallbackResponse(PendingCommand);
        }
        else
        {
        try
        {
            string jsonString = JsonConvert.SerializeObject(responsePayload);
            
            var client = GarbeRa.HttpClientFactory.GetClient();
            var content = new StringContent(jsonString, System.Text.Encoding.UTF8, "application/json");

            GarbeRa.DebugLogger.Info(
                $"[MCP][CommandExecutor] POST /response → task_id='{taskId}', len={jsonString.Length}");

            // Waits on .Result, so Execute does not continue until the POST completes or fails.
            var response = client.PostAsync(Server.BaseUrl + "/response", content).Result;

            GarbeRa.DebugLogger.Info(
                $"[MCP][CommandExecutor] POST /response → HTTP {(int)response.StatusCode} {response.StatusCode}");

            // A non-success status is logged with at most 500 characters of the body. There is no
            // retry.
            if (!response.IsSuccessStatusCode)
            {
                string errBody = response.Content.ReadAsStringAsync().Result;
                GarbeRa.DebugLogger.Warn(
                    $"[MCP][CommandExecutor] Server error body: {errBody?.Substring(0, Math.Min(500, errBody?.Length ?? 0))}");
            }
        }
        catch (Exception exHttp)
        {
            // Network and serialization errors are logged and not rethrown, so the caller
            // continues to free the slot.
            GarbeRa.DebugLogger.Error(
                $"[MCP][CommandExecutor] POST /response FAILED: {exHttp.GetType().Name}: {exHttp.Message}");
        }
        }
    }

    /// <summary>
    /// Tells the WebView pane that an action ended. It does nothing when no pane instance exists,
    /// and it logs instead of throwing, so it cannot break Execute's cleanup.
    /// </summary>
    private static void NotifyWebViewScriptFinished(string action)
    {
        try
        {
            GarbeRa.DebugLogger.Info(
                "[MCP][CommandExecutor] Notifying WebView scriptFinished -> action='" + action + "'");

            var pane = GarbeRa.WebViewScriptManagerPane._instance;
            if (pane == null)
            {
                GarbeRa.DebugLogger.Warn(
                    "[MCP][CommandExecutor] scriptFinished not sent: WebView pane instance is null | action='" + action + "'");
                return;
            }

            // Posts the message "scriptFinished" with a payload holding only the action name.
            pane.PostMessage("scriptFinished", new { action });

            GarbeRa.DebugLogger.Info(
                "[MCP][CommandExecutor] scriptFinished dispatched -> action='" + action + "'");
        }
        catch (Exception ex)
        {
            GarbeRa.DebugLogger.Error(
                "[MCP][CommandExecutor] scriptFinished notify failed for action='" + action + "': " +
                ex.GetType().Name + ": " + ex.Message);
        }
    }

    // ── Workspace sync helpers ──────────────────────────────────────────────────

    /// <summary>
    /// Extracts the workspaceId prefix from a script action in the form
    /// "{web_id}/{relative.py.path}". Returns null for standard router actions.
    /// </summary>
    private static string GetWorkspaceIdFromScriptAction(string action)
    {
        if (string.IsNullOrWhiteSpace(action))
            return null;

        // A missing slash (-1) and a leading slash (0) both give null, e.g. "/a.py" and
        // "get_python_code".
        int slash = action.IndexOf('/');
        if (slash <= 0)
            return null;

        return action.Substring(0, slash);
    }

    /// <summary>
    /// Synchronously runs DownloadWorkspaceScriptsAsync with a short timeout so
    /// tool execution is not blocked indefinitely when the server is unreachable.
    /// </summary>
    private static bool TrySyncWorkspaceScriptsBeforeExecution(string workspaceId)
    {
        try
        {
            // The download runs on the thread pool, so the Wait below blocks only this thread
            // while the asynchronous work continues elsewhere.
            var syncTask = System.Threading.Tasks.Task.Run(async () =>
                await GarbeRa.Services.WorkspaceSyncService.DownloadWorkspaceScriptsAsync(workspaceId)
                    .ConfigureAwait(false));

            // On timeout the download task is not cancelled; it may keep running after this
            // returns false. If the task faulted, Wait throws, and the catch below also returns
            // false.
            bool completed = syncTask.Wait(TimeSpan.FromSeconds(15));
            if (!completed)
            {
                GarbeRa.DebugLogger.Warn(
                    "[MCP][CommandExecutor] Workspace sync before execution timed out for '" + workspaceId + "'");
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            GarbeRa.DebugLogger.Warn(
                "[MCP][CommandExecutor] Workspace sync before execution failed for '" +
                workspaceId + "': " + ex.Message);
            return false;
        }
    }

    // ── Helper collections extraction ──────────────────────────────────────────────────
    /// <summary>
    /// Extracts a list of node IDs from command parameters.
    /// Supports: JArray, JValue (JSON array string), List<string>, object[], null.
    /// </summary>
    private static List<string> ExtractNodeIdList(object parameter, string parameterName = "include_content_for_nodes")
    {
        // A null parameter yields null rather than an empty list.
        if (parameter == null)
        {
            GarbeRa.DebugLogger.Debug($"[ExtractNodeIdList] ℹ️ {parameterName} is null");
            return null;
        }

        try
        {
            // CASE 1: Already a JArray
            if (parameter is JArray jArray)
            {
                // Each element's ToString is used, so string elements give their text, and nested
                // arrays or objects give JSON text.
                var result = jArray.Select(t => t.ToString()).ToList();
                GarbeRa.DebugLogger.Debug($"[ExtractNodeIdList] ✅ Extracted from JArray: [{string.Join(", ", result)}]");
                return result;
            }

            // CASE 2: JValue wrapping a JSON array string (e.g., "[\"id1\", \"id2\"]")
            if (parameter is JValue jValue)
            {
                string jsonStr = jValue.ToString();
                GarbeRa.DebugLogger.Debug($"[ExtractNodeIdList] Received JValue, attempting to parse: {jsonStr}");
                
                // JSON that is not an array of strings throws and ends in the catch, which returns
                // null. An empty array also returns null.
                var parsed = JsonConvert.DeserializeObject<List<string>>(jsonStr);
                if (parsed != null && parsed.Count > 0)
                {
                    GarbeRa.DebugLogger.Debug($"[ExtractNodeIdList] ✅ Extracted from JValue: [{string.Join(", ", parsed)}]");
                    return parsed;
                }
                GarbeRa.DebugLogger.Warn($"[ExtractNodeIdList] ⚠️ Parsed JValue result is empty or null");
                return null;
            }

            // CASE 3: Try direct string deserialization (fallback)
            string stringified = parameter.ToString();
            GarbeRa.DebugLogger.Debug($"[ExtractNodeIdList] Unknown type ({parameter.GetType().Name}), treating as string: {stringified}");
            
            var deserialized = JsonConvert.DeserializeObject<List<string>>(stringified);
            if (deserialized != null && deserialized.Count > 0)
            {
                GarbeRa.DebugLogger.Debug($"[ExtractNodeIdList] ✅ Extracted from string: [{string.Join(", ", deserialized)}]");
                return deserialized;
            }

            GarbeRa.DebugLogger.Warn($"[ExtractNodeIdList] ⚠️ Could not parse as JSON array");
            return null;
        }
        catch (Exception ex)
        {
            GarbeRa.DebugLogger.Warn($"[ExtractNodeIdList] ⚠️ Exception parsing {parameterName}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Shortens nested data for a response. Example: an 8-item list with max 5 becomes 5 truncated
    /// items plus "... +3 more", 6 entries in all. Lists with at most max items are returned
    /// unchanged, and their elements are not visited.
    /// </summary>
    public static object Truncate(object value, int max = 5)
    {
        if (value == null)
        {
            GarbeRa.DebugLogger.Debug($"[Truncate] Input is NULL");
            return null;
        }
        
        GarbeRa.DebugLogger.Debug($"[Truncate] Input type: {value.GetType().Name}, max: {max}");
        
        // Convert JToken to native C# types first
        if (value is JToken jtoken)
        {
            GarbeRa.DebugLogger.Debug($"   [Truncate] Converting JToken type: {jtoken.Type}");
            // JSON tokens are converted first, so arrays and objects reach the IList and
            // dictionary checks below as native collections.
            value = ConvertJTokenToNative(jtoken);
            GarbeRa.DebugLogger.Debug($"   [Truncate] Converted to: {value?.GetType().Name}");
        }

        if (value is System.Collections.IList list && list.Count > max)
        {
            var result = new List<object>();
            for (int i = 0; i < max; i++)
            {
                result.Add(Truncate(list[i], max));
            }
            result.Add($"... +{list.Count - max} more");
            GarbeRa.DebugLogger.Debug($"   [Truncate] Truncated list from {list.Count} to {result.Count} items");
            return result;
        }

        // Only Dictionary<string, object> is recursed into. Other dictionary types are returned as
        // they are.
        if (value is Dictionary<string, object> dict)
        {
            GarbeRa.DebugLogger.Debug($"   [Truncate] Recursing into dictionary with {dict.Count} keys");
            // Builds a new dictionary with the same keys, with each value truncated.
            return dict.ToDictionary(
                k => k.Key,
                k => Truncate(k.Value, max)
            );
        }

        GarbeRa.DebugLogger.Debug($"   [Truncate] Returning value as-is");
        return value;
    }

    /// <summary>
    /// Filters node contents based on include_content_for_nodes parameter.
    /// </summary>
    /// <param name="allContents">Dictionary of all node contents from Python</param>
    /// <param name="includeNodeIds">List of node IDs to include full content for, or null</param>
    /// <returns>Filtered dictionary with full content for selected nodes, summaries for others</returns>
    private static Dictionary<string, object> FilterNodeContents(
        Dictionary<string, object> allContents,
        List<string> includeNodeIds)
    {
        // Keeps full (truncated) content only for the requested node ids and replaces every other
        // node with a short summary. A null or empty id list summarizes every node.
        GarbeRa.DebugLogger.Debug("[FilterNodeContents] === START ===");
        GarbeRa.DebugLogger.Debug($"[FilterNodeContents] Total contents: {allContents.Count}");
        GarbeRa.DebugLogger.Debug($"[FilterNodeContents] includeNodeIds: {(includeNodeIds == null ? "NULL" : "[" + string.Join(", ", includeNodeIds) + "]")}");

        // Create a hash set for O(1) lookups with trimmed and case-insensitive comparison
        var includeSet = includeNodeIds != null && includeNodeIds.Count > 0
            ? new HashSet<string>(includeNodeIds.Select(id => id?.Trim()), StringComparer.OrdinalIgnoreCase)
            : null;

        if (includeSet != null)
        {
            GarbeRa.DebugLogger.Debug($"[FilterNodeContents] Created HashSet with {includeSet.Count} IDs");
        }

        var result = new Dictionary<string, object>();
        
        foreach (var nodeKv in allContents)
        {
            // Keys are trimmed and matched case-insensitively against trimmed ids, e.g. " ABC " in
            // the list matches key "abc". The result keeps the original, untrimmed key.
            var nodeId = nodeKv.Key?.Trim();
            var content = nodeKv.Value;
            var shouldInclude = includeSet != null && includeSet.Contains(nodeId);

            // Logs only the first 8 characters of long ids.
            var nodeIdPreview = nodeId.Length > 8 ? nodeId.Substring(0, 8) : nodeId;
            GarbeRa.DebugLogger.Debug($"[FilterNodeContents] Node {nodeIdPreview}... | shouldInclude={shouldInclude}");
            GarbeRa.DebugLogger.Debug($"[FilterNodeContents] Node {nodeIdPreview}... | shouldInclude={shouldInclude} | Type={content?.GetType().Name}");
            
            // For strings, show length
            if (content is string strContent)
            {
                GarbeRa.DebugLogger.Debug($"[FilterNodeContents]   → String length: {strContent.Length} chars");
            }
            else if (content is System.Collections.IList contentList)
            {
                GarbeRa.DebugLogger.Debug($"[FilterNodeContents]   → List with {contentList.Count} items");
            }
            
            if (shouldInclude)
            {
                GarbeRa.DebugLogger.Debug($"[FilterNodeContents]   ✅ INCLUDING FULL CONTENT");
                
                // If content is a string, try to deserialize it into a proper object first
                if (content is string jsonString && !string.IsNullOrEmpty(jsonString))
                {
                    try
                    {
                        var deserializedContent = JsonConvert.DeserializeObject(jsonString);
                        result[nodeKv.Key] = Truncate(deserializedContent, 5);
                    }
                    catch
                    {
                        // If deserialization fails, treat it as regular string with truncation
                        result[nodeKv.Key] = TruncateString(jsonString, 500);
                    }
                }
                else
                {
                    result[nodeKv.Key] = Truncate(content, 5);
                }
            }
            else
            {
                // Unselected nodes keep their key but only a count or length, not the data.
                result[nodeKv.Key] = SummarizeContent(content);
            }
        }
        
        return result;
    }

    /// <summary>
    /// Creates a lightweight summary of node content (metadata only, no full data).
    /// Used when full content is not requested.
    /// </summary>
    private static object SummarizeContent(object content)
    {
        // If content is a JSON string, try to deserialize it first
        if (content is string jsonString && !string.IsNullOrEmpty(jsonString))
        {
            // For example, "[1,2,3]" gives "[3 items]". JSON scalars and text that fails to parse
            // fall through to the character count below.
            try
            {
                var parsed = JsonConvert.DeserializeObject(jsonString);
                if (parsed is System.Collections.IList parsedList)
                    return $"[{parsedList.Count} items]";
                if (parsed is System.Collections.IDictionary parsedDict)
                    return $"[{parsedDict.Count} properties]";
            }
            catch
            {
                // If it's not valid JSON, treat it as a regular string
            }
            // For example, "hello" is not valid JSON and gives "[String: 5 chars]".
            return $"[String: {jsonString.Length} chars]";
        }
        
        // Handle non-string cases
        if (content is System.Collections.IList list)
            return $"[{list.Count} items]";
        if (content is System.Collections.IDictionary dict)
            return $"[{dict.Count} properties]";
        
        // Numbers, booleans and other scalars reveal nothing about their value.
        return "[Content hidden]";
    }

    private static string TruncateString(string str, int maxLength = 500)
    {
        if (str.Length <= maxLength)
            return str;
        // For example, 520 characters with the default 500 limit keeps 500 characters and appends
        // "... +20 more chars".
        return str.Substring(0, maxLength) + $"... +{str.Length - maxLength} more chars";
    }

    /// <summary>
    /// Recursively converts Newtonsoft.Json.Linq.JToken to native .NET types.
    /// </summary>
    private static object ConvertJTokenToNative(JToken jtoken)
    {
        // Integers become long and floats become double. Token types not listed here, such as Guid
        // or Uri, become their string form.
        switch (jtoken.Type)
        {
            case JTokenType.Object:
                var dict = new Dictionary<string, object>();
                foreach (var prop in ((JObject)jtoken).Properties())
                {
                    dict[prop.Name] = ConvertJTokenToNative(prop.Value);
                }
                return dict;
            
            case JTokenType.Array:
                var list = new List<object>();
                foreach (var item in (JArray)jtoken)
                {
                    list.Add(ConvertJTokenToNative(item));
                }
                return list;
            
            case JTokenType.String:
                return jtoken.ToString();
            
            case JTokenType.Integer:
                return (long)jtoken;
            
            case JTokenType.Float:
                return (double)jtoken;
            
            case JTokenType.Boolean:
                return (bool)jtoken;
            
            case JTokenType.Null:
                return null;
            
            case JTokenType.Date:
                return ((DateTime)jtoken);
            
            default:
                return jtoken.ToString();
        }
    }

    // === Execute Python script ===
    private static bool ExecutePythonScript(
    UIApplication app,
    ref UIDocument uidoc,
    ref Document doc,
    dynamic parameters,
    out string resultMessage,
    out Dictionary<string, object> responseData,
    string pythonCode) // <-- Script como argumento
    {
        // Runs a Python script and then acts on flags in its response data: "created" or "opened"
        // with "path" opens that file, and "close" with optional "saved" closes the current
        // document. Flags count only as real booleans, so the string "true" is ignored.
        try
        {
            // The Python home is passed on every run, before the script is started.
            PythonRunner.Init(AssemblyPaths.PythonHome);
            var result = PythonRunner.Run(pythonCode, parameters, uidoc, doc);

            resultMessage = result.Item1;
            responseData  = result.Item2;

            // Handle document opening, saving, closing and switching between more documents.

            bool created = responseData.TryGetValue("created", out var createdObj) && createdObj is bool createdVal && createdVal;
            bool opened  = responseData.TryGetValue("opened",  out var openedObj) && openedObj is bool openedVal && openedVal;

            // The path must point to a file that exists. Otherwise the flags are ignored and the
            // current document stays active.
            if ((created || opened)
                && responseData.TryGetValue("path", out var pathObj)
                && pathObj is string path
                && System.IO.File.Exists(path))
            {
                // Updating the ref parameters makes Execute's uidoc and doc follow the newly
                // activated document.
                var newDoc = app.OpenAndActivateDocument(path);
                uidoc = newDoc;
                doc   = newDoc.Document;
                // The result is discarded; this call only passes the new uidoc and doc to
                // PythonRunner.
                PythonRunner.Run(
                    "doc = doc  # Sync context",
                    parameters, uidoc, doc);
            }

            if (responseData.TryGetValue("close", out var closeObj) && closeObj is bool closeVal && closeVal)
            {
                // A save is attempted only when requested and when the document is writable and
                // has unsaved changes.
                bool saveBeforeClose = responseData.TryGetValue("saved", out var savedObj) && savedObj is bool savedVal && savedVal;

                var docs = app.Application.Documents;

                if (saveBeforeClose && !doc.IsReadOnly && doc.IsModified)
                {
                    // A failed save returns false, which makes Execute end without posting a
                    // standard response.
                    try { doc.Save(); }
                    catch (Exception) { return false; }
                }

                // With only one open document nothing is switched or closed, even when close was
                // requested.
                if (docs.Size > 1)
                {
                    foreach (Document otherDoc in docs)
                    {
                        // Documents are compared by title. The first other document whose file
                        // exists is activated, so the document being closed is no longer the
                        // active one. Only uidoc is updated, so doc still refers to the document
                        // being closed.
                        if (otherDoc.Title != doc.Title)
                        {
                            string otherPath = otherDoc.PathName;
                            if (System.IO.File.Exists(otherPath))
                            {
                                var newDoc = app.OpenAndActivateDocument(otherPath);
                                uidoc = newDoc;
                                break;
                            }
                        }
                    }
                    // Closes without saving. Failures are ignored, and a response is still sent.
                    try { doc.Close(false); } catch (Exception) { }
                }
            }
        }
        catch (Exception ex)
        {
            // The error is reported as the result. Returning true below means a response is still
            // posted.
            resultMessage = "Execution error: " + ex.Message;
            responseData  = new Dictionary<string, object>
            {
                { "trace", ex.StackTrace }
            };
        }

        return true;
    }

    /// <summary>
    /// The name this handler reports to Revit.
    /// </summary>
    public string GetName() => "Execute Python Revit Command";

    /// <summary>
    /// Requires all five keys with the exact types listed. A null value fails its type check, e.g.
    /// a null session id.
    /// </summary>
    private bool IsValidResponse(Dictionary<string, object> dict)
    {
        if (dict == null) return false;

        return dict.ContainsKey("result") && dict["result"] is string &&
               dict.ContainsKey("data") && dict["data"] is Dictionary<string, object> &&
               dict.ContainsKey("task_id") && dict["task_id"] is string &&
               dict.ContainsKey("session_id") && dict["session_id"] is string &&
               dict.ContainsKey("timestamp") && dict["timestamp"] is string;
    }      

    /// <summary>
    /// Posts a fixed ENGINE_FAILURE result marked fatal. Every exception is swallowed, so the
    /// caller always continues.
    /// </summary>
    private void SendFallbackResponse(dynamic pendingCommand)
    {
        try
        {
            var errorResponse = new Dictionary<string, object>
            {
                { "result", "ENGINE_FAILURE" },
                { "data", new Dictionary<string, object> {
                    { "fatal", true },
                    { "engine_failed", true },
                    { "message", "The Python engine failed and Revit must be restarted." }
                }},
                { "task_id", (string)pendingCommand?.task_id ?? "unknown" },
                { "timestamp", DateTime.Now.ToString("o") },
                { "session_id", GarbeRa.PluginPaths.McpSessionId }
            };

            string fallbackJson = JsonConvert.SerializeObject(errorResponse);
            // Write errors are ignored so the POST below still happens.
            try { System.IO.File.WriteAllText(@"C:\temp\last_response_fallback.json", fallbackJson); }
            catch (Exception) { }

            var fallbackClient = GarbeRa.HttpClientFactory.GetClient();
            var fallbackContent = new StringContent(fallbackJson, System.Text.Encoding.UTF8, "application/json");
            // Waits for the POST to complete; the status code is not checked.
            fallbackClient.PostAsync(Server.BaseUrl + "/response", fallbackContent).Wait();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// A Python script run by name from the local UI (script list, hotkeys).
    /// </summary>
    public class MCPListenerScript
    {
        public string name;

        public MCPListenerScript(string scriptName)
        {
            name = scriptName;
        }
    }

    /// <summary>
    /// Local "run script" envelope, read by TryQueueCommand and Execute like a broker command:
    /// action is the script key, parameters is an empty object and there is no target session,
    /// so no /response is posted.
    /// </summary>
    public class ScriptExecutionCommand
    {
        /// <summary>
        /// The script key, looked up first in Handlers and then in the loaded Python scripts.
        /// </summary>
        public string action;
        /// <summary>
        /// Checked against in-flight ids by TryQueueCommand, so two runs with the same id cannot be
        /// queued together.
        /// </summary>
        public string task_id;
        /// <summary>
        /// Initialized to an empty object, so handlers and scripts receive parameters that are
        /// never null.
        /// </summary>
        public JObject parameters = new JObject();
        public MCPListenerScript script;

        public ScriptExecutionCommand(string action, MCPListenerScript script, string taskId)
        {
            this.action = action;
            this.script = script;
            task_id = taskId;
        }
    }
}
