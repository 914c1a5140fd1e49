using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using GarbeRa.Services;

namespace GarbeRa
{
    /// <summary>
    /// Host object of the WebView window (registered as "garbera") and the bridge between the web
    /// page and Revit. The pane hands every page message to one of the Handle… methods; the page
    /// is told things through WebViewScriptManagerPane.PostMessage.
    ///
    /// It is also the store of the page's code editors. The MCP code-window handlers call the
    /// static members synchronously on Revit's thread, where waiting for the page would block
    /// the very thread that delivers its answer, so the bridge keeps each editor's state itself
    /// and the page's editorResponse / scriptSaved messages keep that state current.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class WebViewBridge
    {
        private static readonly object EditorsLock = new object();
        private static readonly Dictionary<string, CodeEditorState> Editors =
            new Dictionary<string, CodeEditorState>(StringComparer.Ordinal);

        /// <summary>
        /// Open editors, least recently used first; the last one is the active editor.
        /// </summary>
        private static readonly List<string> EditorOrder = new List<string>();

        // ======================================================
        //  Code editors (called by the MCP handlers)
        // ======================================================

        public static void OpenEditorInWeb(string windowId, string title, string code, string scriptId, string workspaceId, string scriptName)
        {
            var state = new CodeEditorState
            {
                WindowId = windowId,
                Title = title,
                Code = code ?? "",
                SavedCode = code ?? "",
                ScriptId = scriptId,
                // A script opened by id belongs to the workspace that is active when it is opened
                // (open_code_window refuses scripts of any other workspace).
                WorkspaceId = workspaceId ?? (string.IsNullOrEmpty(scriptId) ? null : WorkspaceManager.ActiveWorkspaceId)
            };

            lock (EditorsLock)
            {
                Editors[windowId] = state;
                Activate(windowId);
            }

            DebugLogger.Info($"[WebViewBridge] Editor opened | window={state.ShortId} title='{title}' scriptId={scriptId ?? "<none>"}");

            PostToPage("openEditor", new
            {
                windowId = state.WindowId,
                shortId = state.ShortId,
                title = state.Title,
                code = state.Code,
                scriptId = state.ScriptId,
                workspaceId = state.WorkspaceId,
                scriptName = scriptName ?? title
            });
        }

        public static CodeEditorState GetEditorState(string windowId)
        {
            lock (EditorsLock)
            {
                return FindEditor(windowId);
            }
        }

        public static void SetEditorCode(string windowId, string code)
        {
            lock (EditorsLock)
            {
                FindEditor(windowId).Code = code ?? "";
                Activate(windowId);
            }

            PostToPage("editorSetCode", new { windowId, code = code ?? "" });
        }

        public static void MarkEditorSaved(string windowId, string code, string scriptId)
        {
            CodeEditorState state;
            lock (EditorsLock)
            {
                state = FindEditor(windowId);
                state.MarkSaved(code ?? "", scriptId, WorkspaceManager.ActiveWorkspaceId);
            }

            PostToPage("editorSaved", new { windowId, scriptId = state.ScriptId, workspaceId = state.WorkspaceId, code = state.Code });
        }

        /// <summary>
        /// Closes the editor. Unsaved code is only dropped when discardUnsaved is true; the result
        /// says whether any was.
        /// </summary>
        public static bool CloseEditor(string windowId, bool discardUnsaved)
        {
            bool hadUnsavedCode;
            lock (EditorsLock)
            {
                var state = FindEditor(windowId);
                hadUnsavedCode = state.HasUnsavedChanges;
                if (hadUnsavedCode && !discardUnsaved)
                {
                    throw new InvalidOperationException(
                        "The editor has unsaved changes. Save it first or close it with discard_unsaved=true.");
                }

                Editors.Remove(windowId);
                EditorOrder.Remove(windowId);
            }

            DebugLogger.Info($"[WebViewBridge] Editor closed | window={windowId} discardedUnsaved={hadUnsavedCode}");
            PostToPage("closeEditor", new { windowId });
            return hadUnsavedCode;
        }

        public static void ShowEditorExecutionResult(string windowId, string message, Dictionary<string, object> data = null, bool success = false)
        {
            PostToPage("editorExecutionResult", new
            {
                windowId,
                message,
                data = data ?? new Dictionary<string, object>(),
                success
            });
        }

        /// <summary>
        /// The editor the user worked in last, or null when none is open.
        /// </summary>
        public static WindowInfo GetActiveEditorWindowInfo()
        {
            lock (EditorsLock)
            {
                if (EditorOrder.Count == 0)
                    return null;

                var state = Editors[EditorOrder[EditorOrder.Count - 1]];
                return new WindowInfo
                {
                    WindowId = state.WindowId,
                    ShortId = state.ShortId,
                    Title = state.Title,
                    ScriptId = state.ScriptId ?? ""
                };
            }
        }

        private static CodeEditorState FindEditor(string windowId)
        {
            if (windowId == null || !Editors.TryGetValue(windowId, out var state))
                throw new KeyNotFoundException($"No code editor is open with window_id '{windowId}'.");
            return state;
        }

        private static void Activate(string windowId)
        {
            EditorOrder.Remove(windowId);
            EditorOrder.Add(windowId);
        }

        // ======================================================
        //  Page messages: editor
        // ======================================================

        /// <summary>
        /// The page reports one editor: { windowId, code?, title?, scriptId?, workspaceId?,
        /// closed? }. It answers every editor message with one and sends one when the user edits,
        /// focuses or closes an editor; an editor the page opened itself is registered here.
        /// </summary>
        public void HandleEditorResponse(string payloadJson)
        {
            var payload = ParsePayload(payloadJson);
            string windowId = (string)payload?["windowId"];
            if (string.IsNullOrEmpty(windowId))
            {
                DebugLogger.Warn("[WebViewBridge] editorResponse without windowId ignored");
                return;
            }

            lock (EditorsLock)
            {
                if ((bool?)payload["closed"] == true)
                {
                    Editors.Remove(windowId);
                    EditorOrder.Remove(windowId);
                    return;
                }

                string code = (string)payload["code"];
                if (!Editors.TryGetValue(windowId, out var state))
                {
                    state = new CodeEditorState
                    {
                        WindowId = windowId,
                        Title = "Untitled Script",
                        Code = code ?? "",
                        SavedCode = code ?? ""
                    };
                    Editors[windowId] = state;
                }

                if (code != null) state.Code = code;
                state.Title = (string)payload["title"] ?? state.Title;
                state.ScriptId = (string)payload["scriptId"] ?? state.ScriptId;
                state.WorkspaceId = (string)payload["workspaceId"] ?? state.WorkspaceId;
                Activate(windowId);
            }
        }

        /// <summary>
        /// The page saved a script: { scriptId, workspaceId?, windowId?, code? }. The editor it came
        /// from is marked saved, and the workspace cache is downloaded again so runs use the new
        /// code.
        /// </summary>
        public void HandleScriptSaved(string payloadJson)
        {
            var payload = ParsePayload(payloadJson);
            string windowId = (string)payload?["windowId"];
            string scriptId = (string)payload?["scriptId"];
            string workspaceId = (string)payload?["workspaceId"] ?? WorkspaceManager.ActiveWorkspaceId;

            if (!string.IsNullOrEmpty(windowId))
            {
                lock (EditorsLock)
                {
                    if (Editors.TryGetValue(windowId, out var state))
                        state.MarkSaved((string)payload["code"] ?? state.Code, scriptId, workspaceId);
                }
            }

            DebugLogger.Info($"[WebViewBridge] Script saved by page | scriptId={scriptId ?? "<none>"} workspace={workspaceId}");
            SyncWorkspaceThenSendScripts(workspaceId);
        }

        // ======================================================
        //  Page messages: scripts and runs
        // ======================================================

        /// <summary>
        /// Runs a listed script: { action } as SendScriptsToWeb lists it, or { workspaceId, scriptId }.
        /// </summary>
        public void HandleExecuteScript(string payloadJson)
        {
            var payload = ParsePayload(payloadJson);
            string action = (string)payload?["action"];
            string workspaceId = (string)payload?["workspaceId"];
            string scriptId = (string)payload?["scriptId"];
            if (string.IsNullOrEmpty(action))
                action = WorkspaceSyncService.BuildScriptIdAction(workspaceId, scriptId);

            var parameters = new JObject();
            if (!string.IsNullOrEmpty(workspaceId)) parameters["workspace_id"] = workspaceId;
            if (!string.IsNullOrEmpty(scriptId)) parameters["script_id"] = scriptId;

            QueueRun(action, parameters);
        }

        /// <summary>
        /// Runs the code of an editor: { windowId, code }. An editor holding a workspace script runs
        /// it by id with the editor's text as the snapshot CommandExecutor uses for WebView runs;
        /// any other editor runs through execute_code_window, which shows the result in it.
        /// </summary>
        public void HandleExecuteEditorCode(string payloadJson)
        {
            var payload = ParsePayload(payloadJson);
            string windowId = (string)payload?["windowId"];
            string code = (string)payload?["code"];

            CodeEditorState state;
            lock (EditorsLock)
            {
                state = FindEditor(windowId);
                if (code != null) state.Code = code;
                Activate(windowId);
            }

            if (!string.IsNullOrEmpty(state.ScriptId) && !string.IsNullOrEmpty(state.WorkspaceId))
            {
                QueueRun(
                    WorkspaceSyncService.BuildScriptIdAction(state.WorkspaceId, state.ScriptId),
                    new JObject
                    {
                        ["workspace_id"] = state.WorkspaceId,
                        ["script_id"] = state.ScriptId,
                        ["script_code"] = state.Code,
                        ["window_id"] = windowId
                    });
            }
            else
            {
                QueueRun("execute_code_window", new JObject
                {
                    ["window_id"] = windowId,
                    ["from_llm"] = false
                });
            }
        }

        /// <summary>
        /// Opens a listed script in an editor: { workspaceId?, scriptId?, name? }.
        /// </summary>
        public void HandleEditScript(string payloadJson)
        {
            var payload = ParsePayload(payloadJson);
            string workspaceId = (string)payload?["workspaceId"] ?? WorkspaceManager.ActiveWorkspaceId;
            string scriptId = (string)payload?["scriptId"];
            string name = (string)payload?["name"];

            if (OpenCachedScript(workspaceId, scriptId, name) == null)
            {
                DebugLogger.Warn($"[WebViewBridge] editScript: '{name ?? scriptId}' not found in workspace '{workspaceId}' cache");
                PostToPage("error", new { message = $"Script '{name ?? scriptId}' was not found." });
            }
        }

        /// <summary>
        /// Opens a script of a workspace's cache, found by id or name, in a new editor that saves
        /// back to it. Returns the editor's window id, or null when the cache has no such script.
        /// </summary>
        internal static string OpenCachedScript(string workspaceId, string scriptId, string name)
        {
            if (!WorkspaceSyncService.TryResolveCachedScript(
                    workspaceId, scriptId, name,
                    out string resolvedId, out string resolvedName, out string filePath))
                return null;

            string windowId = Guid.NewGuid().ToString();
            string code = File.ReadAllText(filePath, System.Text.Encoding.UTF8);
            OpenEditorInWeb(windowId, resolvedName, code, resolvedId, workspaceId, resolvedName);
            return windowId;
        }

        /// <summary>
        /// Opens a new editor with the New Tool template.
        /// </summary>
        public void HandleNewTool()
        {
            OpenEditorInWeb(Guid.NewGuid().ToString(), "New Human Tool", ScriptManagerPane.NewToolTemplate, null, null, null);
        }

        /// <summary>
        /// The page duplicated a script on the server; the active workspace is downloaded again.
        /// </summary>
        public void HandleScriptDuplicated()
        {
            SyncWorkspaceThenSendScripts(WorkspaceManager.ActiveWorkspaceId);
        }

        public void HandleRefresh()
        {
            SendScriptsToWeb(null);
            SendWorkspacesToWeb();
        }

        /// <summary>
        /// Writes the output of a run the page shows: { scriptName, log } to
        /// C:\GarbeRa\logs\scripts\&lt;name&gt;_&lt;time&gt;.log.
        /// </summary>
        public void HandleSaveScriptLog(string payloadJson)
        {
            var payload = ParsePayload(payloadJson);
            string scriptName = (string)payload?["scriptName"] ?? "script";
            string log = (string)payload?["log"] ?? "";

            string safeName = string.Concat(scriptName.Select(c => Path.GetInvalidFileNameChars().Contains(c) || c == '/' || c == '\\' ? '_' : c));
            string folder = Path.Combine(PluginPaths.RuntimeRoot, "logs", "scripts");
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, $"{safeName}_{DateTime.Now:yyyyMMdd_HHmmss}.log");
            File.WriteAllText(path, log, System.Text.Encoding.UTF8);

            DebugLogger.Info($"[WebViewBridge] Script log saved: {path}");
            PostToPage("scriptLogSaved", new { scriptName, path });
        }

