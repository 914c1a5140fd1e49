/*
 * Checks a remote manifest for a newer installer, downloads and verifies it into a local updates
 * folder, and records its version in a marker file so later calls can report a pending install.
 * Both async public methods build a client through Client and get the manifest through
 * ReadManifest, which first asks the backend whether this user may update and yields null when
 * not. CheckAndDownloadInstallerUpdateAsync streams the file to a ".partial" path, checks its
 * length and SHA-256 against the manifest, then moves it into place and writes
 * pending_installer.txt. GetPendingInstallerVersionIfNewer reads that marker back and deletes it
 * once the local version has caught up. Errors are logged and swallowed, giving "" or no action.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace GarbeRa
{
    public static class InstallerAutoUpdater
    {
        private const string LatestVersionUrl =
            "https://firebasestorage.googleapis.com/v0/b/YOUR_STORAGE_BUCKET" +
            "/o/distribution%2Flatest-version.json?alt=media";

        /// <summary>
        /// Holds staged installers and the pending_installer.txt marker; the marker reader, the
        /// stale-marker cleanup and the downloader all build their paths under it.
        /// </summary>
        private const string UpdatesFolder = @"C:\GarbeRa\Updates";

        /// <summary>
        /// Returns the trimmed marker text, or "" when the marker is absent or cannot be read; the
        /// text is not checked to be a version here.
        /// </summary>
        public static string GetPendingInstallerVersion()
        {
            try
            {
                string markerPath = Path.Combine(
                    UpdatesFolder,
                    "pending_installer.txt");

                if (!File.Exists(markerPath))
                    return "";

                return File.ReadAllText(markerPath).Trim();
            }
            catch (System.Exception ex)
            {
                DebugLogger.Warn("[InstallerAutoUpdater] Could not read pending installer version: " + ex.Message);
                return "";
            }
        }

        /// <summary>
        /// Returns the pending version only when both strings parse and it is strictly greater, so
        /// current "4.1.0" with pending "4.2.0" gives "4.2.0"; in every other case, including an
        /// unparsable marker, the marker is deleted as stale and "" is returned.
        /// </summary>
        public static string GetPendingInstallerVersionIfNewer(string currentVersion)
        {
            string pendingVersion = GetPendingInstallerVersion();
            if (string.IsNullOrWhiteSpace(pendingVersion))
                return "";

            if (IsNewerVersion(currentVersion, pendingVersion))
                return pendingVersion;

            // A failed delete is only logged; the result is still "".
            try
            {
                string markerPath = Path.Combine(UpdatesFolder, "pending_installer.txt");
                if (File.Exists(markerPath))
                    File.Delete(markerPath);

                DebugLogger.Info("[InstallerAutoUpdater] Removed stale pending installer marker (local=" + currentVersion + ", pending=" + pendingVersion + ")");
            }
            catch (System.Exception ex)
            {
                DebugLogger.Warn("[InstallerAutoUpdater] Could not remove stale pending installer marker: " + ex.Message);
            }

            return "";
        }

        /// <summary>
        /// With redirects off, a 3xx reply reaches EnsureSuccessStatusCode and is rejected rather
        /// than followed to another address. The ten-minute timeout covers a whole installer
        /// download; callers dispose the client.
        /// </summary>
        private static HttpClient Client()
        {
            var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
            client.Timeout = System.TimeSpan.FromMinutes(10);
            return client;
        }

        /// <summary>
        /// Yields null, meaning no update, when there is no signed-in user or token or the backend
        /// denies access; "*" when allowed with no target version; otherwise the one version this
        /// user may receive.
        /// </summary>
        private static async Task<string> AllowedVersion(HttpClient client)
        {
            string uid = SharedState.CurrentUserUid;
            string token = SharedState.AuthToken;
            if (string.IsNullOrWhiteSpace(uid) || string.IsNullOrWhiteSpace(token)) return null;
            BackendApiClient.UpdateAccess access = await BackendApiClient.GetUpdateAccessAsync(token, uid);
            return access.Allowed ? (string.IsNullOrEmpty(access.TargetVersion) ? "*" : access.TargetVersion) : null;
        }

        private static async Task<Manifest> ReadManifest(HttpClient client)
        {
            // Access is checked before the manifest request, so a denied user never fetches the
            // manifest.
            string allowedVersion = await AllowedVersion(client);
            if (allowedVersion == null) return null;
            using (HttpResponseMessage response = await client.GetAsync(LatestVersionUrl))
            {
                response.EnsureSuccessStatusCode();
                JObject data = JObject.Parse(await response.Content.ReadAsStringAsync());
                string version = data.Value<string>("version");
                string url = data.Value<string>("installerUrl");
                string hash = data.Value<string>("sha256");
                // A missing size becomes 0, which the checks below reject.
                long size = data.Value<long?>("size") ?? 0;
                System.Version parsed;
                System.Uri uri;
                // Every check must pass or the manifest is rejected. "*" accepts any version. Size
                // must be 1 to 1073741824 bytes (1 GiB). The URL must be https under the bucket's
                // /o/ prefix. Its unescaped path must end with the file name for that version, so
                // "distribution%2FGarbeRa-installer-v4.2.0.exe" matches version "4.2.0".
                if (data.Value<string>("product") != "garbera" ||
                    data.Value<string>("profile") != "test" ||
                    !System.Version.TryParse(version, out parsed) ||
                    parsed.Major < 4 ||
                    (allowedVersion != "*" && allowedVersion != version) ||
                    size <= 0 || size > 1024L * 1024L * 1024L ||
                    hash == null ||
                    !Regex.IsMatch(hash, "^[a-fA-F0-9]{64}$") ||
                    !System.Uri.TryCreate(url, System.UriKind.Absolute, out uri) ||
                    uri.Scheme != System.Uri.UriSchemeHttps ||
                    !uri.AbsoluteUri.StartsWith(
                        "https://firebasestorage.googleapis.com/v0/b/YOUR_STORAGE_BUCKET".TrimEnd('/') + "/o/",
                        System.StringComparison.Ordinal) ||
                    !System.Uri.UnescapeDataString(uri.AbsolutePath)
                        .EndsWith("/GarbeRa-installer-v" + version + ".exe",
                        System.StringComparison.Ordinal))
                    throw new System.IO.InvalidDataException("Invalid product installer manifest.");
                // The hash is lowercased so it compares equal to the lowercase hex computed after
                // download.
                return new Manifest { Version = version, Url = url, Size = size, Sha256 = hash.ToLowerInvariant() };
            }
        }

        /// <summary>
        /// Only reports a version, downloading nothing; "" when access is denied, the manifest
        /// version is not newer than ConfigReader.GetVersion(), or anything throws.
        /// </summary>
        public static async Task<string> GetAvailableInstallerVersionAsync()
        {
            try
            {
                using (HttpClient client = Client())
                {
                    Manifest manifest = await ReadManifest(client);
                    return manifest != null && IsNewerVersion(ConfigReader.GetVersion(), manifest.Version)
                        ? manifest.Version
                        : "";
                }
            }
            catch (System.Exception error)
            {
                // Only the exception type name is logged, not its message.
                DebugLogger.Warn("[InstallerAutoUpdater] Version check failed: " + error.GetType().Name);
                return "";
            }
        }

        public static async Task CheckAndDownloadInstallerUpdateAsync()
        {
            // Declared outside the try so the finally block can remove a partial file after any
            // failure.
            string tempPath = null;
            try
            {
                using (HttpClient client = Client())
                {
                    Manifest manifest = await ReadManifest(client);
                    if (manifest == null || !IsNewerVersion(ConfigReader.GetVersion(), manifest.Version)) return;
                    Directory.CreateDirectory(UpdatesFolder);
                    // This name carries the same suffix the manifest URL was required to end with.
                    string targetPath = Path.Combine(UpdatesFolder, "GarbeRa-installer-v" + manifest.Version + ".exe");
                    tempPath = targetPath + ".partial";
                    // ResponseHeadersRead lets the body be streamed to disk instead of buffered
                    // whole in memory.
                    using (HttpResponseMessage response = await client.GetAsync(manifest.Url, HttpCompletionOption.ResponseHeadersRead))
                    {
                        response.EnsureSuccessStatusCode();
                        // Content-Length is checked only when the server sends it; the loop below
                        // enforces the size either way.
                        if (response.Content.Headers.ContentLength.HasValue &&
                            response.Content.Headers.ContentLength.Value != manifest.Size)
                            throw new System.IO.InvalidDataException("Installer size mismatch.");
                        using (Stream input = await response.Content.ReadAsStreamAsync())
                        using (FileStream output = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
                        {
                            byte[] buffer = new byte[81920];
                            long total = 0;
                            int read;
                            while ((read = await input.ReadAsync(buffer, 0, buffer.Length)) > 0)
                            {
                                total += read;
                                // Stops once the running total passes the declared size: with
                                // 100000 declared, two full chunks reach 163840 and the throw
                                // comes before the second chunk is written.
                                if (total > manifest.Size) throw new System.IO.InvalidDataException("Installer exceeds declared size.");
                                await output.WriteAsync(buffer, 0, read);
                            }
                            // A body that ends early is rejected, so only an exact-length file
                            // goes on to hashing.
                            if (total != manifest.Size) throw new System.IO.InvalidDataException("Installer is incomplete.");
                        }
                        string hash;
                        // Hashing reads the file back after the output stream has been closed, so
                        // every written byte is included.
                        using (SHA256 sha = SHA256.Create())
                        using (FileStream file = File.OpenRead(tempPath))
                            hash = System.BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "").ToLowerInvariant();
                        if (hash != manifest.Sha256) throw new System.IO.InvalidDataException("Installer SHA-256 mismatch.");
                        // File.Move throws if the target exists, so an earlier copy of this
                        // version is removed first.
                        if (File.Exists(targetPath)) File.Delete(targetPath);
                        File.Move(tempPath, targetPath);
                        // The marker is written last, after verification and the move, so it only
                        // names a version whose installer passed every check.
                        File.WriteAllText(Path.Combine(UpdatesFolder, "pending_installer.txt"), manifest.Version);
                        DebugLogger.Info("[InstallerAutoUpdater] Installer verified and staged for a new product version.");
                    }
                }
            }
            catch (System.Exception error)
            {
                DebugLogger.Warn("[InstallerAutoUpdater] Download failed: " + error.GetType().Name);
            }
            finally
            {
                // After success the partial file was already moved, so this only clears leftovers
                // from a failed or rejected download.
                if (tempPath != null && File.Exists(tempPath)) File.Delete(tempPath);
            }
        }

        /// <summary>
        /// True only when both parse and newer is strictly greater; "4.2.0" counts as newer than
        /// "4.2" because an absent build number compares as -1, below 0.
        /// </summary>
        private static bool IsNewerVersion(string current, string newer)
        {
            System.Version a;
            System.Version b;
            return System.Version.TryParse(current, out a) && System.Version.TryParse(newer, out b) && b > a;
        }
        /// <summary>
        /// Carries the checked manifest values from ReadManifest to the download, with Sha256
        /// already lowercase.
        /// </summary>
        private sealed class Manifest
        {
            public string Version;
            public string Url;
            public long Size;
            public string Sha256;
        }
    }
}
