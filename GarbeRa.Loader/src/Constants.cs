/*
 * Keeps process-wide loader state and helpers. SharedState holds the signed-in account, token and
 * UI objects as mutable statics. ImageHelper and BrandFonts build WPF images and fonts from pack
 * URIs of the executing assembly. ConfigReader reads and writes the version, user type and portal
 * URLs in version.py and version.txt under PluginPaths, keeping them in a 30-second cache that
 * each successful write to version.py clears. HttpClientFactory hands out one shared HttpClient
 * whose TLS callback trusts a local broker endpoint only when its certificate matches a PEM file
 * on disk byte for byte.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using System.Text.RegularExpressions;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;

namespace GarbeRa
{
    /// <summary>
    /// Plain static properties with no locking, so every reader sees whatever the last writer
    /// stored, and nothing resets them on sign-out unless a caller does so.
    /// </summary>
    public static class SharedState
    {
        /// <summary>v4.0.0: email of the signed-in Firebase/account user.</summary>
        public static string CurrentUserEmail { get; set; }
        public static bool IsAuthenticated { get; set; }
        /// <summary>Current GarbeRa account uid (Firestore accounts/{uid}).</summary>
        public static string CurrentUserUid { get; set; }
        /// <summary>Cached Firebase ID token.</summary>
        public static string AuthToken { get; set; }
        /// <summary>
        /// Stored as object; callers must cast back to the type named in the trailing comment
        /// before use.
        /// </summary>
        public static object McpButton { get; set; }   // Button type
        public static object MainPanel { get; set; }   // Panel type
        public static object UiApp { get; set; }       // UIApplication type
        /// <summary>
        /// Assembly handle kept for resource loading by other code; ImageHelper and BrandFonts here
        /// resolve their pack URIs through the executing assembly instead.
        /// </summary>
        public static Assembly LoaderAssembly { get; set; }  // For loading resources

        /// <summary>
        /// Callback for when a newer ID token replaced <see cref="AuthToken"/>.
        /// </summary>
        public static Action<string> OnAuthTokenRefreshed { get; set; }
    }

    /// <summary>
    /// Resource profile. Currently static (2021-only build).
    /// </summary>
    public static class RevitVersion
    {
        /// <summary>
        /// Fixed value, so every caller gets the same resource profile whatever host version is
        /// running.
        /// </summary>
        public static string Current => "2021";
    }

    /// <summary>
    /// Centralized image loading
    /// </summary>
    public static class ImageHelper
    {
        /// <summary>
        /// Expression-bodied, so each read calls LoadResource again and returns a new frozen image,
        /// or null if the resource is missing.
        /// </summary>
        public static BitmapImage Wordmark => LoadResource("garbera-wordmark.png");

        /// <summary>
        /// Load image from file path
        /// </summary>
        public static BitmapImage LoadImage(string imagePath)
        {
            // Any failure, such as a malformed path that Uri rejects, is swallowed and ends in the
            // null below, the same result as a missing file.
            try
            {
                if (File.Exists(imagePath))
                    return new BitmapImage(new Uri(imagePath));
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Load embedded resource (fallback)
        /// </summary>
        public static BitmapImage LoadResource(string resourceName)
        {
            try
            {
                // Resolves against the assembly running this code, so the resource must be
                // embedded in that assembly for the pack URI to resolve.
                var assemblyName = Assembly.GetExecutingAssembly().GetName().Name;
                var uri = new Uri(
                    $"pack://application:,,,/{assemblyName};component/{resourceName}", UriKind.Absolute);
                var image = new BitmapImage();
                image.BeginInit();
                image.UriSource = uri;
                // OnLoad decodes the whole image during EndInit, so a missing resource throws here
                // inside the try and yields null rather than failing later on first render.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.EndInit();
                // Freezing makes the image read-only and usable from threads other than the one
                // that created it.
                image.Freeze();
                return image;
            }
            catch { }
            return null;
        }
    }

    /// <summary>
    /// Packaged typeface resources
    /// </summary>
    public static class BrandFonts
    {
        /// <summary>
        /// Created once when the class is first touched; the family string is a fallback list,
        /// Roboto from the packaged Fonts folder first, then the installed Segoe UI.
        /// </summary>
        public static FontFamily Interface { get; } = new FontFamily(
            new Uri($"pack://application:,,,/{Assembly.GetExecutingAssembly().GetName().Name};component/"), "./Fonts/#Roboto, Segoe UI");
    }

    /// <summary>
    /// Configuration reader - reads version, user type, and URLs from version.py
    /// </summary>
    public static class ConfigReader
    {
        /// <summary>
        /// MinValue makes the first getter call always read from disk, since the elapsed time then
        /// far exceeds CacheExpiry.
        /// </summary>
        private static DateTime _lastReadTime = DateTime.MinValue;
        private static string _cachedVersion;
        private static string _cachedUserType;
        private static string _cachedSignUpUrl;
        private static string _cachedForgotPasswordUrl;
        /// <summary>
        /// Within 30 seconds of a successful read, getters return cached values even if the files
        /// change on disk.
        /// </summary>
        private static readonly TimeSpan CacheExpiry = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Gets the update version from version.py (cached)
        /// </summary>
        public static string GetVersion()
        {
            RefreshCacheIfNeeded();
            // The fallback matters only before any successful read, because RefreshCacheIfNeeded
            // already substitutes defaults.
            return _cachedVersion ?? "1.0.0";
        }

        /// <summary>
        /// Gets the user type from version.py (cached)
        /// </summary>
        public static string GetUserType()
        {
            RefreshCacheIfNeeded();
            return _cachedUserType ?? "user";
        }

        /// <summary>
        /// Gets the sign-up URL from version.py (cached)
        /// </summary>
        public static string GetSignUpUrl()
        {
            RefreshCacheIfNeeded();
            return _cachedSignUpUrl ?? "https://portal.backend.example/signup";
        }

        /// <summary>
        /// Gets the forgot password URL from version.py (cached)
        /// </summary>
        public static string GetForgotPasswordUrl()
        {
            RefreshCacheIfNeeded();
            return _cachedForgotPasswordUrl ?? "https://portal.backend.example/forgot-password";
        }

        /// <summary>
        /// Only the timestamp is reset; the old cached values stay in place until the next getter
        /// rereads the files.
        /// </summary>
        public static void InvalidateCache()
        {
            _lastReadTime = DateTime.MinValue;
        }

        /// <summary>
        /// Writes the version back to version.py (and version.txt).
        /// </summary>
        public static bool SetVersion(string newVersion)
        {
            // Both writes always run because the non-short-circuit & is used below; the result is
            // true only when version.txt and version.py were both written.
            bool txtWritten = WriteVersionTxt(newVersion);
            bool pyWritten = SetConfigValue("__version__", newVersion);
            return txtWritten & pyWritten;
        }

        /// <summary>
        /// Writes the user type to version.py
        /// </summary>
        public static bool SetUserType(string userType)
        {
            return SetConfigValue("__user_type__", userType);
        }

        /// <summary>
        /// Refreshes the config cache if it has expired
        /// </summary>
        private static void RefreshCacheIfNeeded()
        {
            // Uses local time for both the stamp and the check, so a read at 10:00:00 serves
            // cached values until 10:00:30.
            if (DateTime.Now - _lastReadTime < CacheExpiry)
                return;

            // Check if we need to refresh (read from disk)
            try
            {
                // Version from version.txt (primary); version.py is the fallback
                // and the source for user_type/URLs.
                string versionPyPath = PluginPaths.VersionPyPath;
                // A missing version.py becomes empty text, which makes every GetConfigValue call
                // return null and every field take its default.
                string versionPyContent = File.Exists(versionPyPath) ? File.ReadAllText(versionPyPath) : "";

                // Precedence is version.txt, then the __version__ entry in version.py, then 1.0.0;
                // a version.txt with a Current line hides any version.py value.
                _cachedVersion = ReadVersionFromVersionTxt() ?? GetConfigValue(versionPyContent, "__version__") ?? "1.0.0";
                _cachedUserType = GetConfigValue(versionPyContent, "__user_type__") ?? "user";
                _cachedSignUpUrl = GetConfigValue(versionPyContent, "__signup_url__") ?? "https://portal.backend.example/signup";
                _cachedForgotPasswordUrl = GetConfigValue(versionPyContent, "__forgot_password_url__") ?? "https://portal.backend.example/forgot-password";
                _lastReadTime = DateTime.Now;
            }
            catch (Exception ex)
            {
                // The timestamp is not updated on failure, so the next getter call retries the
                // read; the URL fields keep their previous values and getters supply defaults if
                // those are null.
                DebugLogger.Error($"[ConfigReader] Error reading version.py: {ex.Message}");
                _cachedVersion = _cachedVersion ?? "1.0.0";
                _cachedUserType = _cachedUserType ?? "user";
            }
        }

        /// <summary>
        /// Reads version from version.txt ([Version] Current=x.y.z)
        /// </summary>
        private static string ReadVersionFromVersionTxt()
        {
            try
            {
                string path = PluginPaths.VersionTxtPath;
                if (!File.Exists(path))
                {
                    return null;
                }

                string content = File.ReadAllText(path);
                // Case-insensitive and multiline, it takes the first line of the form Current =
                // value anywhere in the file; the section header is not checked. Example: a line
                // Current=4.1.0 followed by CRLF yields 4.1.0 after Trim.
                var match = Regex.Match(content, @"(?im)^\s*Current\s*=\s*([^\r\n]+)\s*$");
                if (match.Success && match.Groups.Count > 1)
                {
                    return match.Groups[1].Value.Trim();
                }
            }
            catch (Exception ex)
            {
                DebugLogger.Error($"[ConfigReader] Error reading version.txt: {ex.Message}");
            }
            return null;
        }

        /// <summary>
        /// Updates version.txt [Version] Current line
        /// </summary>
        private static bool WriteVersionTxt(string version)
        {
            try
            {
                string path = PluginPaths.VersionTxtPath;
                string directory = Path.GetDirectoryName(path);
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // Replaces the whole file with exactly a [Version] header and one Current line,
                // discarding anything else it held.
                string content = $"[Version]{Environment.NewLine}Current={version}{Environment.NewLine}";
                File.WriteAllText(path, content);
                return true;
            }
            catch (Exception ex)
            {
                DebugLogger.Error($"[ConfigReader] Error writing to version.txt: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Extracts a config value from version.py text.
        /// </summary>
        private static string GetConfigValue(string content, string key)
        {
            // Matches the key, optional spaces, an equals sign and a value in single or double
            // quotes that contains no quotes. Example: __user_type__ = 'admin' yields admin; a
            // missing key yields null.
            string pattern = Regex.Escape(key) + @"\s*=\s*[""']([^""']*)[""']";
            var match = Regex.Match(content, pattern);
            return match.Success && match.Groups.Count > 1 ? match.Groups[1].Value : null;
        }

        /// <summary>
        /// Updates a config value in version.py
        /// </summary>
        private static bool SetConfigValue(string key, string value)
        {
            try
            {
                string path = PluginPaths.VersionPyPath;
                string content = File.Exists(path) ? File.ReadAllText(path) : "";

                // Group 1 keeps the key, the equals sign and the opening quote, and group 2 keeps
                // the closing quote, so only the quoted value is swapped.
                string pattern = $@"({Regex.Escape(key)}\s*=\s*[""'])[^""']*([""'])";
                // The braces keep the group number apart from the value: writing 4.0.0 as $14.0.0
                // would be read as a reference to group 14, while ${1}4.0.0 keeps group 1 and then
                // the literal text.
                string replacement = $"${{1}}{value}$2";

                if (Regex.IsMatch(content, pattern))
                {
                    // Replaces every matching occurrence of the key in the file, not just the
                    // first one.
                    content = Regex.Replace(content, pattern, replacement);
                }
                else
                {
                    // If key doesn't exist, append it
                    if (!string.IsNullOrEmpty(content) && !content.EndsWith("\n"))
                        content += "\n";
                    // A missing key is appended as a double-quoted line, after first adding a
                    // newline if the existing text does not end with one.
                    content += $"{key} = \"{value}\"\n";
                }

                // Ensure directory exists
                string directory = Path.GetDirectoryName(path);
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                File.WriteAllText(path, content);
                // Clears the cache so the next getter reads the value just written instead of a
                // cached one up to 30 seconds old.
                InvalidateCache();
                return true;
            }
            catch (Exception ex)
            {
                DebugLogger.Error($"[ConfigReader] Error writing to version.py: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Creates a default version.py and seeds version.txt [Version] Current.
        /// Returns whether version.txt was written.
        /// </summary>
        public static bool CreateDefaultVersionPy(string version = "4.0.0", string userType = "user")
        {
            try
            {
                string path = PluginPaths.VersionPyPath;
                // version.txt is written first and its result is what the method returns; a
                // failure writing version.py throws into the catch and returns false instead.
                bool okTxt = WriteVersionTxt(version);

                // Rewrites version.py from scratch, so any other entries already in the file are
                // lost.
                var content = "__version__ = \"" + version + "\"\r\n" +
                            "__user_type__ = \"" + userType + "\"\r\n" +
                            "__signup_url__ = \"https://portal.backend.example/signup\"\r\n" +
                            "__forgot_password_url__ = \"https://portal.backend.example/forgot-password\"\r\n";

                string directory = Path.GetDirectoryName(path);
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                File.WriteAllText(path, content);
                InvalidateCache();
                return okTxt;
            }
            catch (Exception ex)
            {
                DebugLogger.Error($"[ConfigReader] Error creating version.py: {ex.Message}");
                return false;
            }
        }
    }
    public static class HttpClientFactory
    {
        private static readonly HttpClient _httpClient;

        /// <summary>
        /// Builds one handler and one client for the whole process; every GetClient caller shares
        /// them, including this certificate callback.
        /// </summary>
        static HttpClientFactory()
        {
            var handler = new HttpClientHandler();

            handler.ServerCertificateCustomValidationCallback =
                delegate (HttpRequestMessage requestMessage,
                          X509Certificate2 certificate,
                          X509Chain chain,
                          SslPolicyErrors sslPolicyErrors)
                {
                    Uri expectedUri = new Uri("https://127.0.0.1:51234");
                    Uri requestUri = requestMessage.RequestUri;
                    bool isLocalBrokerRequest =
                        requestUri.Scheme == expectedUri.Scheme &&
                        requestUri.Host == expectedUri.Host &&
                        requestUri.Port == expectedUri.Port;

                    // Any other host, port or scheme gets ordinary validation: the connection is
                    // accepted only when the platform reports no policy errors.
                    if (!isLocalBrokerRequest)
                    {
                        return sslPolicyErrors == SslPolicyErrors.None;
                    }
                    // For the broker, a missing certificate or a name mismatch is always fatal;
                    // chain errors such as an untrusted self-signed root are left to the pin check
                    // below.
                    if (certificate == null
                        || (sslPolicyErrors & (SslPolicyErrors.RemoteCertificateNotAvailable | SslPolicyErrors.RemoteCertificateNameMismatch)) != 0)
                    {
                        return false;
                    }
                    try
                    {
                        // The pinned certificate lives under the roaming application data folder;
                        // if the file is absent, the broker connection is refused.
                        string certPath = System.IO.Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "GarbeRa", "test", "tls", "cert.pem");
                        if (!System.IO.File.Exists(certPath)) return false;
                        // Removes the PEM armor lines, leaving the base64 body; the decoder skips
                        // the remaining line breaks, and a malformed body throws into the catch,
                        // which refuses the connection.
                        string pem = System.IO.File.ReadAllText(certPath).Replace("-----BEGIN CERTIFICATE-----", "").Replace("-----END CERTIFICATE-----", "");
                        using (var pinned = new X509Certificate2(Convert.FromBase64String(pem)))
                        {
                            return IsExpectedBrokerCertificate(certificate, pinned, sslPolicyErrors);
                        }
                    }
                    catch { return false; }
                };

            _httpClient = new HttpClient(handler);
        }

        public static HttpClient GetClient()
        {
            return _httpClient;
        }

        /// <summary>
        /// Accepts only when the presented certificate's raw DER bytes equal the pinned ones, the
        /// name and availability errors are absent, and the current UTC time lies inside the
        /// certificate's validity window.
        /// </summary>
        internal static bool IsExpectedBrokerCertificate(
            X509Certificate2 certificate, X509Certificate2 pinned, SslPolicyErrors errors)
        {
            return certificate != null
                && pinned != null
                && (errors & (SslPolicyErrors.RemoteCertificateNotAvailable
                    | SslPolicyErrors.RemoteCertificateNameMismatch)) == 0
                && certificate.RawData.SequenceEqual(pinned.RawData)
                && certificate.NotBefore.ToUniversalTime() <= DateTime.UtcNow
                && certificate.NotAfter.ToUniversalTime() > DateTime.UtcNow;
        }
    }
}