        /// <summary>
        /// Lists the scripts of a workspace's cache folder (the active workspace when null), as
        /// the dockable pane lists them: manifest scripts under their names, then loose .py files.
        /// Each carries the action that runs it.
        /// </summary>
        public void SendScriptsToWeb(string workspaceId)
        {
            workspaceId = workspaceId ?? WorkspaceManager.ActiveWorkspaceId;
            // Loose files are keyed the way PythonScriptLoader keys them: "<folder>/<name>".
            string folderName = Path.GetFileName(PluginPaths.GetWorkspaceCacheFolder(workspaceId));
            var hotkeys = KeyboardListener.LoadBindings();
            var scripts = WorkspaceSyncService.ListCachedScripts(workspaceId)
                .Select(script => DescribeScript(script.ScriptId, script.Name, workspaceId, script.FilePath,
                    script.ScriptId != null
                        ? WorkspaceSyncService.BuildScriptIdAction(workspaceId, script.ScriptId)
                        : folderName + "/" + script.Name,
                    hotkeys))
                .ToList();

            PostToPage("scripts", new { workspaceId, scripts });
        }

        private static object DescribeScript(string scriptId, string name, string workspaceId, string filePath, string action, Dictionary<string, string> hotkeys)
        {
            string code = "";
            try { code = File.ReadAllText(filePath); } catch { }
            var toolMeta = FlowEditor.ToolMetaParser.ExtractToolMeta(code);

