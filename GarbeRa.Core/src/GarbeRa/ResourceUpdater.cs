/*
 * Keeps a local script folder, a Human subfolder, a tools.js file and per-Revit-year Loader DLLs
 * in step with documents in a Firestore "updates" collection. UpdateAllResourcesAsync reads the
 * local version and fetches the remote one from the Python scripts document. If the remote version
 * is newer, or leftover batch files force it, it runs three document installs and the Loader check
 * at once on one HttpClient; otherwise it runs only the Loader check. Each resource document is a
 * metadata envelope that ResourcesBlobReader resolves into a JSON payload, whose fields hold
 * Base64 file contents that are written to disk. Loader DLLs are staged in C:\GarbeRa\Updates
 * together with a batch script that copies them into the add-in folders once Revit exits.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows.Threading;
using Newtonsoft.Json;
using System.Linq;
using Newtonsoft.Json.Linq;
using System.Text;
using System.Net;

namespace GarbeRa
{
    /// <summary>
    /// Instance fields carry state between UpdateAllResourcesAsync and FetchFirebaseVersion, so one
    /// instance should run one update at a time.
    /// </summary>
    public class ResourceUpdater
    {
        // CONFIGURATION
        private const string FIREBASE_PROJECT_ID = "your-firebase-project-id";
        /// <summary>
        /// Firestore REST documents endpoint for the "updates" collection; a document id is
        /// appended directly, so "pmm_tools_v4" becomes ".../documents/updates/pmm_tools_v4".
        /// </summary>
        private const string BASE_DOCUMENT_URL = "https://firestore.googleapis.com/v1/projects/" + FIREBASE_PROJECT_ID + "/databases/(default)/documents/updates/";
        /// <summary>
        /// The Python scripts document also supplies the remote version number that decides whether
        /// any of the three resource documents are installed.
        /// </summary>
        private const string DOC_PYTHON_SCRIPTS = "pmm_python_scripts_v4";
        private const string DOC_HUMAN_SCRIPTS = "pmm_human_scripts_v4";
        private const string DOC_TOOLS_JS = "pmm_tools_v4";

        // Version-specific Loader documents (separate from framework)
        private static string LoaderDocIdFor(string revitYear) => $"pmm_loader_{revitYear}_v4";

        // PATHS
        private const string BASE_PATH = "C:\\GarbeRa";

        /// <summary>
        /// Script files land in C:\GarbeRa\PythonScripts, Human scripts in its Human subfolder, and
        /// tools.js sits directly in C:\GarbeRa.
        /// </summary>
        private string PythonPath => Path.Combine(BASE_PATH, "PythonScripts");
        private string HumanPath => Path.Combine(PythonPath, "Human");
        private string ToolsJsPath => Path.Combine(BASE_PATH, "tools.js");

        /// <summary>
        /// Returns the response whatever its status, so every caller must check IsSuccessStatusCode
        /// itself; this method only adds the token and logs permission failures under the given
        /// label.
        /// </summary>
        private async Task<HttpResponseMessage> GetFirestoreDocumentAsync(HttpClient client, string url, string label)
        {
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, url);
            // The token is read at call time, so a token set after the update started is used by
            // later requests.
            string authToken = SharedState.AuthToken;

            if (!string.IsNullOrEmpty(authToken))
            {
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", authToken);
            }
            else
            {
                // Without a Bearer token the request may be denied —
                // log it so the silent failure is diagnosable.
                DebugLogger.Warn($"[ResourceUpdater] {label}: no auth token available; request may be denied");
            }

            // Network errors throw out of here and are caught by each caller's own try block, not
            // handled in this method.
            HttpResponseMessage response = await client.SendAsync(request);

            // Both 401 and 403 are logged as permission problems; other failures such as 404
            // return without a log entry from this method.
            if (response.StatusCode == HttpStatusCode.Forbidden || response.StatusCode == HttpStatusCode.Unauthorized)
            {
                DebugLogger.Error($"[ResourceUpdater] {label}: update check failed due to permissions ({response.StatusCode})");
            }

            return response;
        }

        /// <summary>
        /// Never throws: any read or parse failure, or no matching file, yields "0.0.0", which
        /// makes any valid remote version compare as newer.
        /// </summary>
        private string GetCurrentVersion()
        {
            // Prefer the readable form — `version.txt`:
            //     [Version]
            //     Current=4.7.52.0
            // Fall back to parsing `__version__ = "..."` out of `version.py`.
            try
            {
                string txtPath = Path.Combine(PythonPath, "version.txt");
                if (File.Exists(txtPath))
                {
                    string content = File.ReadAllText(txtPath);
                    Match m = Regex.Match(content, @"(?im)^\s*Current\s*=\s*([^\r\n]+)\s*$");
                    if (m.Success) return m.Groups[1].Value.Trim();
                }
                // Only reached when version.txt is absent or has no Current line.
                string pyPath = Path.Combine(PythonPath, "version.py");
                if (File.Exists(pyPath))
                {
                    string content = File.ReadAllText(pyPath);
                    // Accepts single or double quotes, so both __version__ = '4.7' and __version__
                    // = "4.7" give "4.7".
                    Match m = Regex.Match(content, @"__version__\s*=\s*[""']([^""']+)[""']");
                    if (m.Success) return m.Groups[1].Value;
                }
            }
            catch { }
            return "0.0.0";
        }


        private bool IsNewerVersion(string current, string newer)
        {
            try
            {
                // Missing parts count as lower than zero, so "4.7.0" counts as newer than "4.7".
                return new Version(newer) > new Version(current);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Set from the presence of old Loader batch files; it bypasses the version comparison so
        /// the three resource documents are installed again.
        /// </summary>
        private bool _forceUpdate = false;
        private string _localVersion = "0.0.0";
        /// <summary>
        /// Null until FetchFirebaseVersion succeeds; a failed fetch leaves it null, which is read
        /// as "0.0.0" and never counts as newer.
        /// </summary>
        private string _firebaseVersion = null;

        /// <summary>
        /// Catches every exception itself, so callers can fire it without handling errors; a
        /// failure is only logged.
        /// </summary>
        public async Task UpdateAllResourcesAsync()
        {
            try
            {
                DebugLogger.Info("[ResourceUpdater] ========== STARTING UPDATE ==========");
                
                _localVersion = GetCurrentVersion();
                DebugLogger.Info($"[ResourceUpdater] Local version: {_localVersion}");

                // Check if we have pending Loader update BATs - if so, force update to clean _legacyFiles
                string updatesFolder = @"C:\GarbeRa\Updates";
                // This check must run before CheckAndDownloadLoaderUpdate, which deletes these
                // same files; reading them afterwards would always give false.
                _forceUpdate = File.Exists(Path.Combine(updatesFolder, "update_all_cores.bat")) ||
                               File.Exists(Path.Combine(updatesFolder, "update_core.bat"));
                if (_forceUpdate)
                    DebugLogger.Info($"[ResourceUpdater] ⚠️ Forcing update (old Loader BATs detected)");

                using (var client = new HttpClient())
                {
                    // Must finish before the comparison below, since it fills _firebaseVersion.
                    await FetchFirebaseVersion(client);
                    bool needsUpdate = _forceUpdate || IsNewerVersion(_localVersion, _firebaseVersion ?? "0.0.0");

                    DebugLogger.Info($"[ResourceUpdater] Firebase version: {_firebaseVersion ?? "NULL"}, needsUpdate: {needsUpdate}");

                    // On this path the Loader check runs alone and the Script Manager refresh
                    // below is skipped.
                    if (!needsUpdate)
                    {
                        DebugLogger.Info("[ResourceUpdater] All resources up to date, skipping");
                        
                        // Also check Loader DLL
                        await CheckAndDownloadLoaderUpdate(client);
                        return;
                    }

                    // Launch ALL parallel tasks
                    var tasks = new System.Collections.Generic.List<Task>
                    {
                        ProcessSpecificDocument(client, DOC_PYTHON_SCRIPTS),
                        ProcessSpecificDocument(client, DOC_HUMAN_SCRIPTS),
                        ProcessSpecificDocument(client, DOC_TOOLS_JS),
                        CheckAndDownloadLoaderUpdate(client) // Run in parallel
                    };
                    
                    DebugLogger.Info("[ResourceUpdater] Launching 5 parallel tasks");
                    // The four tasks share one HttpClient. Each catches its own exceptions, so one
                    // failing document does not stop the others, and WhenAll returns once all have
                    // ended.
                    await Task.WhenAll(tasks);
                }

                DebugLogger.Info("[ResourceUpdater] ========== UPDATE COMPLETE ==========");
                
                // Refresh Script Manager UI if open to show new scripts immediately
                System.Windows.Application.Current?.Dispatcher?.BeginInvoke(new Action(() =>
                {
                    // Queued through the WPF dispatcher so the pane is touched on the UI thread;
                    // if there is no Application.Current, no refresh happens.
                    ScriptManagerPane.RefreshIfOpen();
                }));
            }
            catch (Exception ex)
            {
                // Only the message is logged, and the UI refresh above does not run when an
                // exception gets here.
                DebugLogger.Error("[ResourceUpdater] Global Update Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Reads only the plain Firestore field fields.version.stringValue of the metadata document
        /// and does not download its blob; any failure leaves _firebaseVersion unchanged.
        /// </summary>
        private async Task FetchFirebaseVersion(HttpClient client)
        {
            try
            {
                string url = $"{BASE_DOCUMENT_URL}{DOC_PYTHON_SCRIPTS}"; // Python is our main version anchor
                HttpResponseMessage response = await GetFirestoreDocumentAsync(client, url, DOC_PYTHON_SCRIPTS);
                if (response.IsSuccessStatusCode)
                {
                    string responseBody = await response.Content.ReadAsStringAsync();
                    JObject json = JObject.Parse(responseBody);
                    _firebaseVersion = json["fields"]?["version"]?["stringValue"]?.ToString();
                }
            }
            catch { }
        }

        /// <summary>
        /// Fetches the metadata envelope for a resource document and returns its payload
        /// object fields. Centralizes the fetch + envelope-parse logic.
        /// </summary>
        private async Task<JObject> FetchResourceFieldsAsync(HttpClient client, string docId, string label)
        {
            // Any non-success status throws here, and ProcessSpecificDocument turns that into a
            // logged error for this document alone.
            string url = BASE_DOCUMENT_URL + docId;
            HttpResponseMessage response = await GetFirestoreDocumentAsync(client, url, label);
            if (!response.IsSuccessStatusCode)
            {
                throw new InvalidOperationException($"{label}: metadata HTTP {response.StatusCode}");
            }
            // Two fetches: first the Firestore metadata document, then the blob it points to,
            // which ResourcesBlobReader returns as bytes.
            JObject rawDoc = JObject.Parse(await response.Content.ReadAsStringAsync());
            ResourcesBlobReader.ResourceMetadata metadata = ResourcesBlobReader.ParseMetadata(rawDoc);
            var fullBlob = await ResourcesBlobReader.FetchValidatedAsync(client, metadata, label);
            // The blob is read as UTF-8 JSON with the same fields envelope shape as a Firestore
            // document.
            string jsonText = Encoding.UTF8.GetString(fullBlob);
            JObject payload = JObject.Parse(jsonText);
            if (payload["fields"] == null)
            {
                throw new InvalidOperationException($"{label}: resource blob has no fields envelope.");
            }
            return payload;
        }

        private async Task ProcessSpecificDocument(HttpClient client, string docId)
        {
            try
            {
                // The document id doubles as the log label.
                JObject json = await FetchResourceFieldsAsync(client, docId, docId);
                JToken fields = json["fields"];
                if (fields != null)
                {
                    switch (docId)
                    {
                        // Only this case records a version, so the Human and tools documents never
                        // change the local version number.
                        case DOC_PYTHON_SCRIPTS:
                            // Scripts are written before the version files. This way a newer
                            // version number is recorded only after the install step succeeded,
                            // and a failed install is retried on the next run.
                            if (!await InstallFileMapAsync(fields, PythonPath, "Python Scripts")) break;
                            // Read from the blob's own fields, so it may differ from the metadata
                            // version used in the newer-than check.
                            string version = fields["version"]?["stringValue"]?.ToString();
                            if (!string.IsNullOrEmpty(version)) UpdateVersionFile(version);
                            break;
                        case DOC_HUMAN_SCRIPTS:
                            // The boolean result is ignored here; a failure is only visible in the
                            // log.
                            await InstallFileMapAsync(fields, HumanPath, "Human Scripts");
                            break;
                        case DOC_TOOLS_JS:
                            await InstallSingleFileAsync(fields, ToolsJsPath);
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                DebugLogger.Error($"[ResourceUpdater] Error processing {docId}: {ex.Message}");
            }
        }

        /// <summary>
        /// Runs synchronously and wraps its result in a Task. Returns true once a files map exists,
        /// even if it held no usable entries, and false when the map is missing or any write
        /// throws; files written before a throw stay on disk.
        /// </summary>
        private Task<bool> InstallFileMapAsync(JToken fields, string targetFolder, string label)
        {
            try
            {
                // Expects Firestore map shape: files.mapValue.fields, whose property names are
                // file names and whose values carry Base64 text in stringValue.
                JToken filesMap = fields["files"]?["mapValue"]?["fields"];
                if (filesMap != null)
                {
                    // Creates the target folder on first install.
                    if (!Directory.Exists(targetFolder)) Directory.CreateDirectory(targetFolder);

                    int count = 0;
                    foreach (var fileProp in filesMap.Children<JProperty>())
                    {
                        string name = fileProp.Name;
                        string content = fileProp.Value["stringValue"]?.ToString();
                        // Entries with no stringValue or an empty one are skipped and do not
                        // count.
                        if (string.IsNullOrEmpty(content)) continue;

                        string targetFile = Path.Combine(targetFolder, name);
                        // A name such as "..\tools.js" or an absolute path resolves outside the
                        // target folder and is skipped; Path.Combine returns a rooted name
                        // unchanged, so the check is needed for both cases.
                        if (!IsInsideFolder(targetFolder, targetFile))
                        {
                            DebugLogger.Warn($"[ResourceUpdater] Skipping file outside {label} folder: {name}");
                            continue;
                        }

                        // SMART CLEANUP: If installing to Human folder, ensure we don't leave
                        // an old copy in the parent folder (Python's Path Shadowing issue).
                        if (targetFolder.EndsWith("Human"))
                        {
                            // For the Human folder the parent is PythonScripts, so a same-named
                            // file there is removed before the Human copy is written.
                            string parentFolder = Directory.GetParent(targetFolder).FullName;
                            string parentFile = Path.Combine(parentFolder, name);
                            // The delete is best effort; a failure leaves the parent copy in place
                            // and the install continues.
                            if (IsInsideFolder(parentFolder, parentFile) && File.Exists(parentFile))
                            {
                                try 
                                { 
                                    File.Delete(parentFile); 
                                    DebugLogger.Info($"[ResourceUpdater] Cleaned up duplicate from parent: {name}");
                                } catch { }
                            }
                        }

                        // Base64 is decoded to bytes, read as UTF-8 text and written back out,
                        // replacing any existing file of the same name; invalid Base64 throws and
                        // ends the whole map install.
                        File.WriteAllText(targetFile, Encoding.UTF8.GetString(Convert.FromBase64String(content)));
                        count++;
                    }
                    DebugLogger.Info($"[ResourceUpdater] Updated {count} files for {label} in {targetFolder}");
                    // Only this return lets the Python case go on to record the new version.
                    return Task.FromResult(true);
                }
                return Task.FromResult(false);
            }
            catch (Exception ex) { DebugLogger.Error($"[ResourceUpdater] Error installing {label}: {ex.Message}"); return Task.FromResult(false); }
        }

        /// <summary>
        /// Both arguments are made absolute first, so relative segments like ".." are resolved
        /// before the prefix test.
        /// </summary>
        private static bool IsInsideFolder(string folder, string path)
        {
            // The trailing separator stops sibling folders from matching on their prefix. Without
            // it, "C:\GarbeRa\PythonScriptsX\a.py" would pass as inside
            // "C:\GarbeRa\PythonScripts". The comparison ignores case, as Windows paths do.
            string root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Expects the Base64 text in fields.content.stringValue; empty or missing content returns
        /// false without touching the existing file.
        /// </summary>
        private Task<bool> InstallSingleFileAsync(JToken fields, string targetPath)
        {
            try
            {
                string content = fields["content"]?["stringValue"]?.ToString();
                if (string.IsNullOrEmpty(content)) return Task.FromResult(false);
                // Ensures C:\GarbeRa exists before the write.
                Directory.CreateDirectory(Path.GetDirectoryName(targetPath));
                File.WriteAllText(targetPath, Encoding.UTF8.GetString(Convert.FromBase64String(content)));
                DebugLogger.Info($"[ResourceUpdater] Updated file: {Path.GetFileName(targetPath)}");
                return Task.FromResult(true);
            }
            catch (Exception ex) { DebugLogger.Error($"[ResourceUpdater] Error installing {Path.GetFileName(targetPath)}: {ex.Message}"); return Task.FromResult(false); }
        }

        /// <summary>
        /// Writes version.txt first because GetCurrentVersion prefers it; errors are swallowed, so
        /// a failed write leaves the old version and the next run installs again.
        /// </summary>
        private void UpdateVersionFile(string version)
        {
            try
            {
                string versionPyPath = Path.Combine(PythonPath, "version.py");
                string versionTxtPath = Path.Combine(PythonPath, "version.txt");
                // The Python install normally created this folder already; this covers the case
                // where it did not.
                Directory.CreateDirectory(PythonPath);
                // Readable sidecar.
                File.WriteAllText(versionTxtPath, $"[Version]{Environment.NewLine}Current={version}{Environment.NewLine}");
                // Legacy `version.py` is kept in sync as well.
                if (File.Exists(versionPyPath))
                {
                    string content = File.ReadAllText(versionPyPath);
                    string pattern = @"__version__\s*=\s*[""'][^""']*[""']";
                    // Replaces every __version__ assignment found. If there is none, the line is
                    // put at the top, and the rest of the file, including any __user_type__, is
                    // kept.
                    if (Regex.IsMatch(content, pattern))
                        content = Regex.Replace(content, pattern, $"__version__ = \"{version}\"");
                    else
                        content = $"__version__ = \"{version}\"{Environment.NewLine}{content}";
                    File.WriteAllText(versionPyPath, content);
                }
                else
                {
                    // A new file also gets __user_type__, so IsVersionPyDamaged no longer reports
                    // it as damaged.
                    File.WriteAllText(versionPyPath, $"__version__ = \"{version}\"{Environment.NewLine}__user_type__ = \"user\"");
                }
            }
            catch { }
        }

        /// <summary>
        /// Runs alone or in parallel with the document installs. For each installed Revit year it
        /// fetches that year's Loader metadata, downloads the DLL when it is needed, and stages it
        /// in the Updates folder with a batch script and pending.txt.
        /// </summary>
        private async Task CheckAndDownloadLoaderUpdate(HttpClient client)
        {
            DebugLogger.Info("[ResourceUpdater] ========== LOADER UPDATE CHECK START ==========");
            try
            {
                // This version is compared with each year's remote version, separately from the
                // script version in version.txt.
                string currentVersion = ConfigReader.GetVersion();
                string updatesFolder = @"C:\GarbeRa\Updates";
                // Created up front because the batch files are checked and deleted here, and DLLs
                // are later written here.
                Directory.CreateDirectory(updatesFolder);
                
                // Check if version.py is damaged (e.g., missing __user_type__)
                bool versionPyDamaged = IsVersionPyDamaged();
                
                // Check if old BATs exist
                string batAllCores = Path.Combine(updatesFolder, "update_all_cores.bat");
                string batCore = Path.Combine(updatesFolder, "update_core.bat");
                // Captured before the deletion below, so the force flag survives for the whole
                // loop even though the files are gone.
                bool loaderBatsDetected = File.Exists(batAllCores) || File.Exists(batCore);
                
                DebugLogger.Info($"[ResourceUpdater] Current version: {currentVersion}");
                DebugLogger.Info($"[ResourceUpdater] version.py damaged: {versionPyDamaged}");
                DebugLogger.Info($"[ResourceUpdater] Loader BATs detected: {loaderBatsDetected}");
                DebugLogger.Info($"[ResourceUpdater] Updates folder: {updatesFolder}");

                // ALWAYS delete old BATs first
                if (File.Exists(batAllCores)) File.Delete(batAllCores);
                // Deleted on every run, so only the next update_loader.bat remains as the pending
                // instruction.
                if (File.Exists(batCore)) File.Delete(batCore);

                // Only these years are checked; a year is skipped unless its GarbeRa add-in folder
                // exists.
                var revitVersions = new[] { "2021", "2022", "2023", "2024", "2025", "2026" };
                var downloadedVersions = new System.Collections.Generic.List<string>();
                int permissionFailures = 0;

                foreach (var revitYear in revitVersions)
                {
                    DebugLogger.Info($"[ResourceUpdater] --- Checking Revit {revitYear} ---");
                    
                    // The same folder is later the copy target written into the batch script.
                    string addinsFolder = Path.Combine(@"C:\ProgramData\Autodesk\Revit\Addins", revitYear, $"GarbeRa_{revitYear}");
                    
                    if (!Directory.Exists(addinsFolder))
                    {
                        DebugLogger.Info($"[ResourceUpdater] Revit {revitYear}: NOT INSTALLED");
                        continue;
                    }

                    // Each year has its own document, for example "2024" gives pmm_loader_2024_v4.
                    string url = $"{BASE_DOCUMENT_URL}{LoaderDocIdFor(revitYear)}";
                    DebugLogger.Info($"[ResourceUpdater] Fetching URL: {url}");
                    
                    HttpResponseMessage response = await GetFirestoreDocumentAsync(client, url, $"Loader Revit {revitYear}");
                    DebugLogger.Info($"[ResourceUpdater] HTTP Response: {response.StatusCode}");
                    
                    // Only 401 and 403 are counted; other failures such as 404 skip the year and
                    // are not reported at the end.
                    if (!response.IsSuccessStatusCode)
                    {
                        if (response.StatusCode == HttpStatusCode.Forbidden || response.StatusCode == HttpStatusCode.Unauthorized)
                        {
                            permissionFailures++;
                        }
                        continue;
                    }

                    string json = await response.Content.ReadAsStringAsync();
                    var rawDoc = Newtonsoft.Json.Linq.JObject.Parse(json);
                    ResourcesBlobReader.ResourceMetadata metadata = ResourcesBlobReader.ParseMetadata(rawDoc);
                    // Version and DownloadUrl come from the metadata alone; the DLL itself is not
                    // fetched unless an update is needed.
                    string version = metadata.Version;
                    DebugLogger.Info($"[ResourceUpdater] Firebase version: {version ?? "NULL"}");

                    string resolvedDllUrl = metadata.DownloadUrl;
                    // A document without a version or download URL is skipped as if there were no
                    // update.
                    if (string.IsNullOrEmpty(version) || string.IsNullOrEmpty(resolvedDllUrl))
                    {
                        continue;
                    }

                    // A damaged version.py or the old batch files force a download for every
                    // installed year, whatever the versions say.
                    bool needsUpdate = versionPyDamaged || loaderBatsDetected;
                    if (!needsUpdate)
                    {
                        try
                        {
                            if (new Version(version) > new Version(currentVersion))
                                needsUpdate = true;
                        }
                        catch { }
                    }

                    DebugLogger.Info($"[ResourceUpdater] Revit {revitYear}: needsUpdate={needsUpdate} (version check + damaged check)");

                    if (!needsUpdate)
                    {
                        DebugLogger.Info($"[ResourceUpdater] Revit {revitYear}: SKIP - No update needed");
                        continue;
                    }

                    // An exception here leaves the loop through the outer catch, so later years
                    // are not checked and no batch script is written, though DLLs already saved
                    // stay in the folder.
                    var dllBytes = await ResourcesBlobReader.FetchValidatedAsync(client, metadata, "Loader Revit " + revitYear);
                    string filePath = Path.Combine(updatesFolder, $"GarbeRa.Loader_{revitYear}.dll");
                    // Named per year so several Loader DLLs can wait side by side in one folder.
                    File.WriteAllBytes(filePath, dllBytes);
                    downloadedVersions.Add(revitYear);
                    DebugLogger.Info($"[ResourceUpdater] Revit {revitYear}: DOWNLOADED OK!");
                }

                if (downloadedVersions.Count > 0)
                {
                    // Built only from years actually downloaded in this run, replacing any earlier
                    // update_loader.bat.
                    string updateBat = GenerateLoaderBat(updatesFolder, downloadedVersions);
                    File.WriteAllText(Path.Combine(updatesFolder, "update_loader.bat"), updateBat);
                    // Holds only the local time of staging; the generated script deletes this file
                    // when it finishes.
                    File.WriteAllText(Path.Combine(updatesFolder, "pending.txt"), DateTime.Now.ToString());
                    DebugLogger.Info($"[ResourceUpdater] Loader update prepared for: {string.Join(", ", downloadedVersions)}");
                }
                else if (permissionFailures > 0)
                {
                    // Reported only when nothing was downloaded, so permission failures for some
                    // years are not logged when others succeed.
                    DebugLogger.Error($"[ResourceUpdater] Loader update check failed due to permissions for {permissionFailures} installed Revit version(s)");
                }
                else
                {
                    DebugLogger.Info("[ResourceUpdater] No Loader updates to download");
                }
            }
            catch (Exception ex)
            {
                DebugLogger.Error("[ResourceUpdater] Loader update error: " + ex.Message);
            }
            DebugLogger.Info("[ResourceUpdater] ========== LOADER UPDATE CHECK END ==========");
        }

        /// <summary>
        /// Check if version.py file is damaged (missing required fields like __user_type__)
        /// </summary>
        private bool IsVersionPyDamaged()
        {
            try
            {
                string versionPyPath = Path.Combine(@"C:\GarbeRa\PythonScripts", "version.py");
                // A missing file counts as damaged, which forces Loader downloads for every
                // installed year.
                if (!File.Exists(versionPyPath))
                    return true;
                
                // The test is a plain substring search, so __user_type__ anywhere in the file,
                // even in a comment, counts as present.
                string content = File.ReadAllText(versionPyPath);
                // Check if missing __user_type__
                if (!content.Contains("__user_type__"))
                {
                    DebugLogger.Info("[ResourceUpdater] version.py is damaged: missing __user_type__");
                    return true;
                }
                
                return false;
            }
            catch
            {
                // Read errors also force Loader downloads, because the caller treats damaged as a
                // reason to update.
                return true; // If we can't read it, consider it damaged
            }
        }

        /// <summary>
        /// Builds the text of a Windows batch script; this class writes the script but does not
        /// start it.
        /// </summary>
        private string GenerateLoaderBat(string updatesFolder, System.Collections.Generic.List<string> versions)
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("@echo off");
            sb.AppendLine("setlocal");
            sb.AppendLine("");
            sb.AppendLine(":: Check if running as administrator");
            // "net session" fails without administrator rights; the script then relaunches itself
            // elevated through PowerShell's RunAs and the unelevated copy exits.
            sb.AppendLine("net session >nul 2>&1");
            sb.AppendLine("if %errorLevel% neq 0 (");
            sb.AppendLine("    echo Requesting administrator privileges...");
            // %~f0 expands to the script's own full path, so the elevated copy runs the same file.
            sb.AppendLine("    powershell -Command \"Start-Process -FilePath '%~f0' -Verb RunAs\"");
            sb.AppendLine("    exit /b");
            sb.AppendLine(")");
            sb.AppendLine("");
            sb.AppendLine("echo ========================================");
            sb.AppendLine("echo    GarbeRa Loader Update");
            sb.AppendLine("echo ========================================");
            sb.AppendLine("echo.");
            sb.AppendLine("echo Waiting for Revit to close...");
            sb.AppendLine(":WAIT_REVIT");
            // Polls once a second until no Revit.exe is listed, because the Loader DLL being
            // replaced may be locked while Revit runs.
            sb.AppendLine("tasklist /FI \"IMAGENAME eq Revit.exe\" 2>nul | find /I \"Revit.exe\" >nul");
            sb.AppendLine("if %errorLevel% equ 0 (");
            sb.AppendLine("    timeout /t 1 /nobreak >nul");
            sb.AppendLine("    goto WAIT_REVIT");
            sb.AppendLine(")");
            sb.AppendLine("echo Revit closed successfully.");
            sb.AppendLine("");
            // Short extra pause after Revit exits before the copies start.
            sb.AppendLine("timeout /t 2 /nobreak >nul");
            sb.AppendLine("echo.");

            foreach (var v in versions)
            {
                // Paths are built from the same pattern used when saving and from the add-in
                // folder checked during the download loop.
                string sourceDll = Path.Combine(updatesFolder, $"GarbeRa.Loader_{v}.dll");
                string addinsFolder = Path.Combine(@"C:\ProgramData\Autodesk\Revit\Addins", v, $"GarbeRa_{v}");
                string targetDll = Path.Combine(addinsFolder, "GarbeRa.Loader.dll");

                sb.AppendLine($"echo [Revit {v}]");
                // Each copy overwrites GarbeRa.Loader.dll and prints SUCCESS or FAILED; a failed
                // year does not stop the others.
                sb.AppendLine($"copy /Y \"{sourceDll}\" \"{targetDll}\" && echo SUCCESS || echo FAILED");
                sb.AppendLine("echo.");
            }

            sb.AppendLine("echo Cleaning up...");
            // The script removes pending.txt and the staged DLLs even if a copy failed, but it
            // leaves update_loader.bat itself in place.
            sb.AppendLine($"del \"{Path.Combine(updatesFolder, "pending.txt")}\" >nul 2>&1");
            foreach (var v in versions)
                sb.AppendLine($"del \"{Path.Combine(updatesFolder, $"GarbeRa.Loader_{v}.dll")}\" >nul 2>&1");
            sb.AppendLine("echo.");
            sb.AppendLine("echo ========================================");
            sb.AppendLine("echo    UPDATE COMPLETE!");
            sb.AppendLine("echo    Please restart Revit.");
            sb.AppendLine("echo ========================================");

            return sb.ToString();
        }
    }
}
