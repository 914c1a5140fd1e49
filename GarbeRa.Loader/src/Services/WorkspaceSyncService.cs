/*
 * Keeps a per-workspace local cache of Python scripts in step with Firestore and sends script
 * saves and deletions through a backend API. A background startup sync for a uid walks the cached
 * workspaces and calls DownloadWorkspaceScriptsAsync for each one. That call writes each remote
 * script to a file named from its document ID, rebuilds the manifest, deletes stale .py files and
 * rewrites the name-to-ID mapping file. Upload and delete resolve the script ID by name (manifest
 * first, then mapping file), call the backend, and then update the cache file, manifest and
 * mapping so later lookups see the change. Action strings built around ScriptIdActionSegment carry
 * a workspace and script ID, which TryResolveCachedScript turns back into a cached file path.
 */
using System.Threading.Tasks;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace GarbeRa.Services
{
    public static class WorkspaceSyncService
    {
        /// <summary>
        /// Marker placed between workspace and script ID in action strings; for example
        /// BuildScriptIdAction("ws1", "abc") gives "ws1/__script_id__/abc".
        /// </summary>
        public const string ScriptIdActionSegment = "__script_id__";
        /// <summary>
        /// Guards every read and write of StartupSyncInProgress, because HashSet is not thread-safe
        /// and the set is touched from the caller's thread and from pool threads.
        /// </summary>
        private static readonly object StartupSyncLock = new object();
        /// <summary>
        /// Holds the uids whose background startup sync is still running, so a second start for the
        /// same uid returns at once instead of syncing twice.
        /// </summary>
        private static readonly HashSet<string> StartupSyncInProgress = new HashSet<string>();

        public static void StartSyncOnStartupInBackground(string uid)
        {
            // A blank uid starts nothing and logs nothing.
            if (string.IsNullOrWhiteSpace(uid)) return;

            lock (StartupSyncLock)
            {
                // Add returns false when the uid is already present; doing the check and the
                // insert under one lock keeps two concurrent callers from both starting a sync.
                if (!StartupSyncInProgress.Add(uid))
                {
                    DebugLogger.Info("[WorkspaceSyncService] Startup sync already running for " + uid);
                    return;
                }
            }

            DebugLogger.Info("[WorkspaceSyncService] Starting startup sync in background for " + uid);
            // The task is not returned, so the caller cannot await it; every exception is caught
            // inside so none goes unobserved.
            Task.Run(async () =>
            {
                try
                {
                    await SyncOnStartupAsync(uid);
                    DebugLogger.Info("[WorkspaceSyncService] Startup sync completed for " + uid);
                }
                catch (Exception ex)
                {
                    DebugLogger.Info("[WorkspaceSyncService] Background startup sync error: " + ex.Message);
                }
                finally
                {
                    // Runs even after a failure, so the uid is always released and a later call
                    // can start a new sync for it.
                    lock (StartupSyncLock)
                    {
                        StartupSyncInProgress.Remove(uid);
                    }
                }
            });
        }
        
        /// <summary>
        /// Call this at Revit startup to download scripts for all joined workspaces
        /// </summary>
        public static async Task SyncOnStartupAsync(string uid)
        {
            try
            {
                // A null or empty cached list ends the sync with only a log line; nothing is
                // fetched to build that list here.
                var workspaces = WorkspaceManager.CachedWorkspaces;
                if (workspaces == null || workspaces.Count == 0)
                {
                    DebugLogger.Info("[WorkspaceSyncService] No cached workspaces, skipping startup sync");
                    return;
                }
                
                foreach (var ws in workspaces)
                {
                    // Each workspace has its own try, so one workspace whose download throws
                    // (DownloadWorkspaceScriptsAsync rethrows) is logged and the loop moves on to
                    // the next.
                    try
                    {
                        DebugLogger.Info("[WorkspaceSyncService] Syncing scripts for workspace: " + ws.Name);
                        await DownloadWorkspaceScriptsAsync(ws.WorkspaceId);
                        
                        // Runs only for the workspace of type "personal" whose ID equals the uid,
                        // and only after its scripts downloaded without throwing.
                        if (ws.Type == "personal" && ws.WorkspaceId == uid)
                        {
                            await EnsurePersonalWorkspaceSeedAsync(uid);
                        }
                    }
                    catch (Exception ex)
                    {
                        DebugLogger.Error("[WorkspaceSyncService] Startup sync failed for workspace " + ws.WorkspaceId + ": " + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                // The outer catch logs at Info level, so callers of SyncOnStartupAsync never see
                // an exception from it.
                DebugLogger.Info("[WorkspaceSyncService] SyncOnStartup error: " + ex.Message);
            }
        }
        
        /// <summary>
        /// Download scripts from Firestore and save to local workspace cache folder
        /// </summary>
        public static async Task DownloadWorkspaceScriptsAsync(string workspaceId)
        {
            try
            {
                string localFolder = PluginPaths.GetWorkspaceCacheFolder(workspaceId);
                // The folder is created before listing, so the cleanup pass and the manifest save
                // below always have a folder to work in.
                Directory.CreateDirectory(localFolder);
                
                var scripts = await FirestoreClient.ListDocumentsAsync($"workspaces/{workspaceId}/scripts");
                // A null response throws instead of being read as an empty list; an empty list
                // would leave remoteFileNames empty and the cleanup pass would delete every cached
                // .py file.
                if (scripts == null)
                {
                    throw new InvalidOperationException("Firestore returned no script response for workspace '" + workspaceId + "'.");
                }
                
                // Keyed by display name with ordinal comparison; when two remote scripts share a
                // name, the one listed later wins.
                var idMapping = new Dictionary<string, string>(StringComparer.Ordinal);
                // Rebuilt from scratch on every sync; the previous manifest is consulted only when
                // a script's file write fails.
                var manifest = new Dictionary<string, WorkspaceScriptManifestEntry>(StringComparer.Ordinal);
                var previousManifest = WorkspaceScriptManifestStore.Load(localFolder);
                // Case-insensitive, so the cleanup pass does not delete a cached file whose name
                // differs from the remote one only in letter case.
                var remoteFileNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                int failedScripts = 0;

                foreach (var script in scripts)
                {
                    string name = script.ContainsKey("name") ? script["name"]?.ToString() : null;
                    // Only a null code skips the script; an empty string is accepted and written
                    // as an empty file.
                    string code = script.ContainsKey("code") ? script["code"]?.ToString() : null;
                    string docId = ExtractDocumentId(script);

                    // A skipped script never enters remoteFileNames, so a cached file it had is
                    // not protected from the cleanup pass below.
                    if (string.IsNullOrWhiteSpace(name) || code == null || string.IsNullOrWhiteSpace(docId))
                    {
                        DebugLogger.Warn(
                            "[WorkspaceSyncService] Skipping malformed script workspaceId=" + workspaceId +
                            " scriptId=" + (docId ?? "<missing>") +
                            " name='" + (name ?? "<missing>") + "'");
                        continue;
                    }

                    try
                    {
                        string fileName = WorkspaceScriptManifestStore.GetPhysicalFileName(docId);
                        string filePath = Path.Combine(localFolder, fileName);
                        // Overwrites any existing file unconditionally, so local edits to a cached
                        // file are replaced by the remote code.
                        File.WriteAllText(filePath, code, System.Text.Encoding.UTF8);

                        manifest[docId] = new WorkspaceScriptManifestEntry
                        {
                            Name = name,
                            File = fileName
                        };
                        // The name mapping is recorded only after the write succeeds.
                        idMapping[name] = docId;
                        remoteFileNames.Add(fileName);
                    }
                    catch (Exception scriptEx)
                    {
                        // A failed write is counted and logged but does not abort the rest of the
                        // workspace.
                        failedScripts++;
                        DebugLogger.Error(
                            "[WorkspaceSyncService] Script cache write failed workspaceId=" + workspaceId +
                            " scriptId=" + docId + " name='" + name + "': " + scriptEx.Message);

                        // Retain a prior complete copy when one exists.
                        if (previousManifest.TryGetValue(docId, out WorkspaceScriptManifestEntry previousEntry))
                        {
                            // A retained entry goes back into the manifest and is protected from
                            // cleanup, but it is not added to idMapping. Its name then survives
                            // only through the manifest, which GetScriptIdByName checks first.
                            string previousPath = Path.Combine(localFolder, previousEntry.File);
                            if (File.Exists(previousPath))
                            {
                                manifest[docId] = previousEntry;
                                remoteFileNames.Add(previousEntry.File);
                            }
                        }
                    }
                }
                
                // Cleanup: Remove local files that no longer exist in Firestore
                var existingLocalFiles = Directory.GetFiles(localFolder, "*.py");
                // Only *.py files are considered, so the manifest and the _script_ids.json mapping
                // file are never removed here. Legacy files named after a script are also deleted
                // whenever their name is not a current physical file name.
                foreach (string existingFile in existingLocalFiles)
                {
                    string existingName = Path.GetFileName(existingFile);
                    if (!remoteFileNames.Contains(existingName))
                    {
                        File.Delete(existingFile);
                        DebugLogger.Info(
                            "[WorkspaceSyncService] Removed stale local cache file '" + existingName +
                            "' for " + workspaceId + " | session=" + PluginPaths.SessionId);
                    }
                }

                // Both files are saved only after cleanup. The mapping file is replaced as a
                // whole, so names absent from this run are dropped from it.
                WorkspaceScriptManifestStore.Save(localFolder, manifest);
                SaveScriptIdMapping(workspaceId, idMapping);
                
                // Store last sync timestamp in this workspace cache
                WorkspaceManager.WriteLastSync(workspaceId, DateTime.UtcNow);
                
                // The count includes entries retained from the previous manifest after a failed
                // write.
                DebugLogger.Info(
                    $"[WorkspaceSyncService] Downloaded {manifest.Count} scripts for {workspaceId} " +
                    "using ID-backed cache files | session=" + PluginPaths.SessionId);

                if (failedScripts > 0)
                {
                    DebugLogger.Warn(
                        $"[WorkspaceSyncService] Workspace {workspaceId} completed with " +
                        $"{failedScripts} isolated script cache error(s)");
                }
            }
            catch (Exception ex)
            {
                DebugLogger.Error("[WorkspaceSyncService] Download error for " + workspaceId + ": " + ex.GetType().Name + ": " + ex.Message);
                // Rethrown after logging so the per-workspace catch in SyncOnStartupAsync can
                // record the failure; the last-sync time is not written in that case.
                throw;
            }
        }
        
        /// <summary>
        /// Upload script to Firestore
        /// </summary>
        public static async Task<string> UploadScriptAsync(string workspaceId, string scriptName, string code, string uid)
        {
            // Passes no preferred ID, so the target is found by name; if the name is unknown, a
            // new script is created.
            return await UploadScriptAsync(workspaceId, scriptName, code, uid, null);
        }

        private static async Task<string> UploadScriptAsync(string workspaceId, string scriptName, string code, string uid, string preferredScriptId)
        {
            // A preferred ID wins; otherwise the ID comes from the local manifest or mapping, and
            // null means the script does not exist yet.
            string scriptId = !string.IsNullOrWhiteSpace(preferredScriptId)
                ? preferredScriptId
                : GetScriptIdByName(workspaceId, scriptName);
            var payload = new JObject
            {
                ["name"] = scriptName,
                ["description"] = ExtractDescription(code),
                ["code"] = code
            };

            // A fresh key is made on every call, so two separate calls with the same content are
            // sent as two distinct requests.
            string idempotencyKey = Guid.NewGuid().ToString("N");
            JObject result;
            if (!string.IsNullOrEmpty(scriptId))
            {
                var existing = await FirestoreClient.GetDocumentAsync($"workspaces/{workspaceId}/scripts/{scriptId}");
                // Sends the version currently stored in Firestore as the expected version, or 0
                // when the document or its version field is missing; Convert.ToInt32 throws if the
                // field is not numeric.
                payload["expectedVersion"] = existing != null && existing.ContainsKey("version") ? Convert.ToInt32(existing["version"]) : 0;
                result = await BackendApiClient.RequestAsync("PATCH", $"/v1/scripts/{workspaceId}/{scriptId}", payload, idempotencyKey);
                // Backend may assign an ID (e.g. if originally found by name)
                string serverId = (string)result["script"]?["id"];
                // The ID returned by the server replaces the local one, and it is the ID used for
                // the cache file name and mapping below.
                if (!string.IsNullOrEmpty(serverId)) scriptId = serverId;
            }
            else
            {
                result = await BackendApiClient.RequestAsync("POST", $"/v1/workspaces/{workspaceId}/scripts", payload, idempotencyKey);
                // A new script's ID comes only from the response; when the response lacks it, the
                // check below throws.
                scriptId = (string)result["script"]?["id"];
            }
            // Throws before any local file is touched, so a failed save leaves the cache as it
            // was.
            if (string.IsNullOrEmpty(scriptId))
            {
                throw new InvalidOperationException("The backend response did not include a script id.");
            }

            string localFolder = PluginPaths.GetWorkspaceCacheFolder(workspaceId);
            Directory.CreateDirectory(localFolder);
            string fileName = WorkspaceScriptManifestStore.GetPhysicalFileName(scriptId);
            string localPath = Path.Combine(localFolder, fileName);
            // The cache is written only after the backend accepted the change.
            File.WriteAllText(localPath, code, System.Text.Encoding.UTF8);

            // The manifest is loaded and updated in place, so entries for other scripts are kept.
            var manifest = WorkspaceScriptManifestStore.Load(localFolder);
            manifest[scriptId] = new WorkspaceScriptManifestEntry
            {
                Name = scriptName,
                File = fileName
            };
            WorkspaceScriptManifestStore.Save(localFolder, manifest);

            var mapping = LoadScriptIdMapping(workspaceId);
            // Drops any other name pointing at this ID, which handles a rename; for example,
            // {"Old": "abc"} saved under "New" with ID abc becomes {"New": "abc"}.
            foreach (var oldName in System.Linq.Enumerable.ToList(
                System.Linq.Enumerable.Select(
                    System.Linq.Enumerable.Where(mapping, item => item.Value == scriptId && item.Key != scriptName),
                    item => item.Key)))
            {
                mapping.Remove(oldName);
            }
            mapping[scriptName] = scriptId;
            SaveScriptIdMapping(workspaceId, mapping);

            // Runs last and only affects a file named after the script, never the ID-named file
            // just written.
            RemoveLegacyNameBackedFile(localFolder, scriptName, localPath);

            DebugLogger.Info("[WorkspaceSyncService] Saved script '" + scriptName + "' (id=" + scriptId + ") in " + workspaceId + " via backend API; cacheFile='" + fileName + "'");
            return scriptId;
        }
        
        /// <summary>
        /// Delete script from Firestore and local cache
        /// </summary>
        public static async Task DeleteScriptFromCloudAsync(string workspaceId, string scriptName)
        {
            string scriptId = GetScriptIdByName(workspaceId, scriptName);
            // An unknown name sends nothing to the backend and changes nothing locally.
            if (string.IsNullOrEmpty(scriptId))
            {
                DebugLogger.Info("[WorkspaceSyncService] No script ID found for '" + scriptName + "' in " + workspaceId + ", skipping delete");
                return;
            }
            
            string idempotencyKey = Guid.NewGuid().ToString("N");
            // The backend delete runs first; if it throws, the local file, manifest and mapping
            // stay untouched.
            await BackendApiClient.RequestAsync("DELETE", $"/v1/scripts/{workspaceId}/{scriptId}", null, idempotencyKey);
            
            string localFolder = PluginPaths.GetWorkspaceCacheFolder(workspaceId);
            var manifest = WorkspaceScriptManifestStore.Load(localFolder);
            // Without a manifest entry, no file is deleted, but the name is still removed from the
            // mapping below.
            if (manifest.TryGetValue(scriptId, out WorkspaceScriptManifestEntry entry))
            {
                string localPath = Path.Combine(localFolder, entry.File);
                if (File.Exists(localPath)) File.Delete(localPath);
                manifest.Remove(scriptId);
                WorkspaceScriptManifestStore.Save(localFolder, manifest);
            }
            var mapping = LoadScriptIdMapping(workspaceId);
            // Only this name is removed, so another name mapped to the same ID stays.
            mapping.Remove(scriptName);
            SaveScriptIdMapping(workspaceId, mapping);
            
            DebugLogger.Info("[WorkspaceSyncService] Deleted script '" + scriptName + "' (id=" + scriptId + ") from " + workspaceId);
        }
        
        /// <summary>
        /// Get the creator UID of a script (for ownership check)
        /// </summary>
        public static async Task<string> GetScriptCreatorAsync(string workspaceId, string scriptName)
        {
            // The ID is resolved locally, so a script that was never synced or saved here yields
            // null without any remote call.
            string scriptId = GetScriptIdByName(workspaceId, scriptName);
            if (string.IsNullOrEmpty(scriptId)) return null;
            
            string path = $"workspaces/{workspaceId}/scripts/{scriptId}";
            // Reads Firestore directly rather than the backend API; null is returned when the
            // document or its createdBy field is missing.
            var doc = await FirestoreClient.GetDocumentAsync(path);
            if (doc != null && doc.ContainsKey("createdBy"))
                return doc["createdBy"].ToString();
            return null;
        }
        
        public static Task EnsurePersonalWorkspaceSeedAsync(string uid)
        {
            return Task.CompletedTask;
        }
        
        // ---- Helpers ----
        
        private static string ExtractDescription(string code)
        {
            if (string.IsNullOrEmpty(code)) return "";
            // Takes the first triple-quoted block anywhere in the code, not only at the top; for
            // example, code that opens with a triple-quoted "Adds walls" yields "Adds walls".
            int start = code.IndexOf("\"\"\"");
            if (start >= 0)
            {
                int end = code.IndexOf("\"\"\"", start + 3);
                // Because the search starts at start + 3, any found end is greater than start; a
                // missing closing quote gives -1 and falls through to the comment scan.
                if (end > start)
                {
                    string desc = code.Substring(start + 3, end - start - 3).Trim();
                    // Trimmed text over 200 characters is cut to 200 and followed by "...", so the
                    // result is at most 203 characters.
                    return desc.Length > 200 ? desc.Substring(0, 200) + "..." : desc;
                }
            }
            // The fallback returns the first leading # comment line; for example, "#!python\n#
            // Tool\nx = 1" gives "Tool".
            var lines = code.Split('\n');
            foreach (var line in lines)
            {
                var trimmed = line.Trim();
                 if (trimmed.StartsWith("#") && !trimmed.StartsWith("#!"))
                    return trimmed.Substring(1).Trim();
                // Shebang lines and blank lines are passed over, and the first ordinary code line
                // ends the scan with an empty result.
                if (!string.IsNullOrWhiteSpace(trimmed) && !trimmed.StartsWith("#"))
                    break;
            }
            return "";
        }

        private static string GetMappingFilePath(string workspaceId)
        {
            // The mapping file sits in the same cache folder; its .json extension keeps it out of
            // the *.py cleanup and listing passes.
            return Path.Combine(PluginPaths.GetWorkspaceCacheFolder(workspaceId), "_script_ids.json");
        }

        public static Dictionary<string, string> GetScriptIdMapping(string workspaceId)
        {
            // Returns a newly loaded dictionary from disk, or an empty one when the file is
            // missing or unreadable.
            return LoadScriptIdMapping(workspaceId);
        }

        public static Dictionary<string, WorkspaceScriptManifestEntry> GetScriptManifest(string workspaceId)
        {
            return WorkspaceScriptManifestStore.Load(PluginPaths.GetWorkspaceCacheFolder(workspaceId));
        }

        /// <summary>
        /// The scripts of a workspace's cache folder in list order: manifest entries whose file
        /// exists, under their manifest names, then the loose .py files no entry names, under
        /// their file names (ScriptId null). Nothing when the folder is missing.
        /// </summary>
        public static IEnumerable<(string ScriptId, string Name, string FilePath)> ListCachedScripts(string workspaceId)
        {
            string folder = PluginPaths.GetWorkspaceCacheFolder(workspaceId);
            // The iterator is lazy, so the folder check and the file reads happen when enumeration
            // starts, not when the method is called.
            if (!Directory.Exists(folder)) yield break;

            // Only the file name is recorded, and it is compared case-insensitively. That way the
            // loose pass below skips every .py file already listed through the manifest.
            var listedFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in GetScriptManifest(workspaceId))
            {
                string filePath = Path.Combine(folder, entry.Value.File);
                // Manifest entries whose file is gone are left out of the listing rather than
                // reported.
                if (!File.Exists(filePath)) continue;
                listedFiles.Add(Path.GetFileName(filePath));
                yield return (entry.Key, entry.Value.Name, filePath);
            }

            // A loose file whose name equals a manifest display name therefore shows as a second
            // row with the same name.
            foreach (var filePath in Directory.GetFiles(folder, "*.py"))
            {
                if (!listedFiles.Contains(Path.GetFileName(filePath)))
                    yield return (null, Path.GetFileNameWithoutExtension(filePath), filePath);
            }
        }

        public static string BuildScriptIdAction(string workspaceId, string scriptId)
        {
            if (string.IsNullOrWhiteSpace(workspaceId))
                throw new ArgumentException("Workspace ID is required.", nameof(workspaceId));
            // Both parts must be non-blank; the IDs are not checked for slashes or for the marker
            // text.
            if (string.IsNullOrWhiteSpace(scriptId))
                throw new ArgumentException("Script ID is required.", nameof(scriptId));

            return workspaceId + "/" + ScriptIdActionSegment + "/" + scriptId;
        }

        public static bool TryParseScriptIdAction(string action, out string workspaceId, out string scriptId)
        {
            workspaceId = null;
            scriptId = null;

            if (string.IsNullOrWhiteSpace(action)) return false;

            string marker = "/" + ScriptIdActionSegment + "/";
            // Uses the first occurrence of the marker, so a script ID may itself contain slashes.
            int markerIndex = action.IndexOf(marker, StringComparison.Ordinal);
            // Rejects both a missing marker (-1) and a marker at position 0, which would leave an
            // empty workspace ID.
            if (markerIndex <= 0) return false;

            workspaceId = action.Substring(0, markerIndex);
            scriptId = action.Substring(markerIndex + marker.Length);
            // On a whitespace-only part, false is returned but the out values keep the parsed
            // text.
            return !string.IsNullOrWhiteSpace(workspaceId) && !string.IsNullOrWhiteSpace(scriptId);
        }

        public static bool TryResolveCachedScript(string workspaceId, string scriptId, string scriptName,
            out string resolvedScriptId, out string resolvedScriptName, out string filePath)
        {
            resolvedScriptId = null;
            resolvedScriptName = null;
            filePath = null;

            string localFolder = PluginPaths.GetWorkspaceCacheFolder(workspaceId);
            // The lookup order is by ID, then by manifest name, then by a legacy file named after
            // the script.
            if (WorkspaceScriptManifestStore.TryResolveById(localFolder, scriptId,
                out WorkspaceScriptManifestEntry entry, out filePath))
            {
                resolvedScriptId = scriptId;
                resolvedScriptName = entry.Name;
                return true;
            }

            if (WorkspaceScriptManifestStore.TryResolveByName(localFolder, scriptName,
                out resolvedScriptId, out entry, out filePath))
            {
                resolvedScriptName = entry.Name;
                return true;
            }

            // Keeps the name to a single file name with no separators, "." or "..", so
            // Path.Combine cannot point outside the cache folder.
            if (!string.IsNullOrWhiteSpace(scriptName) &&
                scriptName != "." && scriptName != ".." &&
                scriptName.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 &&
                scriptName.IndexOf('/') < 0 && scriptName.IndexOf('\\') < 0)
            {
                string legacyPath = Path.Combine(localFolder, scriptName + ".py");
                if (File.Exists(legacyPath))
                {
                    // A legacy file with no known ID reports its name as the script ID.
                    resolvedScriptId = GetScriptIdByName(workspaceId, scriptName) ?? scriptName;
                    resolvedScriptName = scriptName;
                    filePath = legacyPath;
                    return true;
                }
            }

            return false;
        }
        
        private static Dictionary<string, string> LoadScriptIdMapping(string workspaceId)
        {
            try
            {
                string path = GetMappingFilePath(workspaceId);
                if (File.Exists(path))
                {
                    string json = File.ReadAllText(path, System.Text.Encoding.UTF8);
                    // JSON "null" deserializes to null and is replaced with an empty dictionary;
                    // the loaded dictionary uses the default ordinal key comparison.
                    return JsonConvert.DeserializeObject<Dictionary<string, string>>(json) ?? new Dictionary<string, string>();
                }
            }
            catch (Exception loadEx)
            {
                // A read or parse error is logged and an empty mapping is returned, so callers
                // treat the cache as having no names.
                DebugLogger.Info("[WorkspaceSyncService] Error loading script ID mapping: " + loadEx.Message);
            }
            return new Dictionary<string, string>();
        }
        
        private static void SaveScriptIdMapping(string workspaceId, Dictionary<string, string> mapping)
        {
            try
            {
                string path = GetMappingFilePath(workspaceId);
                // Creates the cache folder if needed, since callers such as
                // DeleteScriptFromCloudAsync do not create it.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                string json = JsonConvert.SerializeObject(mapping, Formatting.Indented);
                File.WriteAllText(path, json, System.Text.Encoding.UTF8);
            }
            catch (Exception saveEx)
            {
                // Save errors are only logged, so callers cannot tell that the mapping was not
                // written.
                DebugLogger.Info("[WorkspaceSyncService] Error saving script ID mapping: " + saveEx.Message);
            }
        }
        
        private static string GetScriptIdByName(string workspaceId, string scriptName)
        {
            string localFolder = PluginPaths.GetWorkspaceCacheFolder(workspaceId);
            // The manifest is searched first with ordinal comparison; if two entries share the
            // name, the first one enumerated wins.
            var manifest = WorkspaceScriptManifestStore.Load(localFolder);
            foreach (var entry in manifest)
            {
                if (string.Equals(entry.Value.Name, scriptName, StringComparison.Ordinal))
                    return entry.Key;
            }

            var mapping = LoadScriptIdMapping(workspaceId);
            // Falls back to the mapping file, and returns null when neither source knows the name.
            return mapping.ContainsKey(scriptName) ? mapping[scriptName] : null;
        }

        private static string ExtractDocumentId(Dictionary<string, object> script)
        {
            if (script == null || !script.ContainsKey("__name__"))
                return null;

            // Holds the document's full resource path; only its last segment is the ID, for
            // example ".../scripts/abc" gives "abc".
            string fullName = script["__name__"]?.ToString();
            if (string.IsNullOrWhiteSpace(fullName))
                return null;

            int separator = fullName.LastIndexOf('/');
            // A value with no slash is returned whole.
            return separator >= 0 ? fullName.Substring(separator + 1) : fullName;
        }

        private static void RemoveLegacyNameBackedFile(string localFolder, string scriptName, string idBackedPath)
        {
            try
            {
                // Names with invalid file name characters are skipped, since no legacy file could
                // carry them.
                if (string.IsNullOrWhiteSpace(scriptName) || scriptName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                {
                    return;
                }

                string legacyPath = Path.Combine(localFolder, scriptName + ".py");
                // The case-insensitive comparison keeps the ID-named file just written from being
                // deleted when its path matches the legacy path except in letter case.
                if (!string.Equals(legacyPath, idBackedPath, StringComparison.OrdinalIgnoreCase) && File.Exists(legacyPath))
                    File.Delete(legacyPath);
            }
            catch (Exception ex)
            {
                // A failed delete is only a warning, so the upload still reports success.
                DebugLogger.Warn(
                    "[WorkspaceSyncService] Could not remove legacy name-backed cache file for '" +
                    scriptName + "': " + ex.Message);
            }
        }
    }

    /// <summary>
    /// One manifest entry per script ID, serialized with the keys "name" and "file"; File is joined
    /// to the cache folder wherever it is used.
    /// </summary>
    public sealed class WorkspaceScriptManifestEntry
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("file")]
        public string File { get; set; }
    }
}