            return new
            {
                id = scriptId,
                name,
                workspaceId,
                action,
                description = ScriptManagerPane.ExtractDescription(code),
                tags = FlowEditor.ToolMetaParser.GetTags(toolMeta),
                hotkey = hotkeys.TryGetValue(name, out var key) ? key : ""
            };
        }

        /// <summary>
        /// Queues one WebView-originated command and raises the MCP event. Refusals and a failed
        /// raise end the run at once with scriptFinished carrying the error.
        /// </summary>
        private static void QueueRun(string action, JObject parameters)
        {
            string taskId = Guid.NewGuid().ToString();
            var command = new JObject
            {
                ["action"] = action,
                ["task_id"] = taskId,
                ["origin"] = "webview",
                ["parameters"] = parameters
            };

            if (!CommandExecutor.TryQueueCommand(command, out string reason))
            {
                DebugLogger.Warn($"[WebViewBridge] Run of '{action}' refused: {reason}");
                PostToPage("scriptFinished", new { action, error = "Another script is running (" + reason + ")." });
                return;
            }

            if (!MCPListenerCommand.TriggerExecution())
            {
                CommandExecutor.CancelQueuedCommand(taskId);
                DebugLogger.Error($"[WebViewBridge] Run of '{action}' could not be started");
                PostToPage("scriptFinished", new { action, error = "GarbeRa could not start the script." });
                return;
            }

            DebugLogger.Info($"[WebViewBridge] Run queued | action='{action}' task_id={taskId}");
        }

