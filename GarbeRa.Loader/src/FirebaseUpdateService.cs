/*
 * Finds newer core dll builds for each Revit year that has a GarbeRa add-in folder, then stages
 * them for a batch script to install. GetAvailableUpdatesAsync fetches one Firestore document per
 * installed year and keeps the whole parsed document in each UpdateInfo. InstallAllCoreDllsAsync
 * later hands that document to ResourcesBlobReader to download the dll bytes, writes them to a
 * fixed updates folder, and writes update_core.bat plus a pending marker file. The generated
 * script waits up to about a minute for Revit to exit, then copies each staged dll over the
 * installed one. Both network steps share one HttpClient obtained from HttpClientFactory.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Windows.Controls;
using Newtonsoft.Json.Linq;

namespace GarbeRa
{
    public class FirebaseUpdateService
    {
        private const string BASE_DOCUMENT_URL = "https://firestore.googleapis.com/v1/projects/YOUR_FIREBASE_PROJECT_ID/databases/(default)/documents/updates/";

        /// <summary>
        /// Years are probed in this order, so the update list follows it, and so does the single
        /// entry CheckUpdatesStatusAsync reports.
        /// </summary>
        private static readonly string[] REVIT_VERSIONS = { "2021", "2022", "2023", "2024", "2025", "2026" };

        // Per-version core dll document id: "pmm_core_2024_v4", etc.
        private static string CoreDocIdFor(string revitYear) => "pmm_core_" + revitYear + "_v4";

        // Shared, long-lived client (HttpClientFactory).
        private readonly HttpClient _httpClient;

        public FirebaseUpdateService()
        {
            _httpClient = HttpClientFactory.GetClient();
        }

        /// <summary>
        /// Checks the Firebase 'updates' collection for GarbeRa.Core.dll versions.
        /// Checks each installed Revit version (pmm_core_{year}) in turn for version comparison.
        /// </summary>
        public async Task<List<UpdateInfo>> GetAvailableUpdatesAsync()
        {
            var updates = new List<UpdateInfo>();

            // One installed version from config is compared against every year's document, so all
            // years share the same baseline.
            string currentVersion = ConfigReader.GetVersion();

            foreach (string revitYear in REVIT_VERSIONS)
            {
                string addinsFolder = System.IO.Path.Combine("C:\\ProgramData\\Autodesk\\Revit\\Addins", revitYear, "GarbeRa_" + revitYear);
                // A year is checked only when its add-in folder exists; GenerateCoreBat builds the
                // same path when it picks where to copy the dll.
                if (!Directory.Exists(addinsFolder)) continue;

                // Any exception for one year, such as a network error or bad JSON, is swallowed by
                // the empty catch, so the remaining years are still checked.
                try
                {
                    string url = BASE_DOCUMENT_URL + CoreDocIdFor(revitYear);
                    using (var request = new HttpRequestMessage(HttpMethod.Get, url))
                    {
                        // The request is sent even without a token; a denied or failed response
                        // then skips that year at the status check below.
                        if (!string.IsNullOrEmpty(SharedState.AuthToken))
                            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", SharedState.AuthToken);
                        else
                            DebugLogger.Warn("[FirebaseUpdateService] core_dll " + revitYear + ": no auth token; request may be denied");
                        using (var response = await _httpClient.SendAsync(request))
                        {
                            if (!response.IsSuccessStatusCode) continue;

                            string content = await response.Content.ReadAsStringAsync();
                            JObject json = JObject.Parse(content);
                            // Reads the Firestore REST field layout fields.version.stringValue; a
                            // missing level gives null and the year is skipped.
                            string coreVersion = json["fields"]?["version"]?["stringValue"]?.ToString();
                            if (string.IsNullOrEmpty(coreVersion)) continue;

                            if (IsNewerVersion(currentVersion, coreVersion))
                            {
                                // The whole parsed document is kept so InstallAllCoreDllsAsync can
                                // read the download metadata without fetching it again.
                                updates.Add(new UpdateInfo
                                {
                                    Name = $"GarbeRa.Core.dll (Revit {revitYear})",
                                    Version = coreVersion,
                                    CurrentVersion = currentVersion,
                                    RevitVersion = revitYear,
                                    FirebaseDocument = json
                                });
                            }
                        }
                    }
                }
                catch {}
            }

            return updates;
        }

        private bool IsNewerVersion(string current, string newer)
        {
            try
            {
                // System.Version compares component by component: newer "4.2" against current
                // "4.1.0" gives true. A string with fewer than two parts, such as "4", or a
                // non-numeric part throws, and the method returns false.
                return new Version(newer) > new Version(current);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Downloads Core dlls from ALL Revit versions and creates single bat.
        /// </summary>
        public async Task<bool> InstallAllCoreDllsAsync(List<UpdateInfo> coreDllUpdates)
        {
            try
            {
                string updatesFolder = @"C:\GarbeRa\Updates";
                Directory.CreateDirectory(updatesFolder);

                var downloadedVersions = new List<string>();

                // Each entry is downloaded and validated by ResourcesBlobReader; an exception from
                // any entry ends the loop, and the method returns false without writing the
                // script.
                foreach (var update in coreDllUpdates)
                {
                    var metadata = ResourcesBlobReader.ParseMetadata(update.FirebaseDocument);
                    byte[] dllBytes = await ResourcesBlobReader.FetchValidatedAsync(_httpClient, metadata, "Core dll Revit " + update.RevitVersion);

                    // The staged name Core_{year}.dll must match the name GenerateCoreBat copies
                    // from and later deletes.
                    string tempDll = System.IO.Path.Combine(updatesFolder, $"Core_{update.RevitVersion}.dll");
                    File.WriteAllBytes(tempDll, dllBytes);

                    downloadedVersions.Add(update.RevitVersion);
                }

                // An empty input list ends here with false and no script written.
                if (downloadedVersions.Count == 0) return false;

                // Create batch that handles all versions
                string bat = GenerateCoreBat(updatesFolder, downloadedVersions);
                File.WriteAllText(System.IO.Path.Combine(updatesFolder, "update_core.bat"), bat);
                // The marker holds the local time of staging; the script deletes it after copying.
                File.WriteAllText(System.IO.Path.Combine(updatesFolder, "pending_core.txt"), DateTime.Now.ToString());

                return true;
            }
            catch
            {
                return false;
            }
        }

        private string GenerateCoreBat(string updatesFolder, List<string> versions)
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("@echo off");
            // Delayed expansion lets !WAIT_COUNT! read the counter's current value inside the
            // parenthesised block, where %WAIT_COUNT% would be fixed once when the block is
            // parsed.
            sb.AppendLine("setlocal EnableDelayedExpansion");
            sb.AppendLine();
            sb.AppendLine(":: Check if running as administrator");
            // net session fails without administrator rights; the script then relaunches itself
            // elevated through PowerShell, and the unelevated instance exits.
            sb.AppendLine("net session >nul 2>&1");
            sb.AppendLine("if %errorLevel% neq 0 (");
            sb.AppendLine("    echo Requesting administrator privileges...");
            sb.AppendLine("    powershell -Command \"Start-Process -FilePath '%~f0' -Verb RunAs\"");
            sb.AppendLine("    exit /b");
            sb.AppendLine(")");
            sb.AppendLine();
            sb.AppendLine("echo ========================================");
            sb.AppendLine("echo    GarbeRa GarbeRa.Core.dll Update");
            sb.AppendLine("echo ========================================");
            sb.AppendLine("echo.");

            // Wait for Revit to close
            sb.AppendLine("echo Waiting for Revit to close...");
            sb.AppendLine("set /a WAIT_COUNT=0");
            sb.AppendLine(":WAIT_REVIT");
            // find sets errorLevel to 0 only when a Revit.exe process is listed.
            sb.AppendLine("tasklist /FI \"IMAGENAME eq Revit.exe\" 2>nul | find /I \"Revit.exe\" >nul");
            sb.AppendLine("if %errorLevel% equ 0 (");
            sb.AppendLine("    set /a WAIT_COUNT+=1");
            // With a one-second pause per pass, 60 passes give roughly a 60-second limit before
            // the script aborts with exit code 1.
            sb.AppendLine("    if !WAIT_COUNT! geq 60 (");
            sb.AppendLine("        echo TIMEOUT: Revit did not close after 60 seconds. Aborting.");
            sb.AppendLine("        exit /b 1");
            sb.AppendLine("    )");
            sb.AppendLine("    timeout /t 1 /nobreak >nul");
            sb.AppendLine("    goto WAIT_REVIT");
            sb.AppendLine(")");
            sb.AppendLine("echo Revit closed successfully.");
            sb.AppendLine();
            sb.AppendLine("timeout /t 2 /nobreak >nul");
            sb.AppendLine("echo.");

            // Copy to each Revit version folder
            foreach (string ver in versions)
            {
                string srcDll = System.IO.Path.Combine(updatesFolder, $"Core_{ver}.dll");
                string destDll = System.IO.Path.Combine(@"C:\ProgramData\Autodesk\Revit\Addins", ver, "GarbeRa_" + ver, "GarbeRa.Core.dll");

                sb.AppendLine($"echo [Revit {ver}]");
                // Each year's copy reports its own result, so a failed copy does not stop the
                // remaining years.
                sb.AppendLine($"copy /Y \"{srcDll}\" \"{destDll}\" && echo SUCCESS || echo FAILED");
                sb.AppendLine($"echo.");
            }

            sb.AppendLine("echo Cleaning up...");
            // Cleanup removes the marker and the staged dlls but leaves the script itself in
            // place.
            sb.AppendLine($"del \"{System.IO.Path.Combine(updatesFolder, "pending_core.txt")}\" >nul 2>&1");
            foreach (string ver in versions)
                sb.AppendLine($"del \"{System.IO.Path.Combine(updatesFolder, $"Core_{ver}.dll")}\" >nul 2>&1");

            sb.AppendLine("echo.");
            sb.AppendLine("echo ========================================");
            sb.AppendLine("echo    UPDATE COMPLETE!");
            sb.AppendLine("echo    Please restart Revit.");
            sb.AppendLine("echo ========================================");

            return sb.ToString();
        }

        public static async Task<string> CheckUpdatesStatusAsync()
        {
            try
            {
                var service = new FirebaseUpdateService();
                var updates = await service.GetAvailableUpdatesAsync();

                if (updates == null || updates.Count == 0)
                    return "no update available";

                // Only the first update is reported, which is the earliest year in REVIT_VERSIONS
                // with a newer version.
                return $"GarbeRa.Core.dll v{updates[0].Version}";
            }
            catch
            {
                return "no update available";
            }
        }
    }
}
