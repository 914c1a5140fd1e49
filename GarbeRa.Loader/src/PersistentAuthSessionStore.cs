using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace GarbeRa
{
    /// <summary>
    /// Persists the sign-in across Revit restarts. File format, shared with the update checker
    /// (GarbeRaUpdateChecker.exe reads it; keep both sides in step):
    /// PluginPaths.AuthSessionFilePath (%AppData%\GarbeRa\{profile}\auth_session.dat) holds the raw
    /// bytes of ProtectedData.Protect(json, entropy, DataProtectionScope.CurrentUser), where json
    /// is the UTF-8 (no BOM) JSON object {"email","uid","refreshToken"} and entropy is the raw
    /// bytes of PluginPaths.EntropyFilePath (.entropy beside it; Save creates it with random bytes
    /// when it is missing or empty). A session without uid or refresh token counts as none.
    /// </summary>
    public static class PersistentAuthSessionStore
    {
        public static void Save(string email, string uid, string refreshToken)
        {
            Directory.CreateDirectory(PluginPaths.ProfileRoot);
            byte[] entropy = ReadEntropy();
            if (entropy == null)
            {
                entropy = new byte[32];
                using (var rng = RandomNumberGenerator.Create())
                {
                    rng.GetBytes(entropy);
                }
                File.WriteAllBytes(PluginPaths.EntropyFilePath, entropy);
            }

            var session = new PersistentAuthSession { Email = email, Uid = uid, RefreshToken = refreshToken };
            byte[] json = new UTF8Encoding(false).GetBytes(JsonConvert.SerializeObject(session));
            byte[] protectedBytes = ProtectedData.Protect(json, entropy, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(PluginPaths.AuthSessionFilePath, protectedBytes);
        }

        /// <summary>Null when there is no file or it can't be read as a complete session.</summary>
        public static PersistentAuthSession Load()
        {
            string path = PluginPaths.AuthSessionFilePath;
            if (!File.Exists(path))
                return null;

            PersistentAuthSession session;
            try
            {
                byte[] json = ProtectedData.Unprotect(File.ReadAllBytes(path), ReadEntropy(), DataProtectionScope.CurrentUser);
                session = JsonConvert.DeserializeObject<PersistentAuthSession>(Encoding.UTF8.GetString(json));
            }
            catch (Exception ex) when (ex is CryptographicException || ex is JsonException)
            {
                DebugLogger.Warn("[PersistentAuthSessionStore] Saved session is unreadable: " + ex.GetType().Name);
                return null;
            }

            if (session == null ||
                string.IsNullOrWhiteSpace(session.Uid) ||
                string.IsNullOrWhiteSpace(session.RefreshToken))
            {
                DebugLogger.Warn("[PersistentAuthSessionStore] Saved session is incomplete");
                return null;
            }

            return session;
        }

        public static void Delete()
        {
            try
            {
                if (File.Exists(PluginPaths.AuthSessionFilePath))
                    File.Delete(PluginPaths.AuthSessionFilePath);
            }
            catch (Exception ex)
            {
                DebugLogger.Warn("[PersistentAuthSessionStore] Could not delete saved session: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>Raw bytes of the profile's .entropy file; null when it is missing or empty.</summary>
        private static byte[] ReadEntropy()
        {
            string path = PluginPaths.EntropyFilePath;
            if (!File.Exists(path))
                return null;
            byte[] entropy = File.ReadAllBytes(path);
            return entropy.Length > 0 ? entropy : null;
        }
    }
}