        // ======================================================
        //  Page messages: workspaces
        // ======================================================

        /// <summary>
        /// Posts the cached workspace list, with the active one flagged.
        /// </summary>
        public void SendWorkspacesToWeb()
        {
            PostToPage("workspaces", WorkspaceList(WorkspaceManager.CachedWorkspaces ?? new List<Models.WorkspaceInfo>(), WorkspaceManager.ActiveWorkspaceId));
        }

        /// <summary>
        /// The body of a "workspaces" message, as this bridge and select_workspace post it.
        /// </summary>
        internal static object WorkspaceList(IEnumerable<Models.WorkspaceInfo> workspaces, string activeId)
        {
            return workspaces.Select(w => new
            {
                id = w.WorkspaceId,
                name = w.Name,
                type = w.Type,
                role = w.CurrentUserRole,
                memberCount = w.MemberCount,
                isActive = w.WorkspaceId == activeId
            }).ToList();
        }

        /// <summary>
        /// { workspaceId }: makes it active, then downloads its scripts and lists them.
        /// </summary>
        public void HandleSwitchWorkspace(string payloadJson)
        {
            string workspaceId = (string)ParsePayload(payloadJson)?["workspaceId"];
            if (string.IsNullOrWhiteSpace(workspaceId))
                return;

            DebugLogger.Info($"[WebViewBridge] Switching to workspace: {workspaceId}");
            SwitchTo(workspaceId);
        }

