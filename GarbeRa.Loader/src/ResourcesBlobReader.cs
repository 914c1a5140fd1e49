/*
 * Takes the Firestore resources/current document, turns its fields into ResourceMetadata, checks
 * those fields and the download URL against fixed product, profile, size, hash and bucket rules,
 * then downloads the blob. FetchValidatedAsync calls ResolveDownloadUrl first, so no request is
 * sent for metadata that fails those rules. The download uses its own client that does not follow
 * redirects, carries the SharedState token when one is set, and stops once the body exceeds the
 * declared size. Bytes reach the caller only after their length and SHA-256 match the metadata;
 * every rejection surfaces as InvalidOperationException.
 */
using System;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace GarbeRa
{
    /// <summary>
    /// Parses the Firestore <c>resources/current</c> document, validates the
    /// resolved Cloud Storage blob URL against a bucket allow-list, and
    /// verifies the downloaded bytes against the metadata SHA-256 before any
    /// zip is extracted.
    /// </summary>
    public static class ResourcesBlobReader
    {
        /// <summary>
        /// Allow-list prefixes for a resolved Firestore <c>downloadUrl</c>
        /// blob URL. A Firestore string value is untrusted data.
        /// </summary>
        private static string[] AllowedBucketPrefixes()
        {
            // Trailing slashes are trimmed so that appending /o/ later gives exactly one slash; if
            // the result were empty, the array would be empty and every URL would be rejected.
            string prefix = "https://firebasestorage.googleapis.com/v0/b/garbera-test-PROJECT_NUMBER-eu".TrimEnd('/');
            if (string.IsNullOrEmpty(prefix))
            {
                return new string[0];
            }
            return new[] { prefix };
        }

        /// <summary>Parsed Firestore <c>resources/current</c> fields.</summary>
        public sealed class ResourceMetadata
        {
            public string Version { get; set; }
            public string Product { get; set; }
            public string Profile { get; set; }
            public string DownloadUrl { get; set; }
            public long SizeBytes { get; set; }
            public string Sha256 { get; set; }
        }

        /// <summary>Parses a Firestore <c>resources/current</c> REST document.</summary>
        public static ResourceMetadata ParseMetadata(JObject document)
        {
            // A null document or one without a fields object ends in the exception below.
            var fields = document?["fields"] as JObject;
            if (fields == null)
            {
                throw new InvalidOperationException("Resource metadata document has no fields.");
            }
            return new ResourceMetadata
            {
                Version = fields["version"]?["stringValue"]?.ToString(),
                Product = fields["product"]?["stringValue"]?.ToString(),
                Profile = fields["profile"]?["stringValue"]?.ToString(),
                DownloadUrl = fields["downloadUrl"]?["stringValue"]?.ToString(),
                SizeBytes = fields["size"]?["integerValue"] != null
                    ? Convert.ToInt64((string)fields["size"]["integerValue"])
                    : (long?)fields["size"]?["doubleValue"] ?? 0L,
                Sha256 = fields["sha256"]?["stringValue"]?.ToString()?.ToLowerInvariant()
            };
        }

        /// <summary>
        /// Validates product, profile, size and SHA-256 of the metadata and
        /// checks the resolved <c>downloadUrl</c> against the configured
        /// bucket prefix allow-list. Returns the exact approved URL
        /// string to fetch; throws on any violation. It does not allocate a
        /// shared client.
        /// </summary>
        public static string ResolveDownloadUrl(ResourceMetadata metadata, string label)
        {
            if (metadata == null || string.IsNullOrWhiteSpace(metadata.DownloadUrl))
            {
                throw new InvalidOperationException(
                    "[" + label + "] Resource metadata has no downloadUrl.");
            }
            // Product and profile must match exactly and are case-sensitive; a null value fails
            // both checks.
            if (metadata.Product != "garbera")
            {
                throw new InvalidOperationException(
                    "[" + label + "] Resource product '" + metadata.Product + "' is not garbera.");
            }
            string profile = "test";
            if (metadata.Profile != profile)
            {
                throw new InvalidOperationException(
                    "[" + label + "] Resource profile '" + metadata.Profile + "' does not match the active profile '" + profile + "'.");
            }
            // Size must lie in 1 to 67,108,864 bytes (64 MiB), and the hash must be exactly 64
            // lowercase hex characters.
            if (metadata.SizeBytes <= 0 || metadata.SizeBytes > 64L * 1024 * 1024 || metadata.Sha256 == null || !System.Text.RegularExpressions.Regex.IsMatch(metadata.Sha256, "^[a-f0-9]{64}$")) throw new InvalidOperationException("Resource size and SHA-256 are required and must be valid.");
            string resolvedUrl = metadata.DownloadUrl.Trim();
            Uri uri;
            // Rejects relative or non-HTTPS URLs, as well as any with user info or a fragment.
            if (!Uri.TryCreate(resolvedUrl, UriKind.Absolute, out uri)
                || uri.Scheme != Uri.UriSchemeHttps
                || !string.IsNullOrEmpty(uri.UserInfo)
                || !string.IsNullOrEmpty(uri.Fragment))
            {
                throw new InvalidOperationException(
                    "Resource URL must be an absolute HTTPS bucket URL.");
            }
            string[] prefixes = AllowedBucketPrefixes();
            bool allowed = false;
            foreach (string prefix in prefixes)
            {
                // Compares the normalized AbsoluteUri and requires /o/ directly after the prefix.
                // Example: prefix followed by /o/resources%2Fpkg.zip passes, while prefix followed
                // by -other/o/pkg.zip fails.
                if (uri.AbsoluteUri.StartsWith(prefix + "/o/", StringComparison.Ordinal))
                {
                    allowed = true;
                    break;
                }
            }
            if (!allowed)
            {
                throw new InvalidOperationException(
                    "[" + label + "] Resource download URL does not match the configured distribution bucket.");
            }
            // Returns the trimmed original string, not the normalized AbsoluteUri that was
            // checked.
            return resolvedUrl;
        }

        /// <summary>
        /// Downloads and verifies a resolved <c>downloadUrl</c> blob. Bytes
        /// are returned only after SHA-256 and declared-size verification
        /// succeeds, so callers can extract/validate without touching disk.
        /// </summary>
        public static async Task<byte[]> FetchValidatedAsync(
            HttpClient client, ResourceMetadata metadata, string label)
        {
            string url = ResolveDownloadUrl(metadata, label);

            byte[] bytes;
            try
            {
                using (var request = new HttpRequestMessage(HttpMethod.Get, url))
                {
                    if (!string.IsNullOrEmpty(SharedState.AuthToken)) request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", SharedState.AuthToken);
                    // A dedicated client with redirects disabled means a 3xx answer is not
                    // followed; EnsureSuccessStatusCode then throws, and the catch below wraps
                    // that error.
                    using (var handler = new HttpClientHandler { AllowAutoRedirect = false })
                    using (var download = new HttpClient(handler) { Timeout = TimeSpan.FromMinutes(2) })
                    using (var response = await download.SendAsync(request, HttpCompletionOption.ResponseHeadersRead))
                    {
                        response.EnsureSuccessStatusCode();
                        // Rejects a declared Content-Length that differs from the metadata before
                        // any of the body is read.
                        if (response.Content.Headers.ContentLength.HasValue && response.Content.Headers.ContentLength.Value != metadata.SizeBytes) throw new InvalidOperationException("Resource Content-Length does not match declared size.");
                        using (var stream = await response.Content.ReadAsStreamAsync())
                        using (var output = new System.IO.MemoryStream())
                        {
                            var buffer = new byte[81920]; int count;
                            while ((count = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                            { if (output.Length + count > metadata.SizeBytes) throw new InvalidOperationException("Resource exceeds declared size."); output.Write(buffer, 0, count); }
                            bytes = output.ToArray();
                        }
                    }
                }
            }
            catch (Exception ex) when (!(ex is InvalidOperationException))
            {
                DebugLogger.Error("[" + label + "] Blob download failed: " + ex.GetType().Name);
                throw new InvalidOperationException("[" + label + "] Resource blob could not be downloaded.", ex);
            }

            // Integrity: size and SHA-256 must match the Firestore metadata.
            if (metadata.SizeBytes > 0 && bytes.Length != metadata.SizeBytes)
            {
                throw new InvalidOperationException(
                    string.Format("[{0}] Resource size mismatch: declared {1}, got {2}.",
                        label, metadata.SizeBytes, bytes.Length));
            }
            string actualHash = ComputeSha256(bytes);
            // Both strings are lowercase hex, so an ordinal comparison is enough to find any
            // difference.
            if (!string.IsNullOrEmpty(metadata.Sha256) && !string.Equals(
                    actualHash, metadata.Sha256, StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    "[" + label + "] Resource SHA-256 mismatch (declared " +
                    metadata.Sha256.Substring(0, Math.Min(12, metadata.Sha256.Length)) + "…, got " +
                    actualHash.Substring(0, 12) + "…).");
            }
            DebugLogger.Info(string.Format(
                "[{0}] Blob validated: {1} bytes sha256={2}…", label, bytes.Length,
                actualHash.Substring(0, 12)));
            return bytes;
        }

        private static string ComputeSha256(byte[] bytes)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                // BitConverter produces dash-separated uppercase pairs; removing the dashes and
                // lowercasing gives 64 lowercase hex characters, so bytes AB CD become abcd.
                return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
            }
        }
    }
}
