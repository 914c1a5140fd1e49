/*
 * Links a Revit session to a server by polling it in the background. Start launches a task that,
 * on each pass, posts the cached session snapshot (register on the first pass, heartbeat
 * afterwards) and then fetches the next command from a per-session URL. It filters that command by
 * action and target session, hands it to CommandExecutor.TryQueueCommand and raises the Revit
 * ExternalEvent so the work runs through Revit's external event handler. UpdateSessionMetadata
 * rebuilds a JSON snapshot of open documents and workspace and swaps it under a lock; the polling
 * thread only reads that cached string. Stop cancels the loop and posts an unregister request.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Newtonsoft.Json;
using GarbeRa.Services;
namespace GarbeRa
{
    public static class PersistentListener
    {
        /// <summary>
        /// Created anew by each accepted Start; its token drives the loop condition and both
        /// delays, so cancelling it ends the loop at the next check or delay.
        /// </summary>
        private static CancellationTokenSource _cts;
        private static Task _pollingTask;
        /// <summary>
        /// Guards Start against launching a second loop; Stop resets it so a later Start builds a
        /// new token source and task.
        /// </summary>
        private static bool _isRunning = false;
        private static readonly object SessionMetadataLock = new object();
        /// <summary>
        /// Filled at first use of the class with process-level data only, so the first register
        /// post has a well-formed body even before UpdateSessionMetadata has run.
        /// </summary>
        private static string _sessionMetadataJson = BuildFallbackSessionMetadataJson();

        public static bool IsRunning => _isRunning;

        /// <summary>
        /// Reads Revit API objects from the given app; the polling thread never calls this, so the
        /// snapshot changes only when a caller supplies an app, and a null app keeps the previous
        /// snapshot.
        /// </summary>
        public static void UpdateSessionMetadata(UIApplication app)
        {
            if (app == null) return;

            try
            {
                // Null when no document is active; active_document is then serialized as null and
                // every is_active entry is false.
                var activeDocument = app.ActiveUIDocument?.Document;
                var openDocuments = new List<Dictionary<string, object>>();
                foreach (Document document in app.Application.Documents)
                {
                    openDocuments.Add(new Dictionary<string, object>
                    {
                        ["title"] = document.Title ?? "",
                        ["path"] = GetDocumentPath(document),
                        ["document_id"] = document.GetHashCode(),
                        ["is_active"] = activeDocument != null
                            && document.GetHashCode() == activeDocument.GetHashCode(),
                        ["is_family"] = document.IsFamilyDocument
                    });
                }

                var workspaceId = WorkspaceManager.ActiveWorkspaceId;
                // Falls back to the id when no cached workspace matches; for example, id "A" with
                // no match yields name "A".
                var workspaceName = workspaceId;
                if (WorkspaceManager.CachedWorkspaces != null)
                {
                    foreach (var workspace in WorkspaceManager.CachedWorkspaces)
                    {
                        if (workspace != null && workspace.WorkspaceId == workspaceId)
                        {
                            workspaceName = workspace.Name;
                            break;
                        }
                    }
                }

                // Starts from the same base keys as the fallback snapshot, so both shapes share
                // session and process fields.
                var metadata = BuildBaseSessionMetadata();
                // Prefers VersionNumber, then VersionName, then an empty string.
                metadata["revit_version"] =
                    app.Application.VersionNumber ?? app.Application.VersionName ?? "";
                metadata["active_document"] = activeDocument == null
                    ? null
                    : new Dictionary<string, object>
                    {
                        ["title"] = activeDocument.Title ?? "",
                        ["path"] = GetDocumentPath(activeDocument),
                        ["document_id"] = activeDocument.GetHashCode(),
                        ["is_family"] = activeDocument.IsFamilyDocument
                    };
                metadata["open_documents"] = openDocuments;
                metadata["workspace"] = new Dictionary<string, object>
                {
                    ["id"] = workspaceId ?? "",
                    ["name"] = workspaceName ?? workspaceId ?? ""
                };

                // Serialized outside the lock so the lock only covers the reference swap; readers
                // get either the whole old string or the whole new one.
                var metadataJson = JsonConvert.SerializeObject(metadata);
                lock (SessionMetadataLock)
                {
                    _sessionMetadataJson = metadataJson;
                }
            }
            catch (Exception ex)
            {
                // Any failure keeps the previous snapshot in place and is only logged.
                DebugLogger.Warn($"[MCP][PersistentListener] Session metadata update failed: {ex.GetType().Name}: {ex.Message}");
            }
        }

        private static Dictionary<string, object> BuildBaseSessionMetadata()
        {
            // The process handle is disposed on return; its values are already copied into the
            // dictionary, with StartTime converted to UTC in round-trip "o" format.
            using var process = System.Diagnostics.Process.GetCurrentProcess();
            return new Dictionary<string, object>
            {
                ["session_id"] = PluginPaths.McpSessionId,
                ["process_id"] = process.Id,
                ["process_started_at"] = process.StartTime.ToUniversalTime().ToString("o"),
                ["window_title"] = process.MainWindowTitle ?? ""
            };
        }

        /// <summary>
        /// Uses the same keys as a full update but with empty values, so the server sees one shape
        /// before and after the first update.
        /// </summary>
        private static string BuildFallbackSessionMetadataJson()
        {
            var metadata = BuildBaseSessionMetadata();
            metadata["revit_version"] = "";
            metadata["active_document"] = null;
            metadata["open_documents"] = new List<object>();
            metadata["workspace"] = null;
            return JsonConvert.SerializeObject(metadata);
        }

        /// <summary>
        /// Tries the local PathName first, then for workshared documents the central model path in
        /// user-visible form, and otherwise returns an empty string.
        /// </summary>
        private static string GetDocumentPath(Document document)
        {
            if (document == null) return "";
            if (!string.IsNullOrWhiteSpace(document.PathName))
                return document.PathName;

            try
            {
                if (document.IsWorkshared)
                {
                    var modelPath = document.GetWorksharingCentralModelPath();
                    if (modelPath != null)
                        return ModelPathUtils.ConvertModelPathToUserVisiblePath(modelPath) ?? "";
                }
            }
            catch
            {
                // Best effort for unsaved or unusual workshared documents.
            }

            return "";
        }

        private static string GetSessionMetadataJson()
        {
            lock (SessionMetadataLock)
            {
                return _sessionMetadataJson;
            }
        }

        /// <summary>
        /// EnsureSuccessStatusCode throws on a non-success status, which sends the pass to the poll
        /// error handler and skips that pass's GET.
        /// </summary>
        private static async Task PublishSessionPresenceAsync(System.Net.Http.HttpClient client, string endpoint)
        {
            string json = GetSessionMetadataJson();
            using (var content = new System.Net.Http.StringContent(
                       json,
                       System.Text.Encoding.UTF8,
                       "application/json"))
            using (var response = await client.PostAsync(Server.BaseUrl + endpoint, content))
            {
                response.EnsureSuccessStatusCode();
            }
        }
        public static void Start(ExternalEvent externalEvent)
        {
            if (_isRunning)
            {
                DebugLogger.Info("[MCP][PersistentListener] Start() called but already running — ignored");
                return;
            }
            if (externalEvent == null)
            {
                DebugLogger.Error("[MCP][PersistentListener] Start() called with NULL ExternalEvent — aborting");
                return;
            }

            _cts = new CancellationTokenSource();
            var token = _cts.Token;

            // Escaped so characters such as '/' stay inside one path segment of the poll,
            // heartbeat and unregister URLs.
            string sessionId = Uri.EscapeDataString(PluginPaths.McpSessionId);
            string pollUrl = Server.BaseUrl + "/sessions/" + sessionId + "/next";

            if (string.IsNullOrWhiteSpace(pollUrl))
            {
                DebugLogger.Error("[MCP][PersistentListener] Start() resolved an empty pollUrl — aborting");
                return;
            }

            DebugLogger.Info($"[MCP][PersistentListener] Starting polling loop → {pollUrl}");

            _pollingTask = Task.Run(async () =>
            {
                // One client is fetched per loop and reused for every presence post and poll.
                var client = HttpClientFactory.GetClient();

                int consecutiveErrors = 0;
                int iteration = 0;
                DebugLogger.Info($"[MCP][PersistentListener] Polling task entered Task.Run body");

                while (!token.IsCancellationRequested)
                {
                    iteration++;
                    try
                    {
                        // Only pass 1 posts to register; iteration is incremented before the try,
                        // so if that post fails, later passes send heartbeat instead.
                        string presenceEndpoint = iteration == 1
                        ? "/sessions/register"
                        : "/sessions/" + sessionId + "/heartbeat";
                        await PublishSessionPresenceAsync(client, presenceEndpoint);

                        // The reply is a JSON envelope: either a status of "idle" or a command
                        // carrying action, task_id, parameters and target_session_id.
                        string json = await client.GetStringAsync(pollUrl);

                        // The first successful GET after failures resets the counter that drives
                        // error logging.
                        if (consecutiveErrors > 0)
                        {
                            DebugLogger.Info($"[MCP][PersistentListener] Recovered from {consecutiveErrors} consecutive errors");
                            consecutiveErrors = 0;
                        }

                        dynamic command = JsonConvert.DeserializeObject(json);

                        if (command == null)
                        {
                            // The preview is cut to 200 characters; for a null json the ?. skips
                            // the whole call, including json.Length.
                            DebugLogger.Warn($"[MCP][PersistentListener] Server returned null after deserialize. Raw: {json?.Substring(0, Math.Min(200, json.Length))}");
                        }
                        else
                        {
                            string status = command.status;
                            if (status == "idle")
                            {
                                // Heartbeat log every 60 poll iterations so we know the task isn't silently hung
                                if (iteration % 60 == 0)
                                {
                                    // With the one-second delay plus request time, this fires
                                    // roughly once a minute while idle.
                                    DebugLogger.Info($"[MCP][PersistentListener] Heartbeat (iteration {iteration}): server idle | session={PluginPaths.McpSessionId}");
                                }
                            }
                            else
                            {
                                // Read the command envelope: action, task_id, parameters preview
                                string action = command.action ?? "<null>";
                                // Missing fields become "<null>" so the log lines and the checks
                                // below have a string to work with.
                                string taskId = command.task_id ?? "<null>";
                                string parametersPreview = command.parameters == null ? "<null>" : command.parameters.ToString();

                                // A missing action becomes "<null>" and is skipped just like a
                                // blank one; the continue skips the closing delay, so the next
                                // poll starts at once.
                                if (string.IsNullOrWhiteSpace(action) || action == "<null>")
                                {
                                    DebugLogger.Warn($"[MCP][PersistentListener] Ignoring command with empty action | task_id='{taskId}'");
                                    continue;
                                }

                                if (command.parameters == null)
                                {
                                    DebugLogger.Warn($"[MCP][PersistentListener] Command received without parameters | action='{action}', task_id='{taskId}'");
                                }

                                string targetSessionId = command.target_session_id ?? "<null>";
                                // Ordinal comparison; a command without target_session_id becomes
                                // "<null>" and is dropped with the same immediate re-poll.
                                if (!string.Equals(targetSessionId, PluginPaths.McpSessionId, StringComparison.Ordinal))
                                {
                                    DebugLogger.Warn($"[MCP][PersistentListener] Ignoring command for another session | target='{targetSessionId}', current='{PluginPaths.McpSessionId}', task_id='{taskId}'");
                                    continue;
                                }

                                DebugLogger.Info($"[MCP][PersistentListener] Command received → action='{action}', task_id='{taskId}', session='{targetSessionId}'. Queueing ExternalEvent...");
                                DebugLogger.Info($"[MCP][PersistentListener] Command parameters preview → {parametersPreview}");

                                // TryQueueCommand decides whether the command is accepted; when it
                                // refuses, the event is not raised and polling resumes without
                                // delay.
                                if (!CommandExecutor.TryQueueCommand(command, out string skipReason))
                                {
                                    DebugLogger.Info($"[MCP][PersistentListener] Command ignored → action='{action}', task_id='{taskId}', reason={skipReason}");
                                    continue;
                                }

                                // Raise only signals Revit to run the registered handler later;
                                // the returned request status is logged, not acted on.
                                var raiseResult = externalEvent.Raise();
                                DebugLogger.Info($"[MCP][PersistentListener] ExternalEvent.Raise() → {raiseResult}");
                            }
                        }
                    }
                    // A request timeout is also a TaskCanceledException; only Stop() ends the loop,
                    // a timeout is handled as a poll error below.
                    catch (TaskCanceledException) when (token.IsCancellationRequested)
                    {
                        // Reached only when Stop cancelled the token; this is the normal exit path
                        // during a request.
                        DebugLogger.Info("[MCP][PersistentListener] Polling task cancelled");
                        break;
                    }
                    catch (Exception ex)
                    {
                        // Errors 1 to 3 are each logged, then only errors 10, 20, 30 and so on, so
                        // a stuck listener still shows up in the log.
                        consecutiveErrors++;
                        // For the first 3 errors, log everything; after that, log every 10th error
                        // so we don't spam but still notice if the listener wedges.
                        if (consecutiveErrors <= 3)
                        {
                            DebugLogger.Warn($"[MCP][PersistentListener] Poll error #{consecutiveErrors} at {pollUrl}: {ex.GetType().Name}: {ex.Message}");
                        }
                        else if (consecutiveErrors % 10 == 0)
                        {
                            DebugLogger.Warn($"[MCP][PersistentListener] Still failing after {consecutiveErrors} consecutive errors: {ex.GetType().Name}: {ex.Message}");
                        }

                        // Back off on errors so we don't hammer a dead host
                        try { await Task.Delay(5000, token); } catch (TaskCanceledException) { break; }
                        // After the five-second back-off the loop starts a new pass; a cancel
                        // during the back-off leaves the loop instead.
                        continue;
                    }

                    // Normal pacing of one second between passes that reach the end of the loop
                    // body.
                    try { await Task.Delay(1000, token); }
                    catch (TaskCanceledException) { break; }
                }

                // Passing the token to Task.Run means a token already cancelled before the task
                // starts prevents the body from running at all.
                DebugLogger.Info($"[MCP][PersistentListener] Polling loop exited (cancelled={token.IsCancellationRequested}, iterations={iteration})");
            }, token);

            // Set only after Task.Run returns, so the loop may already be polling by the time this
            // flag becomes true.
            _isRunning = true;
            DebugLogger.Info("[MCP][PersistentListener] Start() complete, IsRunning=true");
        }

        public static void Stop()
        {
            DebugLogger.Info($"[MCP][PersistentListener] Stop() called (was running={_isRunning})");
            // Cancel does not wait for the task, so the loop may still be finishing a request
            // while unregister is posted.
            _cts?.Cancel();
            _isRunning = false;
            try
            {
                var client = HttpClientFactory.GetClient();
                string endpoint = Server.BaseUrl + "/sessions/" + Uri.EscapeDataString(PluginPaths.McpSessionId) + "/unregister";
                using (var content = new System.Net.Http.StringContent(
                           "{}",
                           System.Text.Encoding.UTF8,
                           "application/json"))
                {
                    // Blocks the caller at most one second; the returned bool and the response
                    // status are not used, so only exceptions (wrapped by Wait in an
                    // AggregateException) reach the catch.
                    client.PostAsync(endpoint, content).Wait(1000);
                }
            }
            catch (Exception ex)
            {
                DebugLogger.Warn(
                    $"[MCP][PersistentListener] Session unregister failed: {ex.GetType().Name}: {ex.Message}");
            }
        }
    }
}