        /// <summary>
        /// Makes the workspace active, lists the workspaces, then downloads its scripts and lists them.
        /// </summary>
        private void SwitchTo(string workspaceId)
        {
            WorkspaceManager.SetActiveWorkspace(workspaceId);
            SendWorkspacesToWeb();
            SyncWorkspaceThenSendScripts(workspaceId);
        }

        /// <summary>
        /// { name }: creates a team workspace and switches to it.
        /// </summary>
        public void HandleCreateWorkspace(string payloadJson)
        {
            string name = (string)ParsePayload(payloadJson)?["name"];
            if (string.IsNullOrWhiteSpace(name))
                return;

            RunInBackground("createWorkspace", async () =>
            {
                try
                {
                    string workspaceId = await WorkspaceManager.CreateWorkspaceAsync(name.Trim());
                    PostToPage("createWorkspaceResult", new { success = true, workspaceId, error = (string)null });
                    SwitchTo(workspaceId);
                }
                catch (Exception ex)
                {
                    DebugLogger.Error($"[WebViewBridge] Create workspace failed: {ex.Message}");
                    PostToPage("createWorkspaceResult", new { success = false, workspaceId = (string)null, error = ex.Message });
                }
            });
        }

        /// <summary>
        /// { workspaceId }: the page deleted or left a workspace. Its local cache goes, the
        /// personal workspace becomes active if it was the active one, and the list is reloaded.
        /// </summary>
        public void HandleWorkspaceRemoved(string payloadJson)
        {
            string workspaceId = (string)ParsePayload(payloadJson)?["workspaceId"];
            if (string.IsNullOrWhiteSpace(workspaceId))
                return;

            RunInBackground("workspaceRemoved", async () =>
            {
                WorkspaceManager.ForgetLocalWorkspace(workspaceId);

                try
                {
                    await WorkspaceManager.LoadUserWorkspacesAsync(SharedState.CurrentUserUid);
                }
                catch (Exception ex)
                {
                    DebugLogger.Warn($"[WebViewBridge] Workspace list reload failed: {ex.Message}");
                }

                SendWorkspacesToWeb();
                SendScriptsToWeb(null);
            });
        }

        /// <summary>
        /// { email, role, workspaceId? }: invites a member to the workspace (the active one when
        /// none is named).
        /// </summary>
        public void HandleInviteMember(string payloadJson)
        {
            var payload = ParsePayload(payloadJson);
            string email = (string)payload?["email"];
            string role = (string)payload?["role"];
            string workspaceId = (string)payload?["workspaceId"] ?? WorkspaceManager.ActiveWorkspaceId;

            RunInBackground("inviteMember", async () =>
            {
                try
                {
                    await WorkspaceManager.InviteMemberAsync(workspaceId, email, role);
                    PostToPage("inviteResult", new { success = true, email, error = (string)null });
                }
                catch (Exception ex)
                {
                    DebugLogger.Error($"[WebViewBridge] Invite failed: {ex.Message}");
                    PostToPage("inviteResult", new { success = false, email, error = ex.Message });
                }
            });
        }

        private void SyncWorkspaceThenSendScripts(string workspaceId)
        {
            RunInBackground("syncWorkspace", async () =>
            {
                await DownloadWorkspaceAsync(workspaceId);
                SendScriptsToWeb(workspaceId);
            });
        }

        /// <summary>
        /// A failed download is only logged; the list then shows what the cache holds.
        /// </summary>
        private static async Task DownloadWorkspaceAsync(string workspaceId)
        {
            try
            {
                await WorkspaceSyncService.DownloadWorkspaceScriptsAsync(workspaceId);
            }
            catch (Exception ex)
            {
                DebugLogger.Warn($"[WebViewBridge] Workspace sync error for '{workspaceId}': {ex.Message}");
            }
        }

        // ======================================================
        //  Page messages: hotkeys
        // ======================================================

