/*
 * Tracks which workspace is active and keeps a cached list of the user's workspaces. It also wraps
 * the backend calls that create and delete workspaces and manage their members. The active id is
 * held in a static field and backed by a JSON state file, which also stores per-workspace
 * last-sync times. Reading the active id falls back to the file and then to the current user's
 * uid. Workspace lists are built by ParseWorkspacesFromMe from the GET /me response. Create and
 * delete refresh that cache afterwards and ignore backend failures of the refresh.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using GarbeRa.Models;

namespace GarbeRa.Services
{
    public static class WorkspaceManager
    {
        /// <summary>
        /// In-memory active workspace id; null means not yet resolved, which makes the
        /// ActiveWorkspaceId getter consult the state file.
        /// </summary>
        private static string _activeWorkspaceId;
        /// <summary>
        /// Last workspace list assigned by SetCachedWorkspaces, LoadUserWorkspacesAsync or a
        /// refresh; null before any of these, which is why readers use the null-conditional
        /// operator on it.
        /// </summary>
        private static List<WorkspaceInfo> _cachedWorkspaces;

        // Disk persistence for the active workspace.
        private static string StateFilePath
        {
            get { return PluginPaths.SessionWorkspaceStatePath; }
        }

        /// <summary>
        /// Resolves in order: the field, the persisted "activeWorkspaceId", the current user's uid,
        /// then the literal "unknown". A fallback result is cached in the field but not written to
        /// the file.
        /// </summary>
        public static string ActiveWorkspaceId
        {
            get
            {
                // Once the field is set, the state file is no longer read, so later edits to the
                // file are not seen by this getter.
                if (_activeWorkspaceId != null) return _activeWorkspaceId;
                string persisted = ReadStateValue("activeWorkspaceId");
                if (string.IsNullOrEmpty(persisted))
                {
                    string uid = SharedState.CurrentUserUid;
                    persisted = !string.IsNullOrEmpty(uid) ? uid : "unknown";
                }
                _activeWorkspaceId = persisted;
                return _activeWorkspaceId;
            }
        }

        /// <summary>
        /// Updates the field and the state file together; a failed write is only logged, so the
        /// in-memory value can differ from disk.
        /// </summary>
        public static void SetActiveWorkspace(string workspaceId)
        {
            _activeWorkspaceId = workspaceId;
            WriteStateValue("activeWorkspaceId", workspaceId);
            DebugLogger.Info($"[WorkspaceManager] Active workspace set to {workspaceId} | session={PluginPaths.SessionId}");
        }

        // Accessor for the cached workspace list.
        public static List<WorkspaceInfo> CachedWorkspaces => _cachedWorkspaces;

        /// <summary>
        /// Null entries are dropped, and a null sequence gives an empty list. An explicit id wins;
        /// otherwise the first workspace is picked only when the field is empty. Nothing is written
        /// to disk here.
        /// </summary>
        public static void SetCachedWorkspaces(IEnumerable<WorkspaceInfo> workspaces, string activeWorkspaceId = null)
        {
            _cachedWorkspaces = workspaces?.Where(w => w != null).ToList() ?? new List<WorkspaceInfo>();

            if (!string.IsNullOrWhiteSpace(activeWorkspaceId))
            {
                _activeWorkspaceId = activeWorkspaceId;
            }
            else if (_cachedWorkspaces.Count > 0 && string.IsNullOrWhiteSpace(_activeWorkspaceId))
            {
                // Example: cache [A, B], no argument, field null gives active A. The field is
                // checked directly, so a persisted id that has not been loaded yet does not
                // prevent this.
                _activeWorkspaceId = _cachedWorkspaces[0].WorkspaceId;
            }
        }

        // Intentionally a no-op.
        public static Task EnsurePersonalWorkspaceAsync(string uid)
        {
            // Returns an already completed task so callers can await it without any work being
            // done.
            return Task.CompletedTask;
        }

        // ── Load workspaces ──────────────────────────────────────────

        public static async Task<List<WorkspaceInfo>> LoadUserWorkspacesAsync(string uid)
        {
            DebugLogger.Info($"[WorkspaceManager] LoadUserWorkspacesAsync start (via /api/me) | session={PluginPaths.SessionId}");

            // An exception from the request propagates to the caller before the cache is touched.
            JObject me = await BackendApiClient.RequestAsync("GET", "/me");
            List<WorkspaceInfo> workspaces = ParseWorkspacesFromMe(me);
            _cachedWorkspaces = workspaces;

            DebugLogger.Info($"[WorkspaceManager] loaded workspaces count={workspaces.Count}");

            // Validate saved active workspace is still in the list; persisted
            // value wins, otherwise the first workspace is the fallback.
            string persistedActiveWorkspaceId = ReadStateValue("activeWorkspaceId");

            // Example: persisted "B" with list [A, B] keeps B, with no write. Persisted "C" that
            // is no longer listed makes A active and writes it. An empty list leaves the field as
            // it was.
            if (!string.IsNullOrEmpty(persistedActiveWorkspaceId)
                && workspaces.Any(w => w.WorkspaceId == persistedActiveWorkspaceId))
            {
                // Assigned directly because the file already holds this value.
                _activeWorkspaceId = persistedActiveWorkspaceId;
            }
            else if (workspaces.Count > 0)
            {
                SetActiveWorkspace(workspaces[0].WorkspaceId);
            }

            return workspaces;
        }

        /// <summary>
        /// Parses workspace entries from /api/me response.
        /// Combines the top-level workspaces array with usage.workspaces (member counts).
        /// </summary>
        private static List<WorkspaceInfo> ParseWorkspacesFromMe(JObject me)
        {
            var result = new List<WorkspaceInfo>();
            // A null response, or one without a workspaces array, gives an empty list rather than
            // an exception.
            if (me == null) return result;

            JArray wsArray = me["workspaces"] as JArray;
            // usage.workspaces is an object keyed by workspace id, looked up per entry below.
            JObject usageWs = me["usage"]?["workspaces"] as JObject;
            if (wsArray == null) return result;

            foreach (JObject w in wsArray.OfType<JObject>())
            {
                string id = (string)w["id"];
                // Entries without an id are skipped, since the id keys the usage lookup, the
                // last-sync state and the cache folder.
                if (string.IsNullOrWhiteSpace(id)) continue;

                // Defaults to 1 when there is no usage entry or its members value is null;
                // {"members": 4} gives 4.
                int memberCount = 1;
                JObject usageEntry = usageWs?[id] as JObject;
                if (usageEntry != null && usageEntry["members"] != null)
                {
                    memberCount = usageEntry["members"].Value<int?>() ?? 1;
                }

                string role = (string)w["role"] ?? "guest";

                // Name falls back to the id and Type to "team". LastSync rereads the state file
                // once for each workspace.
                result.Add(new WorkspaceInfo
                {
                    WorkspaceId = id,
                    Name = (string)w["name"] ?? id,
                    Type = (string)w["type"] ?? "team",
                    CurrentUserRole = role,
                    MemberCount = memberCount,
                    LastSync = ReadLastSync(id)
                });
            }

            return result;
        }

        /// <summary>
        /// Refreshes cached workspace data from /api/me. Backend failures are logged and rethrown.
        /// </summary>
        private static async Task RefreshWorkspacesFromMeAsync()
        {
            try
            {
                JObject me = await BackendApiClient.RequestAsync("GET", "/me");
                // The cache is replaced only after a successful response; on failure the old list
                // remains.
                _cachedWorkspaces = ParseWorkspacesFromMe(me);
            }
            catch (BackendApiException ex)
            {
                // Rethrown so each caller decides; create and delete swallow it, while
                // GetCurrentUserRoleAsync lets it propagate.
                DebugLogger.Warn($"[WorkspaceManager] Workspace refresh failed with {ex.Code}");
                throw;
            }
        }

        // ── Create workspace ─────────────────────────────────────────

        public static async Task<string> CreateWorkspaceAsync(string name)
        {
            // A new GUID in "N" format (32 hex digits, no hyphens) is passed as the fourth
            // argument on every call.
            JObject created = await BackendApiClient.RequestAsync("POST", "/v1/workspaces", new JObject { ["name"] = name }, Guid.NewGuid().ToString("N"));
            string id = (string)created["workspace"]?["id"];
            // Throws before any local folder is created, so a bad response leaves no cache folder
            // behind.
            if (string.IsNullOrEmpty(id)) throw new InvalidOperationException("The backend response did not include a workspace id.");
            string cacheFolder = PluginPaths.GetWorkspaceCacheFolder(id);
            // CreateDirectory does nothing if the folder already exists.
            Directory.CreateDirectory(cacheFolder);

            // Only BackendApiException is swallowed; after it the cache may not yet list the new
            // workspace.
            try { await RefreshWorkspacesFromMeAsync(); }
            catch (BackendApiException) { /* don't fail creation if list refresh fails */ }

            DebugLogger.Info($"[WorkspaceManager] Created team workspace via API: {id}");
            return id;
        }

        // ── Delete workspace ─────────────────────────────────────────

        public static async Task DeleteWorkspaceAsync(string workspaceId)
        {
            // The status of the DELETE response is only logged; "deleting" is shown when it is
            // absent.
            JObject status = await BackendApiClient.RequestAsync("DELETE", $"/v1/workspaces/{workspaceId}");
            DebugLogger.Info($"[WorkspaceManager] Deletion started for {workspaceId}: {(string)status["status"] ?? "deleting"}");

            // Drive deletion until done - keep posting chunks until "deleted".
            int sweeps = 0;
            while (true)
            {
                // Capped at 10,000 chunk requests; exceeding it throws before
                // ForgetLocalWorkspace, so the local folder and active id remain.
                if (++sweeps > 10_000) throw new InvalidOperationException("Workspace deletion did not converge.");
                // The fourth argument follows the sweep counter: "chunk-1", "chunk-2", and so on.
                JObject chunk = await BackendApiClient.RequestAsync("POST", $"/v1/workspaces/{workspaceId}/deletion-chunk", new JObject(), "chunk-" + sweeps);
                string chunkStatus = (string)chunk["status"] ?? "deleting";
                // Only the exact status "deleted" ends the loop; a missing status counts as
                // "deleting".
                if (chunkStatus == "deleted") break;
                DebugLogger.Info($"[WorkspaceManager] Deletion chunk done; {(int?)chunk["remaining"] ?? 0} scripts remain");
            }

            // Local cleanup runs only after the backend reports the deletion as finished.
            ForgetLocalWorkspace(workspaceId);

            try { await RefreshWorkspacesFromMeAsync(); }
            catch (BackendApiException) { }

            DebugLogger.Info($"[WorkspaceManager] Deleted workspace via API: {workspaceId}");
        }

        /// <summary>
        /// Local cleanup after a workspace is gone: its cache folder is deleted, and the user's
        /// personal workspace becomes active if it was the active one.
        /// </summary>
        public static void ForgetLocalWorkspace(string workspaceId)
        {
            string cacheFolder = PluginPaths.GetWorkspaceCacheFolder(workspaceId);
            if (Directory.Exists(cacheFolder)) Directory.Delete(cacheFolder, true);
            // Compared through the getter, which may load the id from the file. If it matches, the
            // user's uid becomes active and is persisted.
            if (ActiveWorkspaceId == workspaceId)
                SetActiveWorkspace(SharedState.CurrentUserUid);
        }

        // ── Member role ──────────────────────────────────────────────

        public static async Task<string> GetCurrentUserRoleAsync(string workspaceId)
        {
            // A cache hit returns without a network call, so the role can be stale until the next
            // refresh.
            WorkspaceInfo cached = _cachedWorkspaces?.FirstOrDefault(w => w.WorkspaceId == workspaceId);
            if (cached != null) return cached.CurrentUserRole;

            // On a miss the list is refreshed from /me, and a BackendApiException propagates; a
            // workspace still not found yields "guest".
            await RefreshWorkspacesFromMeAsync();
            WorkspaceInfo ws = _cachedWorkspaces?.FirstOrDefault(w => w.WorkspaceId == workspaceId);
            return ws?.CurrentUserRole ?? "guest";
        }

        // ── Member management ────────────────────────────────────────

        public static async Task InviteMemberAsync(string workspaceId, string email, string role)
        {
            JObject result = await BackendApiClient.RequestAsync("POST", $"/v1/workspaces/{workspaceId}/invites", new JObject { ["email"] = email, ["role"] = role }, Guid.NewGuid().ToString("N"));
            // The invite id is read from invite.id in the response and logged as "<missing>" when
            // absent.
            DebugLogger.Info($"[WorkspaceManager] Invited member via API to {workspaceId} as {role} (invite {(string)result["invite"]?["id"] ?? "<missing>"})");
        }

        public static async Task AcceptPendingInvitesAsync(string email)
        {
            // Accepts every pending invite listed by the backend.
            try
            {
                // Every exception is caught and logged below, so nothing reaches the caller. A
                // failure on one invite stops the loop and leaves the remaining invites
                // unaccepted.
                JObject invitesResponse = await BackendApiClient.RequestAsync("GET", "/v1/invites");
                if (invitesResponse["invites"] is JArray invites)
                {
                    foreach (JObject invite in invites.OfType<JObject>())
                    {
                        string inviteId = (string)invite["id"];
                        if (string.IsNullOrWhiteSpace(inviteId)) continue;
                        // The fourth argument is derived from the invite id, as "invite-accept-"
                        // followed by that id.
                        await BackendApiClient.RequestAsync("POST", $"/v1/invites/{inviteId}/accept", new JObject(), "invite-accept-" + inviteId);
                        DebugLogger.Info($"[WorkspaceManager] Accepted invite {inviteId} → workspace {(string)invite["workspaceId"] ?? "<missing>"}");
                    }
                }
            }
            catch (BackendApiException ex)
            {
                DebugLogger.Info($"[WorkspaceManager] Invitation handling failed with {ex.Code}");
            }
            catch (Exception ex)
            {
                DebugLogger.Info($"[WorkspaceManager] Error accepting invites: {ex.Message}");
            }
        }

        /// <summary>Lists a workspace's members via /v1/workspaces/&lt;id&gt;/members.</summary>
        public static async Task<List<WorkspaceMember>> LoadWorkspaceMembersAsync(string workspaceId)
        {
            JObject result = await BackendApiClient.RequestAsync("GET", $"/v1/workspaces/{workspaceId}/members");
            var members = new List<WorkspaceMember>();
            // A missing or non-array members value gives an empty list; uid, email and role may
            // each be null.
            if (result["members"] is JArray items)
            {
                foreach (JObject m in items.OfType<JObject>())
                {
                    members.Add(new WorkspaceMember { Uid = (string)m["uid"], Email = (string)m["email"], Role = (string)m["role"] });
                }
            }
            DebugLogger.Info($"[WorkspaceManager] Loaded {members.Count} members of {workspaceId} via API");
            return members;
        }

        /// <summary>Removes a member via /v1/workspaces/&lt;id&gt;/members/&lt;uid&gt;.</summary>
        public static async Task RemoveMemberAsync(string workspaceId, string memberUid)
        {
            await BackendApiClient.RequestAsync("DELETE", $"/v1/workspaces/{workspaceId}/members/{memberUid}");
            DebugLogger.Info($"[WorkspaceManager] Removed member via API from {workspaceId}");
        }

        /// <summary>Changes a member's role.</summary>
        public static async Task ChangeMemberRoleAsync(string workspaceId, string memberUid, string newRole)
        {
            // The response is discarded, and unlike the other member calls this one writes no log
            // entry.
            await BackendApiClient.RequestAsync("PATCH", $"/v1/workspaces/{workspaceId}/members/{memberUid}", new JObject { ["role"] = newRole });
        }

        /// <summary>Transfers ownership to another member via API.</summary>
        public static async Task TransferOwnershipAsync(string workspaceId, string newOwnerUid)
        {
            // A new GUID in "N" format is passed as the fourth argument, as in the other POST
            // calls.
            await BackendApiClient.RequestAsync("POST", $"/v1/workspaces/{workspaceId}/transfer-ownership", new JObject { ["newOwnerUid"] = newOwnerUid }, Guid.NewGuid().ToString("N"));
            DebugLogger.Info($"[WorkspaceManager] Transferred ownership of {workspaceId} via API");
        }

        // ── Sync-time helpers ────────────────────────────────────────

        private static string ReadStateValue(string key)
        {
            try
            {
                // A missing file, a read error or malformed JSON all return null, the same as a
                // missing key.
                if (!File.Exists(StateFilePath)) return null;
                string json = File.ReadAllText(StateFilePath);
                // Values are read as the text stored, so a round-trip time keeps its "Z" and
                // fractional seconds.
                JObject obj = JsonConvert.DeserializeObject<JObject>(json, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
                return obj[key]?.ToString();
            }
            catch { return null; }
        }

        /// <summary>
        /// Reads, modifies and rewrites the whole file so that other keys, such as the active id
        /// and lastSync_ entries, are kept.
        /// </summary>
        private static void WriteStateValue(string key, string value)
        {
            try
            {
                JObject obj;
                if (File.Exists(StateFilePath))
                {
                    string existing = File.ReadAllText(StateFilePath);
                    obj = JObject.Parse(existing);
                }
                else
                {
                    obj = new JObject();
                }
                obj[key] = value;
                // Creates the parent folder before the first write.
                Directory.CreateDirectory(Path.GetDirectoryName(StateFilePath));
                File.WriteAllText(StateFilePath, obj.ToString());
            }
            catch (Exception ex)
            {
                // Errors are logged and not thrown, so callers continue with their in-memory
                // state.
                DebugLogger.Info($"[WorkspaceManager] Error writing state: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns DateTime.MinValue when the key is missing or unparseable. With default styles, a
        /// stored "Z" time is returned converted to local time.
        /// </summary>
        private static DateTime ReadLastSync(string workspaceId)
        {
            try
            {
                string val = ReadStateValue("lastSync_" + workspaceId);
                if (val != null && DateTime.TryParse(val, out var dt)) return dt;
            }
            catch { }
            return DateTime.MinValue;
        }

        public static void WriteLastSync(string workspaceId, DateTime dt)
        {
            // Stored as UTC in round-trip "o" format; for example, 14:30 local at UTC+2 is stored
            // with time T12:30:00.0000000Z.
            WriteStateValue("lastSync_" + workspaceId, dt.ToUniversalTime().ToString("o"));
        }
    }
}