        /// <summary>
        /// The page's hotkey map { scriptName: "K" } replaces hotkeys.json; a running listener
        /// reloads it.
        /// </summary>
        public void HandleSyncHotkeys(string payloadJson)
        {
            var map = ParsePayload(payloadJson)?.ToObject<Dictionary<string, string>>() ?? new Dictionary<string, string>();
            var hotkeys = map.Where(kv => !string.IsNullOrWhiteSpace(kv.Value))
                             .ToDictionary(kv => kv.Key, kv => kv.Value.Trim());

            Directory.CreateDirectory(Path.GetDirectoryName(KeyboardListener.HotkeysPath));
            File.WriteAllText(KeyboardListener.HotkeysPath, JsonConvert.SerializeObject(hotkeys, Formatting.Indented));
            DebugLogger.Info($"[WebViewBridge] hotkeys.json written ({hotkeys.Count} hotkeys)");

            if (KeyboardListener.IsRunning)
                KeyboardListener.ReloadConfiguration();
        }

        /// <summary>
        /// { enabled }: starts or stops the hotkey listener and posts its state.
        /// </summary>
        public void HandleToggleHotkeys(string payloadJson)
        {
            bool enabled = (bool?)ParsePayload(payloadJson)?["enabled"] ?? !KeyboardListener.IsRunning;

            if (enabled && !KeyboardListener.IsRunning)
            {
                var externalEvent = HotKeyManager.GetEvent();
                if (externalEvent != null)
                    KeyboardListener.Start(externalEvent);
                else
                    DebugLogger.Error("[WebViewBridge] Cannot start hotkeys: HotKeyManager has no ExternalEvent");
            }
            else if (!enabled && KeyboardListener.IsRunning)
            {
                KeyboardListener.Stop();
            }

            PostToPage("hotkeysState", new { enabled = KeyboardListener.IsRunning });
        }

        /// <summary>
        /// { suppressed }: while the web editor has focus, typed Ctrl+keys must not run scripts.
        /// </summary>
        public void HandleSetHotkeysSuppressed(string payloadJson)
        {
            KeyboardListener.IsSuppressed = (bool?)ParsePayload(payloadJson)?["suppressed"] ?? false;
        }

        // ======================================================
        //  Page messages: sign-in (the Loader's AuthenticationManager by reflection)
        // ======================================================

        /// <summary>
        /// { email, password }: signs in through the Loader.
        /// </summary>
        public void HandleLogin(string payloadJson)
        {
            var payload = ParsePayload(payloadJson);
            string email = (string)payload?["email"];
            string password = (string)payload?["password"];

            RunInBackground("login", async () =>
            {
                var (ok, error) = await InvokeLoaderSignInAsync("AuthenticateAsync", email, password);
                FinishSignIn(ok, error);
            });
        }

        /// <summary>
        /// { email, uid, idToken, refreshToken }: the page signed in itself; the Loader validates
        /// and adopts that session.
        /// </summary>
        public void HandleLoginSuccess(string payloadJson)
        {
            var payload = ParsePayload(payloadJson);
            string email = (string)payload?["email"];
            string uid = (string)payload?["uid"];
            string idToken = (string)payload?["idToken"];
            string refreshToken = (string)payload?["refreshToken"];

            RunInBackground("loginSuccess", async () =>
            {
                var (ok, error) = await InvokeLoaderSignInAsync("ApplyExternalLoginAsync", email, uid, idToken, refreshToken);
                FinishSignIn(ok, error);
            });
        }

        /// <summary>
        /// Signs in with the saved session: the one the Loader already holds (restored at start-up),
        /// else the Loader's persisted session (auth_session.dat).
        /// </summary>
        public void HandleCheckSavedCredentials()
        {
            RunInBackground("checkSavedCredentials", async () =>
            {
                var authType = SharedState.LoaderAssembly?.GetType("GarbeRa.AuthenticationManager");
                bool loaderSignedIn = (bool?)authType?.GetProperty("IsAuthenticated", BindingFlags.Public | BindingFlags.Static)?.GetValue(null) == true;
                if (loaderSignedIn)
                {
                    FinishSignIn(true, null);
                    return;
                }

                var (ok, error) = await InvokeLoaderSignInAsync("TryRestorePersistedSessionAsync");
                if (ok)
                {
                    FinishSignIn(true, null);
                }
                else
                {
                    DebugLogger.Info($"[WebViewBridge] No saved session restored: {error ?? "<none>"}");
                    PostUserInfo();
                }
            });
        }

        /// <summary>
        /// { idToken }: the page's session refreshed its ID token; Core's calls use the new one.
        /// </summary>
        public void HandleTokenRefreshed(string payloadJson)
        {
            string idToken = (string)ParsePayload(payloadJson)?["idToken"];
            if (string.IsNullOrEmpty(idToken) || !SharedState.IsAuthenticated)
                return;

            SharedState.AuthToken = idToken;
            DebugLogger.Info("[WebViewBridge] Auth token refreshed from page");
        }

        /// <summary>
        /// Signs out through the dockable pane's ClearSession, then shows the page the signed-out
        /// state.
        /// </summary>
        public void HandleLogout()
        {
            DebugLogger.Info("[WebViewBridge] Logout...");
            ScriptManagerPane.ClearSession();
            PostUserInfo();
            PostToPage("hotkeysState", new { enabled = KeyboardListener.IsRunning });
            DebugLogger.Info("[WebViewBridge] Logout completed");
        }

        /// <summary>
        /// Runs the Loader's installer update check and posts the version found ("" = none).
        /// </summary>
        public void HandleRequestUpdate()
        {
            RunInBackground("requestUpdate", async () =>
            {
                var method = SharedState.LoaderAssembly?.GetType("Application")
                    ?.GetMethod("TriggerInstallerUpdateCheck", BindingFlags.Public | BindingFlags.Static);
                string version = method == null ? "" : await (Task<string>)method.Invoke(null, null) ?? "";
                PostToPage("updateStatus", new { available = !string.IsNullOrWhiteSpace(version), version });
            });
        }

        /// <summary>
        /// Calls a Loader AuthenticationManager method returning Task&lt;(bool Ok, string ErrorMessage)&gt;.
        /// </summary>
        private static async Task<(bool Ok, string ErrorMessage)> InvokeLoaderSignInAsync(string methodName, params object[] args)
        {
            var method = SharedState.LoaderAssembly?.GetType("GarbeRa.AuthenticationManager")
                ?.GetMethod(methodName, BindingFlags.Public | BindingFlags.Static);
            if (method == null)
                return (false, "GarbeRa sign-in is not available.");

            return await (Task<(bool, string)>)method.Invoke(null, args);
        }

        /// <summary>
        /// After a Loader sign-in: Core takes over the Loader's session (which queues the
        /// post-login start through PostLoginInitializer), follows the Loader's token refreshes,
        /// and the page gets the user, workspaces and scripts.
        /// </summary>
        private void FinishSignIn(bool ok, string error)
        {
            if (ok)
            {
                var loaderAssembly = SharedState.LoaderAssembly;
                CoreInitializer.ApplyAuthenticatedSessionFromLoader(loaderAssembly);
                ok = SharedState.IsAuthenticated;
                if (!ok) error = "The signed-in session could not be applied.";
            }

            DebugLogger.Info($"[WebViewBridge] Sign-in finished | ok={ok} error='{error ?? "<none>"}'");
            PostToPage("loginResult", new { success = ok, error });
            PostUserInfo();
            if (!ok)
                return;

            SendWorkspacesToWeb();
            SyncWorkspaceThenSendScripts(WorkspaceManager.ActiveWorkspaceId);
        }

        private static void PostUserInfo()
        {
            PostToPage("userInfo", new
            {
                email = SharedState.CurrentUserEmail ?? "",
                uid = SharedState.CurrentUserUid ?? "",
                isAuthenticated = SharedState.IsAuthenticated
            });
        }

        // ======================================================
        //  Helpers
        // ======================================================

        private static JObject ParsePayload(string payloadJson)
        {
            if (string.IsNullOrWhiteSpace(payloadJson))
                return null;
            return JToken.Parse(payloadJson) as JObject;
        }

        /// <summary>
        /// Page messages arrive on the UI thread; server work runs off it and reports its own
        /// failures.
        /// </summary>
        private static void RunInBackground(string operation, Func<Task> work)
        {
            Task.Run(async () =>
            {
                try
                {
                    await work();
                }
                catch (Exception ex)
                {
                    DebugLogger.Error($"[WebViewBridge] {operation} failed: {ex.GetType().Name}: {ex.Message}");
                    PostToPage("error", new { operation, message = ex.Message });
                }
            });
        }

        /// <summary>
        /// Tells the page through the open pane; with no pane there is no page to tell.
        /// </summary>
        private static void PostToPage(string type, object data)
        {
            var pane = WebViewScriptManagerPane._instance;
            if (pane == null)
            {
                DebugLogger.Info($"[WebViewBridge] '{type}' not posted: WebView pane is not open");
                return;
            }

            pane.PostMessage(type, data);
        }
    }
}
